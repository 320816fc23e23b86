/*
 * Declares the data provider of an open tree: transactions, optionally opening a command boundary
 * or checking foreign keys before commit for a table id, a settable factory of command boundaries,
 * media thumbnail and consolidation work, change queries, logging with extended info, and WAL mode
 * turned on through a returned IDisposable.
 */
using System;
using FTM.Data.DF.Utils;
using FTM.Shared.Commands;
using FTM.Shared.Logging;

namespace FTM.Data.NextDB
{
    public interface IFtmDatabaseNext
    {
        IDQTransaction BeginTransaction();
        IDQTransaction BeginTransaction(bool openCommandBoundary);
        IDQTransaction BeginTransaction(bool openCommandBoundary, bool checkForeignKeysBeforeCommit, int? tableId);
        Func<ICommandBoundary> TransactionCommandCreator { get; set; }
        void GenerateAllMediaThumbnailsThreaded();
        bool HasChanged(DateTime since);
        IMediaConsolidator CreateMediaConsolidator();
        void StartLogging(ILogStream logStream, string extendedInfo);
        void StopLogging(string extendedInfo);
        DateTime GetLatestChange();
        IDisposable EnableWalMode();
    }
}
