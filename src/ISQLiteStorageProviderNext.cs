using System;
using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// File database that can also compact itself, journal changes for sync, log SQL, and run work
    /// directly on a SQLite connection.
    /// </summary>
    public interface ISQLiteStorageProviderNext : IFtmFileDatabase, ICompactible
    {
        /// <summary>
        /// Compact database.
        /// This will close the current database, perform any necessary compacting, then reopen the database.
        /// Any open connections to the SQLiteDatabaseManager instance will throw an exception after this is called.
        /// </summary>
        bool CompactDatabase();

        /// <summary>
        /// Enables data changes journaling.
        /// </summary>
        void StartTreeVaultJournaling(Guid syncId, string startVersion);

        /// <summary>
        /// Disables data changes journaling.
        /// </summary>
        void FinishTreeVaultJournaling();

        /// <summary>
        /// Enables data changes journaling.
        /// </summary>
        void StartTreeVaultJournaling(Guid syncId);

        /// <summary>
        /// Applies to every open copy of the database that has a journal.
        /// </summary>
        void SetInitialMergedToTreeVaultVersion(string initialMergedToCloudVersion);

        void SetInitialTreeVaultForkId(string initialForkId);

        IDQTransaction BeginTransaction();

        // Bug 9516 v16.5.0.4
        void StartLogging(ILogStream logStream, string extendedInfo = null);
        void StopLogging(string extendedInfo = null);
        /// <summary>
        /// Runs the action synchronously on the long-operations connection of the active database.
        /// </summary>
        void ExecuteAction(Action<SQLiteConnection> act);

        System.Threading.Tasks.Task ExecuteActionAsync(Action<SQLiteConnection> act);

        IDisposable EnableWalMode();
    }
}
