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
using FTM.Shared.Disposables;
using FTM.Shared.Logging;
using FTM.Shared.SQLite;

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
        private SQLiteDQTransaction _transaction;
        private ILogStream _logStream;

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
            _transaction = new SQLiteDQTransaction(_queue);
            return _transaction;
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

        /// <summary>
        /// Commits the transaction that BeginTransaction opened, if it is still open. The progress
        /// gets (done, total) and stops the commit by returning false.
        /// </summary>
        public void Commit(Func<int, int, bool> progress = null)
        {
            if (_transaction == null || !_transaction.IsOpen)
            {
                return;
            }
            if (progress != null && !progress(0, 1))
            {
                return;
            }
            _transaction.Commit();
            progress?.Invoke(1, 1);
        }

        public void CompactDatabase()
        {
            Execute("VACUUM");
        }

        /// <summary>
        /// Copies the whole database into the file; the progress gets percents and stops the copy
        /// by returning false.
        /// </summary>
        public void FullBackupTo(string fileName, Func<int, bool> progress)
        {
            var builder = new SQLiteConnectionStringBuilder(ConnectionString)
            {
                DataSource = fileName.PrepareDataSourceFilePath(),
                FailIfMissing = false,
                ReadOnly = false,
            };
            _queue.ExecuteSync(connection =>
            {
                using (var destination = new SQLiteConnection(builder.ConnectionString))
                {
                    destination.Open();
                    var pages = -1;
                    SQLiteBackupCallback callback = null;
                    if (progress != null)
                    {
                        // About a hundred steps, so that each step is a percent.
                        pages = Math.Max(1, Convert.ToInt32(connection.Scalar("PRAGMA page_count")) / 100);
                        callback = (source, sourceName, target, targetName, stepPages, remainingPages, totalPages, retry) =>
                            progress(100 * (totalPages - remainingPages) / totalPages);
                    }
                    connection.BackupDatabase(destination, "main", "main", pages, callback, -1);
                }
            });
        }

        /// <summary>
        /// Lets go of the file; until it is taken back, the queue hands its actions a null connection.
        /// </summary>
        public void TemporaryCloseConnection()
        {
            _queue.Execute(connection =>
            {
                connection?.Dispose();
                _queue.Connection = null;
            });
        }

        public void OpenTemporaryClosedConnection()
        {
            _queue.Execute(connection => _queue.Connection = connection ?? OpenConnection());
            _journal.ResumeJournaling();
        }

        /// <summary>
        /// Writes the statements that the connection runs, and the extended info, to the stream.
        /// </summary>
        public void EnableSQLLog(ILogStream logStream, string extendedInfo = null)
        {
            _logStream = logStream;
            if (extendedInfo != null)
            {
                logStream.WriteLine(extendedInfo);
            }
            _queue.Execute(connection =>
            {
                connection.Trace -= WriteStatement;
                connection.Trace += WriteStatement;
            });
        }

        public void DisableSQLLog(string extendedInfo)
        {
            _queue.Execute(connection => connection.Trace -= WriteStatement);
            if (extendedInfo != null)
            {
                _logStream?.WriteLine(extendedInfo);
            }
            _logStream = null;
        }

        /// <summary>
        /// Disposing the result sets back the journal mode there was before.
        /// </summary>
        public IDisposable EnableWalMode()
        {
            var previous = Scalar("PRAGMA journal_mode");
            Execute("PRAGMA journal_mode = WAL");
            return Disposable.Create(() => Execute("PRAGMA journal_mode = " + previous));
        }

        public int GetPageSize()
        {
            return Convert.ToInt32(Scalar("PRAGMA page_size"));
        }

        public void CopySyncDbTo(string filename)
        {
            _journal.CopySyncDbTo(filename);
        }

        public void Dispose()
        {
            _transaction?.Dispose();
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
                    connection.Execute("PRAGMA main.locking_mode = EXCLUSIVE; BEGIN EXCLUSIVE; COMMIT");
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private void WriteStatement(object sender, TraceEventArgs e)
        {
            _logStream?.WriteLine(e.Statement);
        }

        private object Scalar(string sql)
        {
            object result = null;
            _queue.Execute(connection => result = connection.Scalar(sql));
            return result;
        }

        private void Execute(string sql)
        {
            _queue.Execute(connection => connection.Execute(sql));
        }
    }
}
