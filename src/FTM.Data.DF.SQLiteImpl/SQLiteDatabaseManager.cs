using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB.SQLite;
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using FTM.Shared.Logging;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Owns the SQLite database of one tree file, or of ":memory:", and the queue that runs work on
    /// its connection.
    /// </summary>
    public class SQLiteDatabaseManager : IDatabaseManager, ISyncDbLogHelper, IDisposable
    {
        private readonly SQLiteDatabaseQueue _queue;
        private readonly SQLiteJournalProvider _journal;
        private readonly bool _dontCheckExclusiveAccess;

        /// <summary>
        /// With create, makes the tree; else opens it, read-only when the file is, and with an
        /// exclusive lock unless dontCheckExclusiveAccess. Failures throw DataIsNotAvailableException.
        /// </summary>
        public SQLiteDatabaseManager(string fileName, string password, bool create, bool createIndexes, bool seedData,
            bool foreignKeys, bool useInSingleThread, bool dontCheckExclusiveAccess = false, int pageSize = 0)
        {
            IsReadOnly = !create && File.Exists(fileName) && (File.GetAttributes(fileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            _dontCheckExclusiveAccess = dontCheckExclusiveAccess;
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = fileName.PrepareDataSourceFilePath(),
                Pooling = false,
                FailIfMissing = !create,
                ReadOnly = IsReadOnly,
                ForeignKeys = foreignKeys,
                Password = password,
                DateTimeKind = DateTimeKind.Utc,
                DateTimeFormat = SQLiteDateFormats.UnixEpoch,
            };
            if (pageSize > 0)
            {
                builder.PageSize = pageSize;
            }
            ConnectionString = builder.ConnectionString;

            SQLiteConnection connection = null;
            try
            {
                connection = OpenConnection();
                if (create)
                {
                    SQLiteStorageProvider.CreateTree(connection, createIndexes, seedData);
                }
            }
            catch (SQLiteException ex)
            {
                connection?.Dispose();
                throw new DataIsNotAvailableException(ex.Message, ex);
            }
            _queue = new SQLiteDatabaseQueue(connection, useInSingleThread);
            _journal = new SQLiteJournalProvider(_queue);
        }

        public IJournalProvider JournalProvider => _journal;

        public ITreeVaultJournalProvider TreeVaultJournalProvider => _journal;

        public IDatabaseQueue DatabaseQueue => _queue;

        /// <summary>
        /// The same connection: a ":memory:" database has no second one.
        /// </summary>
        public IDatabaseQueue LongOperationsDatabaseQueue => _queue;

        public string ConnectionString { get; }

        public bool IsReadOnly { get; }

        public IDQTransaction BeginTransaction()
        {
            throw new NotImplementedException("issue 5: Working copies");
        }

        /// <summary>
        /// Empties the data tables as SQLiteStorageProvider does; SQLite errors come out as they are.
        /// </summary>
        public void CleanDatabase()
        {
            _queue.Execute(SQLiteStorageProvider.CleanDatabase);
        }

        public void IndexTables()
        {
            Execute(Resources.SQLite_Index);
        }

        public IDataObjectProvider GetSettingsProvider()
        {
            return new SQLiteDataObjectProvider(_queue, NextDbSetting.MetaData.Table);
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
            _journal.CopySyncDbTo(filename);
        }

        public void Dispose()
        {
            _queue.Execute(connection => connection?.Dispose());
            _queue.Dispose();
        }

        /// <summary>
        /// Takes the exclusive lock that SQLiteStorageProvider takes, so that a second open fails.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection(ConnectionString);
            try
            {
                connection.Open();
                if (!IsReadOnly && !_dontCheckExclusiveAccess)
                {
                    Execute(connection, "PRAGMA main.locking_mode = EXCLUSIVE; BEGIN EXCLUSIVE; COMMIT");
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private void Execute(string sql)
        {
            _queue.Execute(connection => Execute(connection, sql));
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
