/*
 * Adapts an SQLite storage provider to the application's database-manager interfaces, and nearly
 * every member here hands its work to that storage. The constructor can open the database at once:
 * it creates the file when the path does not exist yet, and opens an existing file or a ":memory:"
 * path. Transactions come from the storage and can be tied to a command boundary from
 * TransactionCommandCreator. Committing the transaction disposes the boundary and rolling it back
 * cancels it. Change detection compares a caller's time with the latest recorded change.
 */
using System;
using FTM.Data.CommandDescription;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Commands;
using FTM.Shared;
using FTM.Shared.Commands;
using FTM.Shared.Disposables;
using FTM.Shared.Logging;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteDataProviderNext : FtmNextDatabaseManagerBase, IFtmDatabaseNext, IFtmDatabaseCore, IDbManagersProvider, IFtmHistoryCommandDescBuilderFactory
    {
        private ISQLiteStorageProviderNext _storage;

        public SQLiteDataProviderNext(ISQLiteStorageProviderNext storage, bool open)
            : base(storage)
        {
            _storage = storage;
            if (open)
            {
                // A ":memory:" path never exists as a file, so it always goes to Open rather than
                // Create.
                if (!FileName.Equals(":memory:") && !System.IO.File.Exists(FileName))
                {
                    _storage.Create(true, true, false, false, false);
                }
                else
                {
                    _storage.Open();
                }
            }
        }

        protected override bool CompactAndRepairDatabase()
        {
            var success = false;
            // A null or closed storage reports failure rather than being opened just to compact
            // it.
            if (_storage != null && _storage.IsOpen)
            {
                success = _storage.CompactDatabase();
            }
            return success;
        }

        #region IFtmDatabaseNext Members

        IDQTransaction IFtmDatabaseNext.BeginTransaction()
        {
            return ((IFtmDatabaseNext)this).BeginTransaction(true);
        }

        IDQTransaction IFtmDatabaseNext.BeginTransaction(bool openCommandBoundary)
        {
            return ((IFtmDatabaseNext)this).BeginTransaction(openCommandBoundary, false, null);
        }

        IDQTransaction IFtmDatabaseNext.BeginTransaction(bool openCommandBoundary, bool checkForeignKeysBeforeCommit, int? tableId)
        {
            var transaction = _storage.BeginTransaction();
            if (openCommandBoundary)
            {
                // The creator is optional; when it is unset or returns null, the transaction
                // carries no boundary.
                var commandBoundary = ((IFtmDatabaseNext)this).TransactionCommandCreator?.Invoke();

                if (commandBoundary != null)
                {
                    transaction.OnCommit += () => commandBoundary.Dispose();
                    transaction.OnRollback += () => commandBoundary.Cancel();
                }
            }

            // The flag has an effect only when the storage transaction implements
            // ICheckedTransaction; any other transaction ignores it, along with tableId.
            if (checkForeignKeysBeforeCommit && transaction is ICheckedTransaction)
            {
                ((ICheckedTransaction)transaction).EnableCheckForeignKeysBeforeCommit(true, tableId);
            }

            return transaction;
        }

        void IFtmDatabaseNext.GenerateAllMediaThumbnailsThreaded()
        {
        }

        bool IFtmDatabaseNext.HasChanged(DateTime since)
        {
            // Reports no change while the storage is closed or temporarily closed, so no query
            // runs on an unavailable connection.
            if (!_storage.IsOpen || _storage.IsConnectionTemporaryClosed)
            {
                return false;
            }

            // Only Local times are converted; Utc and Unspecified values are compared by their
            // ticks as they stand.
            if (since.Kind == DateTimeKind.Local)
            {
                since = since.ToUniversalTime();
            }

            var latestChange = ((IFtmDatabaseNext)this).GetLatestChange();

            // The comparison is strict, so a change stamped exactly at since does not count.
            return since < latestChange;
        }

        IMediaConsolidator IFtmDatabaseNext.CreateMediaConsolidator()
        {
            return new SQLiteConsolidateMedia();
        }

        void IFtmDatabaseNext.StartLogging(ILogStream logStream, string extendedInfo)
        {
            _storage.StartLogging(logStream, extendedInfo);
        }

        void IFtmDatabaseNext.StopLogging(string extendedInfo)
        {
            _storage.StopLogging(extendedInfo);
        }

        Func<ICommandBoundary> IFtmDatabaseNext.TransactionCommandCreator { get; set; }

        public override IFtmHistoryCommandDescBuilder CreateBuilderForManager<T>()
        {
            return BuilderFactory.CreateBuilderForManager<T>(this);
        }

        public IDisposable EnableWalMode()
        {
            try
            {
                // Any failure while enabling WAL yields Disposable.Empty, so callers can always
                // dispose whatever is returned.
                return _storage.EnableWalMode();
            }
            catch
            {
                return Disposable.Empty;
            }
        }

        #endregion
    }
}
