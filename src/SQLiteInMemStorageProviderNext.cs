/*
 * Keeps a working copy of an SQLite database in memory, backed by a file. Open builds one manager
 * on the file and one on ":memory:" and copies the file into memory with SQLite's online backup.
 * When saving into the file is turned off, the file manager is then released and the data lives
 * only in memory. GetActiveDbMgr sends transactions, queries and logging to the in-memory manager
 * while it exists. Close, TemporaryCloseConnection and ForceSaveFromMemory2File commit the
 * in-memory database, compact it, back it up over the file and dispose it. Journaling setup calls
 * are sent to both managers.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Managers;
using FTM.Data.NextDB.Objects;
using FTM.Shared;
using FTM.Shared.Logging;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteInMemStorageProviderNext : StorageProvider, ISQLiteStorageProviderNext, IFtmFileDatabase, ICompactible
    {
        /// <summary>
        /// File-backed manager; null while closed, and also after Open when saving into the file is
        /// off.
        /// </summary>
        private SQLiteDatabaseManager _sqlDBManager;
        /// <summary>
        /// In-memory manager; a save disposes it and sets it to null, after which the file manager
        /// becomes the active one.
        /// </summary>
        private SQLiteDatabaseManager _inMemorySqlDBManager;
        private bool _useInSingleThread = false;
        private bool _saveInMemDBIntoFile = false;
        /// <summary>
        /// Set by TemporaryCloseConnection and cleared by OpenTemporaryClosedConnection.
        /// </summary>
        private bool _connectionTemporaryClosed;
        /// <summary>
        /// Kept so that SQL logging can be turned on again after a temporarily closed connection is
        /// reopened.
        /// </summary>
        private ILogStream _logStream;

        public SQLiteInMemStorageProviderNext(string filename, bool useInSingleThread = false, bool saveInMemDBIntoFile = true)
            : base(filename)
        {
            _useInSingleThread = useInSingleThread;
            _saveInMemDBIntoFile = saveInMemDBIntoFile;
        }

        public override bool IsOpen
        {
            // Either manager counts: when saving into the file is off, Open releases the file-backed
            // one and only the in-memory copy is in use.
            get { return _sqlDBManager != null || _inMemorySqlDBManager != null; }
        }

        /// <summary>
        /// Does nothing when already open and returns true on every path that does not throw.
        /// </summary>
        public bool Open(bool dontCheckExclusiveAccess)
        {
            try
            {
                if (!IsOpen)
                {
                    if (!_useInSingleThread)
                    {
                        // The two branches differ only in the seventh constructor argument, for
                        // both managers.
                        _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), false, true, true, true, false, dontCheckExclusiveAccess);
                        var pageSize = _sqlDBManager.GetPageSize();
                        // The in-memory database takes the file's page size, as SQLite's backup
                        // into an in-memory destination needs matching page sizes.
                        _inMemorySqlDBManager = new SQLiteDatabaseManager(":memory:", NextDbUtil.GetB(7), false, true, false, true, false, true, pageSize);
                    }
                    else
                    {
                        _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), false, true, true, true, true, dontCheckExclusiveAccess);
                        var pageSize = _sqlDBManager.GetPageSize();
                        _inMemorySqlDBManager = new SQLiteDatabaseManager(":memory:", NextDbUtil.GetB(7), false, true, false, true, true, true, pageSize);
                    }


                    // The copy has to happen before the file manager can be released below.
                    LoadFileIntoInMemoryDB();
                    if (!_saveInMemDBIntoFile)
                    {
                        _sqlDBManager.Dispose();
                        _sqlDBManager = null;
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                // Both exception filters turn low-level failures into FileFormatException where
                // the file is not a readable database.
                throw new FileFormatException(Properties.Resources.DBErrorInvalidFileFormat, ex);
            }
            catch (DataIsNotAvailableException ex)
            {
                var error = ex.InnerException as SQLiteException;
                if (error != null)
                {
                    // SQLite's NotADb code means a bad file format; any other SQLite error becomes
                    // FtmDbException, and without an SQLite inner exception the original exception
                    // is rethrown.
                    if (error.ErrorCode == (int)SQLiteErrorCode.NotADb)
                    {
                        throw new FileFormatException(Properties.Resources.DBErrorInvalidFileFormat, ex);
                    }
                    throw new FtmDbException(Properties.Resources.DBErrorUnknown, error);
                }
                throw;
            }
            return true;
        }

        public bool Open()
        {
            return Open(false);
        }

        public bool OpenForAnalyze()
        {
            return Open();
        }

        protected override void Close()
        {
            // Writes memory back first, which also disposes the in-memory manager, and then
            // releases the file manager.
            SaveInMemoryDbIntoGeneralDb();

            if (_sqlDBManager != null)
            {
                _sqlDBManager.Dispose();
                _sqlDBManager = null;
            }
        }

        internal bool Create(bool createIndexes, bool seedData, bool importing = false, bool useInSingleThread = false, bool createInMemoryInTheBegining = false)
        {
            // Returns false rather than overwrite an existing file; a ":memory:" path always goes
            // on.
            if (!FileName.Equals(":memory:") && File.Exists(FileName))
            {
                return false;
            }
            try
            {
                // With saving into the file off, only the in-memory database is created.
                if (_saveInMemDBIntoFile)
                {
                    _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), true, createIndexes, seedData, !importing, useInSingleThread);
                }
                _inMemorySqlDBManager = new SQLiteDatabaseManager(":memory:", NextDbUtil.GetB(7), true, createIndexes, seedData, !importing, useInSingleThread);
            }
            catch (DataIsNotAvailableException ex)
            {
                // Surfaces the inner SQLiteException itself when there is one.
                var error = ex.InnerException as SQLiteException;
                if (error != null)
                {
                    throw error;
                }
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Each journaling call goes to both managers and skips any manager that is null or has no
        /// journal provider.
        /// </summary>
        public void StartTreeVaultJournaling(Guid syncId, string startVersion)
        {
            if (_inMemorySqlDBManager != null && _inMemorySqlDBManager.TreeVaultJournalProvider != null)
            {
                _inMemorySqlDBManager.TreeVaultJournalProvider.StartJournaling(syncId, startVersion);
            }
            if (_sqlDBManager != null && _sqlDBManager.TreeVaultJournalProvider != null)
            {
                _sqlDBManager.TreeVaultJournalProvider.StartJournaling(syncId, startVersion);
            }
        }

        public void FinishTreeVaultJournaling()
        {
            if (_inMemorySqlDBManager != null && _inMemorySqlDBManager.TreeVaultJournalProvider != null)
            {
                _inMemorySqlDBManager.TreeVaultJournalProvider.FinishJournaling();
            }
            if (_sqlDBManager != null && _sqlDBManager.TreeVaultJournalProvider != null)
            {
                _sqlDBManager.TreeVaultJournalProvider.FinishJournaling();
            }
        }

        public IDQTransaction BeginTransaction()
        {
            // Uses the in-memory manager when it exists, so changes stay in memory until the next
            // save.
            var dbMgr = GetActiveDbMgr();
            return dbMgr.BeginTransaction();
        }

        public void StartTreeVaultJournaling(Guid syncId)
        {
            if (_inMemorySqlDBManager != null && _inMemorySqlDBManager.TreeVaultJournalProvider != null)
            {
                _inMemorySqlDBManager.TreeVaultJournalProvider.StartJournaling(syncId, null);
            }
            if (_sqlDBManager != null && _sqlDBManager.TreeVaultJournalProvider != null)
            {
                _sqlDBManager.TreeVaultJournalProvider.StartJournaling(syncId, null);
            }
        }

        public void SetInitialMergedToTreeVaultVersion(string startVersion)
        {
            if (_inMemorySqlDBManager != null && _inMemorySqlDBManager.TreeVaultJournalProvider != null)
            {
                _inMemorySqlDBManager.TreeVaultJournalProvider.SetInitialMergedToCloudVersion(startVersion);
            }
            if (_sqlDBManager != null && _sqlDBManager.TreeVaultJournalProvider != null)
            {
                _sqlDBManager.TreeVaultJournalProvider.SetInitialMergedToCloudVersion(startVersion);
            }
        }

        public void SetInitialTreeVaultForkId(string forkId)
        {
            if (_inMemorySqlDBManager != null && _inMemorySqlDBManager.TreeVaultJournalProvider != null)
            {
                _inMemorySqlDBManager.TreeVaultJournalProvider.SetInitialMergedToTreeVaultForkId(forkId);
            }
            if (_sqlDBManager != null && _sqlDBManager.TreeVaultJournalProvider != null)
            {
                _sqlDBManager.TreeVaultJournalProvider.SetInitialMergedToTreeVaultForkId(forkId);
            }
        }

        #region IFtmFileDatabase members

        bool IFtmFileDatabase.IsFile
        {
            get { return File.Exists(FileName); }
        }

        bool IFtmFileDatabase.IsOpen
        {
            get { return this.IsOpen; }
        }

        bool IFtmFileDatabase.IsReadOnly
        {
            get { return IsReadOnly; }
        }

        public string ConnectionString
        {
            get
            {
                // Empty unless both managers and their queues exist; in that case the file
                // manager's connection string is returned.
                if (!IsOpen || _sqlDBManager == null || _sqlDBManager.DatabaseQueue == null || _inMemorySqlDBManager == null || _inMemorySqlDBManager.DatabaseQueue == null)
                {
                    return string.Empty;
                }
                if (_sqlDBManager != null)
                {
                    return _sqlDBManager.ConnectionString;
                }
                return _inMemorySqlDBManager.ConnectionString;

            }
        }

        /// <summary>
        /// Cleans only while the file manager exists, the in-memory copy first; SQLite errors from
        /// either are ignored.
        /// </summary>
        void IFtmFileDatabase.CleanDatabase()
        {
            if (_sqlDBManager != null)
            {
                if (_inMemorySqlDBManager != null)
                {
                    try
                    {
                        _inMemorySqlDBManager.CleanDatabase();
                    }
                    catch (SQLiteException)
                    {
                        // ignored
                    }
                }
                try
                {
                    _sqlDBManager.CleanDatabase();
                }
                catch (SQLiteException)
                {
                    // ignored
                }
            }
        }

        void IFtmFileDatabase.Close()
        {
            Close();
        }

        bool IFtmFileDatabase.Create()
        {
            return Create(true, true);
        }

        bool IFtmFileDatabase.Create(bool indexData, bool seedData, bool importing, bool useInSingleThread, bool createInMemoryInTheBegining)
        {
            return Create(indexData, seedData, importing, useInSingleThread, createInMemoryInTheBegining);
        }

        IDbAnalyzer IFtmFileDatabase.CreateAnalyzer(bool extended)
        {
            return new SQLiteDatabaseAnalyzer(FileName, GetActiveDbMgr().DatabaseQueue, extended);
        }

        void IFtmFileDatabase.Delete()
        {
            // The in-memory manager is dropped without being saved before the base class deletes
            // the file.
            if (_inMemorySqlDBManager != null)
            {
                _inMemorySqlDBManager.Dispose();
                _inMemorySqlDBManager = null;
            }
            base.Delete();
        }

        /// <summary>
        /// If the database is closed, it is opened just for this read and closed in the finally
        /// block, and that close writes memory back into the file.
        /// </summary>
        Guid IFtmFileDatabase.GetProjectId()
        {
            var projectId = Guid.Empty;
            var needClosing = false;
            if (!IsOpen)
            {

                needClosing = this.Open();
            }
            try
            {
                var dbMgr = GetActiveDbMgr();
                var dataObjSetting = dbMgr?.GetSettingsProvider().GetObjectByFilter("Name = ?", new object[] { "ProjectID" });

                if (dataObjSetting != null)
                {
                    // A setting that does not parse as a Guid leaves projectId as Guid.Empty.
                    Guid.TryParse((new NextDbSetting(dataObjSetting, null)).Value, out projectId);
                }
            }
            finally
            {
                if (needClosing)
                {
                    Close();
                }
            }
            return projectId;

        }

        IDatabaseManager IFtmFileDatabase.IDatabaseManager()
        {
            return GetActiveDbMgr();
        }

        void IFtmFileDatabase.IndexTables()
        {
            var dbMgr = GetActiveDbMgr();
            if (dbMgr != null)
            {
                try
                {
                    dbMgr.IndexTables();
                }
                catch (SQLiteException)
                {
                    // ignored
                }
            }
        }

        bool IFtmFileDatabase.Open()
        {
            // A missing file returns false without opening; otherwise IsReadOnly is taken from the
            // active manager.
            if (!File.Exists(FileName))
            {
                return false;
            }
            Open();
            IsReadOnly = GetActiveDbMgr().IsReadOnly;
            return true;
        }

        #endregion

        /// <summary>
        /// Prefers the in-memory manager and falls back to the file manager when memory has been
        /// released or saved.
        /// </summary>
        private SQLiteDatabaseManager GetActiveDbMgr()
        {
            if (_inMemorySqlDBManager != null)
            {
                return _inMemorySqlDBManager;
            }
            return _sqlDBManager;
        }

        private void LoadFileIntoInMemoryDB()
        {
            SQLiteConnection inMemoryDbMgrConn = null;
            // The in-memory connection is captured from its own queue so that the file queue can
            // use it as the backup target.
            _inMemorySqlDBManager.DatabaseQueue.ExecuteSync((conn) => { inMemoryDbMgrConn = conn; });
            _sqlDBManager.DatabaseQueue.ExecuteSync((conn) =>
            {
                if (conn == null) return;
                // A page count of -1 copies every page of "main" in one step.
                conn.BackupDatabase(inMemoryDbMgrConn, "main", "main", -1, null, -1);
            });
        }

        /// <summary>
        /// Commits the in-memory database, compacts it and backs it up over the file, then disposes
        /// it. Progress runs from 0 to 70 during the commit, from 70 to 99 during the backup, and
        /// ends at 100.
        /// </summary>
        private void SaveInMemoryDbIntoGeneralDb(Func<int, bool> progreccCallBack = null)
        {
            if (_sqlDBManager != null && _inMemorySqlDBManager != null)
            {
                var isContinue = true;
                if (progreccCallBack != null)
                {
                    _inMemorySqlDBManager.Commit((proccessedCount, totalCount) =>
                    {
                        // Commit progress is scaled to 0 to 70: 50 of 200 records gives (int)(0.25
                        // * 70) = 17.
                        var percentProgress = (int)((proccessedCount / (float)totalCount) * 70);
                        isContinue = progreccCallBack(percentProgress);
                        return isContinue;
                    });
                }
                else
                {
                    _inMemorySqlDBManager.Commit();
                }

                // When the callback returns false during the commit, compaction and the backup
                // into the file are skipped.
                if (isContinue)
                {
                    _inMemorySqlDBManager.CompactDatabase();

                    SQLiteBackupCallback callBack = null;
                    if (progreccCallBack != null)
                    {
                        callBack = (SQLiteConnection source, String sourceName, SQLiteConnection destination, String destinationName, int pages, int remainingPages, int totalPages, Boolean retry) =>
                        {
                            // Backup progress fills 70 to 99: 25 of 100 pages remaining gives
                            // (int)(29 - 7.25 + 70) = 91.
                            var percentProgress = (int)(29 - ((remainingPages / (float)totalPages) * 29) + 70);
                            isContinue = progreccCallBack(percentProgress);
                            return isContinue;
                        };
                    }

                    SQLiteConnection dbMgrConn = null;
                    _sqlDBManager.DatabaseQueue.ExecuteSync((conn) => { dbMgrConn = conn; });
                    _inMemorySqlDBManager.DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null) return;
                        conn.BackupDatabase(dbMgrConn, "main", "main", -1, callBack, -1);
                    });
                }

                // The in-memory manager is disposed whether or not the save went on, so memory is
                // no longer the active store afterwards.
                _inMemorySqlDBManager.Dispose();
                _inMemorySqlDBManager = null;
                // The final 100 is reported only when no callback returned false.
                if (isContinue && progreccCallBack != null)
                {
                    progreccCallBack(100);
                }
            }
            else if (_inMemorySqlDBManager != null)
            {
                _inMemorySqlDBManager.Dispose();
                _inMemorySqlDBManager = null;
            }
        }


        void IFtmFileDatabase.ForceSaveFromMemory2File(Func<int, bool> progreccCallBack)
        {
            SaveInMemoryDbIntoGeneralDb(progreccCallBack);
        }

        #region ISQLiteStorageProviderNext Memebrs

        public void CopySyncDbTo(string filename)
        {
            ((ISyncDbLogHelper)GetActiveDbMgr())?.CopySyncDbTo(filename);
        }

        #endregion ISQLiteStorageProviderNext Memebrs

        public void SaveAllChanges()
        {
            GetActiveDbMgr()?.Commit();
        }

        #region ICompactible members

        bool ICompactible.CompactLite()
        {
            return CompactDatabaseLite();
        }

        bool ICompactible.Compact()
        {
            return CompactDatabase();
        }

        /// <summary>
        /// Compacts only the file database; any exception becomes false.
        /// </summary>
        private bool CompactDatabaseLite()
        {
            var success = true;
            try
            {
                _sqlDBManager.CompactDatabase();
            }
            catch
            {
                success = false;
            }
            return success;
        }

        public bool CompactDatabase()
        {
            var success = true;
            try
            {
                // Without an in-memory copy, closing and reopening rebuilds both managers before
                // the file is compacted.
                if (_inMemorySqlDBManager == null)
                {
                    Close();
                    Open();
                    _sqlDBManager.CompactDatabase();
                }
                else
                {
                    _sqlDBManager.CompactDatabase();
                }
            }
            catch
            {

                success = false;
            }
            return success;
        }

        public void TemporaryCloseConnection()
        {
            // Memory is flushed into the file before the connection closes; the flush disposes the
            // in-memory manager, so the file manager is active from then on.
            if (_sqlDBManager != null)
            {
                SaveInMemoryDbIntoGeneralDb();
                _sqlDBManager.TemporaryCloseConnection();
                _connectionTemporaryClosed = true;
            }
        }

        public void OpenTemporaryClosedConnection()
        {
            // Has no effect unless a file manager exists; a remembered log stream is attached
            // again after reopening.
            if (_sqlDBManager != null)
            {
                _connectionTemporaryClosed = false;
                _sqlDBManager.OpenTemporaryClosedConnection();
                if (_logStream != null)
                {
                    _sqlDBManager.EnableSQLLog(_logStream);
                }
            }
        }

        public bool IsConnectionTemporaryClosed { get { return _connectionTemporaryClosed; } }

        #endregion ICompactible members
        #region ISQLiteStorageProviderNext members

        public void StartLogging(ILogStream logStream, string extendedInfo = null)
        {
            // Logging is attached only to the manager that is active now.
            GetActiveDbMgr().EnableSQLLog(logStream, extendedInfo);
            _logStream = logStream;
        }

        public void StopLogging(string extendedInfo = null)
        {
            _logStream = null;
            GetActiveDbMgr().DisableSQLLog(extendedInfo);
        }

        public IFtmFileDatabase FullBackupTo(string fileName, Func<int, bool> progreccCallBack = null)
        {
            // Backs up the active manager into fileName, then returns a new provider already
            // opened on that copy, with the exclusive-access check switched off.
            GetActiveDbMgr().FullBackupTo(fileName, progreccCallBack);
            var ret = new SQLiteInMemStorageProviderNext(fileName);
            ret.Open(true);
            return ret;
        }

        public (long FileSize, long TotalSize) GetTreeSizeInfo()
        {
            // File size falls back to 0 when it cannot be read; the second value is the journal
            // provider's total record count.
            var success = TryGetFileSize(out var filesize);
            return new ValueTuple<long, long>(success ? filesize : 0, GetActiveDbMgr().JournalProvider.GetTotalRecordCount());
        }

        public void ExecuteAction(Action<SQLiteConnection> act)
        {
            // Runs on the long-operations queue, blocking here and returning a Task in the async
            // variant.
            GetActiveDbMgr().LongOperationsDatabaseQueue.ExecuteSync(act);
        }

        public Task ExecuteActionAsync(Action<SQLiteConnection> act)
        {
            return GetActiveDbMgr().LongOperationsDatabaseQueue.ExecuteAsync(act);
        }
        #endregion

        string IFtmFileDatabase.FileName => FileName;

        public IDisposable EnableWalMode()
        {
            return GetActiveDbMgr().EnableWalMode();
        }
    }
}
