using System;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Owns the SQLite database of one tree file, or of ":memory:".
    /// </summary>
    public class SQLiteDatabaseManager : IDatabaseManager, ISyncDbLogHelper, IDisposable
    {
        public SQLiteDatabaseManager(string fileName, string password, bool create, bool createIndexes, bool seedData,
            bool foreignKeys, bool useInSingleThread, bool dontCheckExclusiveAccess = false, int pageSize = 0)
        {
            throw new NotImplementedException("issue 4: Tree files");
        }

        public IJournalProvider JournalProvider => throw new NotImplementedException("issue 6: Sync journal");

        public ITreeVaultJournalProvider TreeVaultJournalProvider => throw new NotImplementedException("issue 6: Sync journal");

        public IDatabaseQueue DatabaseQueue { get; }

        public IDatabaseQueue LongOperationsDatabaseQueue { get; }

        public string ConnectionString { get; }

        public bool IsReadOnly { get; }

        public IDQTransaction BeginTransaction()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void CleanDatabase()
        {
            throw new NotImplementedException("issue 4: Tree files");
        }

        public void IndexTables()
        {
            throw new NotImplementedException("issue 4: Tree files");
        }

        public IDataObjectProvider GetSettingsProvider()
        {
            throw new NotImplementedException("issue 4: Tree files");
        }

        public void Commit(Func<int, int, bool> progress = null)
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void CompactDatabase()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void FullBackupTo(string fileName, Func<int, bool> progress)
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void TemporaryCloseConnection()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void OpenTemporaryClosedConnection()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void EnableSQLLog(ILogStream logStream, string extendedInfo = null)
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void DisableSQLLog(string extendedInfo)
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public IDisposable EnableWalMode()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public int GetPageSize()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        public void CopySyncDbTo(string filename)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 4: Tree files");
        }
    }
}
