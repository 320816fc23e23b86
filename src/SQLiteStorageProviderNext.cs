/*
 * Wraps a file-backed SQLite database manager and an optional in-memory one, and routes
 * transactions, analysis, logging, settings reads and long operations to whichever is active.
 * GetActiveDbMgr prefers the in-memory manager whenever it exists. Create can build that manager
 * beside the file manager. SaveInMemoryDbIntoGeneralDb commits it, compacts it, backs its main
 * database up into the file connection and then disposes it. That save runs on Close,
 * TemporaryCloseConnection and ForceSaveFromMemory2File, so afterwards only the file manager is
 * active. Each journaling setter is applied to both managers, and the open and create paths turn
 * SQLite "not a database" failures into FileFormatException.
 */
using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Managers;
using FTM.Data.NextDB.Objects;
using FTM.Shared.Logging;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteStorageProviderNext : StorageProvider, ISQLiteStorageProviderNext
    {
        /// <summary>
        /// File-backed manager; null means the store is closed, and IsOpen reads only this field.
        /// </summary>
        private FTM.Data.DF.SQLiteImpl.SQLiteDatabaseManager _sqlDBManager;
        /// <summary>
        /// In-memory manager, set only by Create when createInMemoryInTheBegining is true; while
        /// non-null it takes precedence in GetActiveDbMgr, and it is nulled after being saved into
        /// the file or on Delete.
        /// </summary>
        private FTM.Data.DF.SQLiteImpl.SQLiteDatabaseManager _inMemorySqlDBManager;
        /// <summary>
        /// Set by TemporaryCloseConnection and cleared by OpenTemporaryClosedConnection; it is only
        /// read back through IsConnectionTemporaryClosed.
        /// </summary>
        private bool _connectionTemporaryClosed;
        /// <summary>
        /// Last stream passed to StartLogging, kept so OpenTemporaryClosedConnection can re-enable
        /// SQL logging on the reopened connection.
        /// </summary>
        ILogStream _logStream;

        public SQLiteStorageProviderNext(string filename)
            : base(filename)
        {
        }

        // Bug 9106 from v16.5.0.3
        // OfflineWrapper class maintination
        #region OfflineWrapper class maintination

        public override bool IsOpen
        {
            // An in-memory manager on its own does not count as open.
            get { return _sqlDBManager != null; }
        }

        /// <summary>
        /// Opens the database file.
        /// </summary>
        /// <returns>True.</returns>
        /// <exception cref="System.IO.FileFormatException">Thrown if the file is an invalid sqlite file format.</exception>
        /// <exception cref="FtmDbException">Thrown on other database error.</exception>
        public bool Open(bool dontCheckExclusiveAccess)
        {
            try
            {
                // A second call while already open keeps the existing manager and still returns
                // true.
                if (_sqlDBManager == null)
                {
                    // Opens the existing file; Create passes true in the third position where this
                    // passes false, and the last argument carries dontCheckExclusiveAccess.
                    _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), false, true, true, true, false, dontCheckExclusiveAccess);
                }
            }
            catch (System.NotSupportedException ex)
            {
                // The manager's NotSupportedException is reported to callers as an invalid file
                // format.
                throw
                    new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);
            }
            catch (DataIsNotAvailableException ex)
            {
                // Only failures caused by a SQLiteException are translated: NotADb becomes
                // FileFormatException and every other SQLite code becomes FtmDbException; any
                // other cause is rethrown unchanged.
                SQLiteException sqlex = ex.InnerException as SQLiteException;
                if (null != sqlex)
                {
                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.NotADb)
                        throw new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);

                    throw new FtmDbException(Resources.DBErrorUnknown, sqlex);
                }
                else
                {
                    throw;
                }
            }
            // Success is always reported as true and failure only by exceptions, so GetProjectId
            // can use this return value as its "must close" flag.
            return true;
        }

        /// <summary>
        /// Opens the database file.
        /// </summary>
        /// <returns>True.</returns>
        /// <exception cref="System.IO.FileFormatException">Thrown if the file is an invalid sqlite file format.</exception>
        /// <exception cref="FtmDbException">Thrown on other database error.</exception>
        public bool Open()
        {
            // Keeps the exclusive-access check by passing false for dontCheckExclusiveAccess.
            return Open(false);
        }

        public bool OpenForAnalyze()
        {
            try
            {
                if (_sqlDBManager == null)
                {
                    // Same as Open except for the sixth argument, and the last argument is true,
                    // so the exclusive-access check is skipped as in Open(true).
                    _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), false, true, true, false, false, true);
                }
            }
            catch (System.NotSupportedException ex)
            {
                throw
                    new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);
            }
            catch (DataIsNotAvailableException ex)
            {
                SQLiteException sqlex = ex.InnerException as SQLiteException;
                if (null != sqlex)
                {
                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.NotADb)
                        throw new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);

                    throw new FtmDbException(Resources.DBErrorUnknown, sqlex);
                }

                // Causes other than SQLiteException propagate with their original stack.
                throw;
            }
            return true;
        }

        protected override void Close()
        {
            // The in-memory content must be copied into the file before the file manager is
            // disposed, because the backup writes through the file manager's connection.
            SaveInMemoryDbIntoGeneralDb();

            if (null != _sqlDBManager)
            {
                _sqlDBManager.Dispose();
                // Nulling the field makes IsOpen false and lets a later Open create a fresh
                // manager.
                _sqlDBManager = null;
            }
        }


        /// <summary>
        /// Creates a new sqlite database in the specified file.
        /// </summary>
        /// <param name="createIndexes">Specifies whether additional indexes should be created in the new database.</param>
        /// <param name="seedData">Specifies whether the main data should be seeded in the new database.</param>
        /// <returns>True if database was created; false if the file already exists.</returns>
        /// <exception cref="System.IO.DirectoryNotFoundException">Thrown if the file directory does not exist.</exception>
        /// <exception cref="System.IO.FileFormatException">Thrown if the file is an invalid sqlite file format.</exception>
        /// <exception cref="FtmDbException">Thrown on other database error.</exception>
        internal bool Create(bool createIndexes, bool seedData, bool importing = false, bool useInSingleThread = false, bool createInMemoryInTheBegining = false)
        {
            // ":memory:" is SQLite's in-memory name and has no file to check; for a real name an
            // existing file is left untouched and false is returned.
            if (!FileName.Equals(":memory:"))
            {
                if (File.Exists(FileName))
                    return false;
            }

            if (!FileName.Equals(":memory:"))
            {
                string directory = Path.GetDirectoryName(FileName);
                // A bare file name yields an empty directory and is accepted as the current
                // directory.
                if (!String.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    throw new DirectoryNotFoundException();
            }

            try
            {
                // importing is inverted into the sixth argument, so an import creates the database
                // with that option turned off.
                _sqlDBManager = new SQLiteDatabaseManager(FileName, NextDbUtil.GetB(7), true, createIndexes, seedData, !importing, useInSingleThread);
                if (createInMemoryInTheBegining)
                {
                    // Built with the same options as the file database; from here on the active
                    // manager is the in-memory one, so changes stay in memory until
                    // SaveInMemoryDbIntoGeneralDb copies them.
                    _inMemorySqlDBManager = new SQLiteDatabaseManager(":memory:", NextDbUtil.GetB(7), true, createIndexes, seedData, !importing, useInSingleThread);
                }
            }
            catch (DataIsNotAvailableException ex)
            {
                SQLiteException sqlex = ex.InnerException as SQLiteException;
                if (null != sqlex)
                {
                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.NotADb)
                        throw new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);

                    // During creation a CantOpen code is reported as a missing directory.
                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.CantOpen)
                        throw new DirectoryNotFoundException(Resources.DBErrorUnknown, ex);

                    throw new FtmDbException(Resources.DBErrorUnknown, sqlex);
                }
                else
                {
                    throw;
                }
            }
            return true;
        }

        public void StartTreeVaultJournaling(Guid syncId, string startVersion)
        {
            // Each manager is skipped when it or its journal provider is null, so the call is
            // harmless before opening.
            if (null != _inMemorySqlDBManager && null != _inMemorySqlDBManager.JournalProvider)
                _inMemorySqlDBManager.JournalProvider.StartJournaling(syncId, startVersion);

            if (null != _sqlDBManager && null != _sqlDBManager.JournalProvider)
                _sqlDBManager.JournalProvider.StartJournaling(syncId, startVersion);
        }

        public void FinishTreeVaultJournaling()
        {
            if (null != _inMemorySqlDBManager && null != _inMemorySqlDBManager.JournalProvider)
                _inMemorySqlDBManager.JournalProvider.FinishJournaling();

            if (null != _sqlDBManager && null != _sqlDBManager.JournalProvider)
                _sqlDBManager.JournalProvider.FinishJournaling();
        }

        public void StartTreeVaultJournaling(Guid syncId)
        {
            // Same as the two-argument overload with a null start version.
            if (null != _inMemorySqlDBManager && null != _inMemorySqlDBManager.JournalProvider)
                _inMemorySqlDBManager.JournalProvider.StartJournaling(syncId, null);

            if (null != _sqlDBManager && null != _sqlDBManager.JournalProvider)
                _sqlDBManager.JournalProvider.StartJournaling(syncId, null);
        }

        public void SetInitialMergedToTreeVaultVersion(string startVersion)
        {
            if (null != _inMemorySqlDBManager && null != _inMemorySqlDBManager.JournalProvider)
                _inMemorySqlDBManager.JournalProvider.SetInitialMergedToCloudVersion(startVersion);                

            if (null != _sqlDBManager && null != _sqlDBManager.JournalProvider)
                _sqlDBManager.JournalProvider.SetInitialMergedToCloudVersion(startVersion);
        }

        public void SetInitialTreeVaultForkId(string forkId)
        {
            if (null != _inMemorySqlDBManager && null != _inMemorySqlDBManager.JournalProvider)
            {
                // The fork id is only set on journal providers that implement
                // ITreeVaultJournalExtension; other providers are skipped without error.
                var treeVaultJournalProvider = _inMemorySqlDBManager.JournalProvider as ITreeVaultJournalExtension;
                if (null != treeVaultJournalProvider)
                    treeVaultJournalProvider.SetInitialMergedToTreeVaultForkId(forkId);
            }

            if (null != _sqlDBManager && null != _sqlDBManager.JournalProvider)
            {
                var treeVaultJournalProvider = _sqlDBManager.JournalProvider as ITreeVaultJournalExtension;
                if (null != treeVaultJournalProvider)
                    treeVaultJournalProvider.SetInitialMergedToTreeVaultForkId(forkId);
            }
        }

        public IDQTransaction BeginTransaction()
        {
            // The transaction belongs to the active manager, so with an in-memory manager it does
            // not touch the file; the store must be open or created first.
            return GetActiveDbMgr().BeginTransaction();
        }
        #endregion

        #region IFtmFileDatabase implementation part.

        bool IFtmFileDatabase.IsFile
        {
            // True whenever the file exists on disk, even when the store is not open.
            get { return File.Exists(FileName); }
        }

        bool IFtmFileDatabase.IsOpen
        {
            get { return IsOpen; }
        }

        bool IFtmFileDatabase.IsReadOnly
        {
            get { return IsReadOnly; }
        }

        public string ConnectionString
        {
            get
            {
                // Returns an empty string rather than throwing when closed or when the manager has
                // no queue.
                if (!IsOpen)
                    return String.Empty;

                if (null == _sqlDBManager)
                    return string.Empty;

                if (null == _sqlDBManager.DatabaseQueue)
                    return string.Empty;

                return _sqlDBManager.ConnectionString;
            }
        }

        void IFtmFileDatabase.CleanDatabase()
        {
            // Nothing is cleaned while closed; each SQLiteException is swallowed separately, so a
            // failure in the in-memory database does not stop the file cleanup.
            if (null != _sqlDBManager)
            {
                if (null != _inMemorySqlDBManager)
                {
                    try
                    {
                        _inMemorySqlDBManager.CleanDatabase();
                    }
                    catch (SQLiteException)
                    {
                    }
                }

                try
                {
                    _sqlDBManager.CleanDatabase();
                }
                catch (SQLiteException) 
                {
                }                
            }
        }

        void IFtmFileDatabase.Close()
        {
            Close();
        }
        bool IFtmFileDatabase.Create()
        {
            // Defaults: create indexes, seed data, not importing, not single-threaded, no
            // in-memory copy.
            return Create(true, true, false, false, false);
        }

        bool IFtmFileDatabase.Create(bool indexData, bool seedData, bool importing, bool useInSingleThread, bool createInMemoryInTheBegining)
        {
            return Create(indexData, seedData, importing, useInSingleThread, createInMemoryInTheBegining);
        }

        IDbAnalyzer IFtmFileDatabase.CreateAnalyzer(bool extended)
        {
            // The analyzer gets the file name but the active manager's queue, so with an in-memory
            // manager it reads the in-memory data.
            return new SQLiteDatabaseAnalyzer(FileName, GetActiveDbMgr().DatabaseQueue, extended);
        }

        void IFtmFileDatabase.Delete()
        {
            if (null != _inMemorySqlDBManager)
            {
                // The in-memory manager is disposed without being saved, so its changes are
                // dropped before the file is deleted.
                _inMemorySqlDBManager.Dispose();
                _inMemorySqlDBManager = null;
            }

            base.Delete();
        }

        Guid IFtmFileDatabase.GetProjectId()
        {
            //MAG149403 force open/close if needed
            Guid id = Guid.Empty;
            // mustClose is true only when this method opened the store, because Open returns true
            // on success, so an already open store stays open afterwards.
            bool mustClose = false;
            if (!IsOpen)
            {
                mustClose = Open();
            }
            try
            {
                var dbManager = GetActiveDbMgr();
                if (null != dbManager)
                {
                    var settingsProvider = dbManager.GetSettingsProvider();
                    // Reads the settings row whose Name column is "ProjectID".
                    var projectIdRow = settingsProvider.GetObjectByFilter("Name = ?", "ProjectID");
                    if (null != projectIdRow)
                    {
                        IDbSetting setting = new NextDbSetting(projectIdRow, null);
                        // A value that does not parse leaves id as Guid.Empty, the same result as
                        // a missing row.
                        Guid.TryParse(setting.Value, out id);
                    }

                }
            }
            finally
            {
                if (mustClose)
                {
                    Close();
                }
            }
            return id;
        }

        IDatabaseManager IFtmFileDatabase.IDatabaseManager()
        {
            return GetActiveDbMgr();
        }

        void IFtmFileDatabase.IndexTables()
        {
            var dbManager = GetActiveDbMgr();
            if (null != dbManager)
            {
                try
                {
                    // A SQLiteException while indexing is swallowed, so indexing is best effort.
                    dbManager.IndexTables();
                }
                catch (SQLiteException)
                {
                }
            }
        }

        bool IFtmFileDatabase.Open()
        {
            // A missing file yields false instead of creating one; a present but invalid file
            // still throws from Open.
            if (!File.Exists(FileName))
                return false;

            Open();

            // The read-only state comes from the file manager after it has opened.
            IsReadOnly = _sqlDBManager.IsReadOnly;

            return true;
        }

        private FTM.Data.DF.SQLiteImpl.SQLiteDatabaseManager GetActiveDbMgr()
        {
            // While an in-memory manager exists it is always preferred over the file manager.
            if (null != _inMemorySqlDBManager)
            {
                return _inMemorySqlDBManager;
            }
            return _sqlDBManager;
        }

        void IFtmFileDatabase.ForceSaveFromMemory2File(Func<int, bool> progreccCallBack)
        {
            // Flushes without closing; afterwards the in-memory manager is gone and the file
            // manager is active.
            SaveInMemoryDbIntoGeneralDb(progreccCallBack);
        }

        #endregion

        private void SaveInMemoryDbIntoGeneralDb(Func<int, bool> progreccCallBack = null)
        {
            if (null != _inMemorySqlDBManager)
            {
                // Shared by both progress callbacks below; once a callback returns false,
                // compaction, backup and the final 100% report are skipped.
                bool isContinue = true;
                if (null != progreccCallBack)
                {
                    _inMemorySqlDBManager.Commit((proccessedCount, totalCount) =>
                    {
                        // Commit progress fills 0–70%: for example, 50 of 200 rows gives 0.25 × 70
                        // = 17.
                        int percents = (int)(((float)proccessedCount / totalCount) * 70);
                        isContinue = progreccCallBack(percents);
                        return isContinue;
                    });
                }
                else
                {
                    _inMemorySqlDBManager.Commit();
                }
                // When the caller cancelled during commit, no backup is made, yet the in-memory
                // manager is still disposed below, so its content is not copied to the file.
                if (isContinue)
                {
                    _inMemorySqlDBManager.CompactDatabase();

                    SQLiteBackupCallback callBack = null;

                    if (null != progreccCallBack)
                    {
                        callBack = delegate (SQLiteConnection source, string sourceName, SQLiteConnection destination, string destinationName, int pages, int remainingPages, int totalPages, bool retry)
                        {
                            // Backup progress fills 70–99%: with 30 of 120 pages remaining, 29 −
                            // 0.25 × 29 = 21.75 truncates to 21 and 91 is reported; 0 remaining
                            // gives 99.
                            int percents = (int)(29 - ((float)remainingPages / totalPages) * 29);
                            isContinue = progreccCallBack(percents + 70);
                            return isContinue;
                        };
                    }

                    // The file connection is taken out of the file queue's callback so it can be
                    // the backup target inside the in-memory queue's callback.
                    SQLiteConnection dbMgrConn = null;

                    // get connection
                    _sqlDBManager.DatabaseQueue.ExecuteSync((conn) =>
                    {
                        dbMgrConn = conn;
                    });



                    _inMemorySqlDBManager.DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (null != conn)
                        {
                            // Copies the in-memory "main" database into the file connection's
                            // "main"; a page count of -1 copies all pages in one step, and
                            // callBack is null when no progress was requested.
                            conn.BackupDatabase(dbMgrConn, "main", "main", -1, callBack, -1);
                        }
                    });
                }
                // Disposed whether or not the backup ran, so from here on GetActiveDbMgr returns
                // the file manager.
                _inMemorySqlDBManager.Dispose();
                _inMemorySqlDBManager = null;

                if (isContinue)
                {
                    // 100 is reported only when no callback cancelled.
                    progreccCallBack?.Invoke(100);
                }
            }
        }

        public void CopySyncDbTo(string filename)
        {
            // A direct cast, so the null check only covers the case where no manager is open.
            var syncDbLogHelper = (ISyncDbLogHelper)GetActiveDbMgr();
            syncDbLogHelper?.CopySyncDbTo(filename);
        }

        /// <summary>
        /// Saves any changes that have yet to be saved.
        /// </summary>
        public void SaveAllChanges()
        {
            var dbMgr = GetActiveDbMgr();
            // Commits only the active manager; with an in-memory manager this does not copy
            // anything to the file, which happens through ForceSaveFromMemory2File or Close.
            dbMgr?.Commit();
        }

        /// <summary>
        /// Performs a full backup of the current database to the specified file name.
        /// </summary>
        /// <param name="fileName">Destination file name.</param>
        /// <param name="progreccCallBack"></param>
        /// <returns></returns>
        /// <exception cref="DirectoryNotFoundException">Thrown if the file directory does not exist.</exception>
        /// <exception cref="FileFormatException">If the destination file specified is not a valid sqlite file format.</exception>
        /// <exception cref="FtmDbException">Thrown on any other error.</exception>
        public IFtmFileDatabase FullBackupTo(string fileName, Func<int, bool> progreccCallBack = null)
        {
            // GetFullPath resolves a relative name against the current directory before the
            // directory check.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(fileName))))
                throw new DirectoryNotFoundException();

            try
            {
                GetActiveDbMgr().FullBackupTo(fileName, progreccCallBack);

                // Returns a new open provider on the backup file, opened without the
                // exclusive-access check; the caller owns it and must close it.
                SQLiteStorageProviderNext sqliteStore = new SQLiteStorageProviderNext(fileName);
                sqliteStore.Open(true);
                return sqliteStore;
            }
            catch (DataIsNotAvailableException ex)
            {
                SQLiteException sqlex = ex.InnerException as SQLiteException;
                if (null != sqlex)
                {
                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.NotADb)
                        throw new FileFormatException(Resources.DBErrorInvalidFileFormat, ex);

                    if (sqlex.ErrorCode == (int)SQLiteErrorCode.CantOpen)
                        throw new DirectoryNotFoundException(Resources.DBErrorUnknown, ex);

                    throw new FtmDbException(Resources.DBErrorUnknown, sqlex);
                }
                else
                {
                    throw;
                }
            }
        }

        public ValueTuple<long, long> GetTreeSizeInfo()
        {
            long fileSize;
            // File size, or 0 when it cannot be read, paired with the active manager's journal
            // record count.
            return new ValueTuple<long, long>(TryGetFileSize(out fileSize) ? fileSize : 0L,
                GetActiveDbMgr().JournalProvider.GetTotalRecordCount());
        }

        public void ExecuteAction(Action<SQLiteConnection> act)
        {
            // Runs on the long-operations queue, not the DatabaseQueue used elsewhere in this
            // class, and blocks until the action finishes.
            GetActiveDbMgr().LongOperationsDatabaseQueue.ExecuteSync(act);
        }

        public System.Threading.Tasks.Task ExecuteActionAsync(Action<SQLiteConnection> act)
        {
            return GetActiveDbMgr().LongOperationsDatabaseQueue.ExecuteAsync(act);
        }

        bool ICompactible.CompactLite()
        {
            return CompactDatabaseLite();
        }

        bool ICompactible.Compact()
        {
            return CompactDatabase();
        }

        /// <summary>
        /// Compact database without closing/oppening db. If it fails use normal compacting instead.
        /// </summary>
        /// <remarks>This is meant to be a replacement for vacuum when the caller knows for sure that
        /// no fragmentation has occured. If it had occured a normal compact will be required to level
        /// the functionality. Vacuum can compact but it is very time consuming.</remarks>
        /// <returns></returns>
        public bool CompactDatabaseLite()
        {
            bool result = true;
            try
            {
                // Compacts only the file manager, even while an in-memory manager is active; any
                // exception is turned into false.
                _sqlDBManager.CompactDatabase();
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Compact database.
        /// This will close the current database, perform any necessary compacting, then reopen the database.
        /// Any open connections to the SQLiteDatabaseManager instance will throw an exception after this is called.
        /// </summary>
        public bool CompactDatabase()
        {
            bool result = true;
            try
            {
                // Without an in-memory manager the file is closed and reopened before compacting;
                // if Open fails the store stays closed and false is returned.
                if (null == _inMemorySqlDBManager)
                {
                    Close();
                    Open();

                    _sqlDBManager.CompactDatabase();
                }
                else
                {
                    // With an in-memory manager the file is compacted in place, so the active
                    // in-memory database keeps working.
                    _sqlDBManager.CompactDatabase();
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        public void TemporaryCloseConnection()
        {
            if (_sqlDBManager != null)
            {
                // while closing database save all changes for in memory db
                SaveInMemoryDbIntoGeneralDb();

                _sqlDBManager.TemporaryCloseConnection();
                _connectionTemporaryClosed = true;
            }
        }

        public void OpenTemporaryClosedConnection()
        {
            if (_sqlDBManager != null)
            {
                // Cleared before reopening, so the flag is already false if reopening throws.
                _connectionTemporaryClosed = false;
                _sqlDBManager.OpenTemporaryClosedConnection();

                // Bug 9516 v16.5.0.4
                if (_logStream != null)
                {
                    // Logging is re-enabled with the stored stream only; the extendedInfo from
                    // StartLogging is not passed again.
                    _sqlDBManager.EnableSQLLog(_logStream);
                }
            }
        }

        public bool IsConnectionTemporaryClosed { get { return _connectionTemporaryClosed; } }

        // Bug 9516 v16.5.0.4
        public void StartLogging(ILogStream logStream, string extendedInfo = null)
        {
            GetActiveDbMgr().EnableSQLLog(logStream, extendedInfo);
            // Stored after enabling, so a failed enable leaves no stream to be re-applied on
            // reopen.
            _logStream = logStream;
        }

        public void StopLogging(string extendedInfo = null)
        {
            _logStream = null;
            // The stream is forgotten first, so a later reopen of a temporarily closed connection
            // does not turn logging back on.
            GetActiveDbMgr().DisableSQLLog(extendedInfo);
        }

        public IDisposable EnableWalMode()
        {
            // The returned handle comes from the active manager, which is the in-memory one when
            // present.
            return GetActiveDbMgr().EnableWalMode();
        }

        string IFtmFileDatabase.FileName => FileName;
    }
}
