/*
 * Owns one SQLite connection to a family-tree file and uses it to create a new file with its
 * schema, optional indexes and seed rows, and to open, close, clear, index and compact it.
 * Connections come from CreateConnection, which fixes the password from NextDbUtil.GetB(6) and
 * stores dates as UTC Unix-epoch values. Opening goes through OpenConnection, which on a writable
 * file switches SQLite to exclusive locking and takes the lock at once. The shared state is
 * _connection: Open creates it lazily, Close disposes and nulls it, and IndexTables,
 * CompactDatabaseLite and IFtmFileDatabase.CleanDatabase use it as they find it. Most
 * IFtmFileDatabase members are explicit implementations that forward to the public or internal
 * methods.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using FTM.Shared;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteStorageProvider : StorageProvider, IFtmFileDatabase, ICompactible
    {
        /// <summary>
        /// Null until Create, Open or GetProjectId sets it, and set back to null by Close.
        /// </summary>
        private SQLiteConnection _connection;

        private const Int32 FileVersion = 20160317;

        [DllImport("SQLite.Interop.DLL", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 sqlite3_enable_shared_cache(Int32 enabled);

        static SQLiteStorageProvider()
        {
        }

        public SQLiteStorageProvider(String filename)
            : base(filename)
        {
        }

        public DbConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Foreign-key enforcement can be turned off; Create does this when importing. Dates are
        /// stored as Unix-epoch values in UTC, which matches the 1970 UTC fallback in
        /// GetMaxDateTime.
        /// </summary>
        private SQLiteConnection CreateConnection(string filename, bool foreignkeys = true)
        {
            SQLiteConnectionStringBuilder builder =
                    new SQLiteConnectionStringBuilder
                    {
                        DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                        SyncMode = SynchronizationModes.Off,
                        Pooling = false,
                        JournalMode = SQLiteJournalModeEnum.Memory,
                        ForeignKeys = foreignkeys,
                        Password = NextDbUtil.GetB(6),
                        DateTimeKind = DateTimeKind.Utc,
                        DateTimeFormat = SQLiteDateFormats.UnixEpoch,
                    };
            return new SQLiteConnection(builder.ConnectionString);
        }

        private void OpenConnection(DbConnection connection)
        {
            try
            {
                connection.Open();

                if (!IsReadOnly)
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Setting locking_mode to EXCLUSIVE alone does not take a lock. The empty
                        // exclusive transaction acquires it now, and in exclusive mode SQLite
                        // keeps it after COMMIT, so other connections are locked out until this
                        // one closes. Read-only files skip this step.
                        command.CommandText = @"PRAGMA main.locking_mode = EXCLUSIVE; BEGIN EXCLUSIVE; COMMIT";
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException exc)
            {
                // NotADb, which SQLite reports for a file it cannot read as a database, becomes a
                // FileFormatException. Every other SQLite error is wrapped in FtmDbException.
                if (exc.ErrorCode == (int)SQLiteErrorCode.NotADb)
                {
                    throw new FileFormatException(Resources.DBErrorInvalidFileFormat, exc);
                }
                throw new FtmDbException(Resources.DBErrorUnknown, exc);
            }
        }

        /// <summary>
        /// Returns false without creating anything when the file already exists, except for the
        /// ":memory:" name. When importing, the sync-mappings cleanup is skipped and foreign keys
        /// are off.
        /// </summary>
        internal Boolean Create(Boolean createIndexes, Boolean seedData, Boolean importing = false)
        {
            if (!FileName.Equals(":memory:") && File.Exists(FileName))
            {
                return false;
            }
            if (!importing)
            {
                string syncfile = FileUtils.GetSyncMappingsDbFilePath(FileName);
                // A leftover sync-mappings file for this path is deleted first. If the delete
                // fails for any reason, Create returns false before any database is made.
                if (File.Exists(syncfile))
                {
                    try
                    {
                        File.Delete(syncfile);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            // The new connection stays in _connection and remains open after creation, so the
            // provider is already open when Create succeeds.
            _connection = CreateConnection(FileName, !importing);
            OpenConnection(_connection);
            return CreateTree(_connection, createIndexes, seedData);
        }

        internal static Boolean CreateTree(SQLiteConnection connection, Boolean createIndexes, Boolean seedData)
        {
            // All statements run inside one transaction. Any exception rolls back what ran so far
            // and is rethrown, so this method either returns true or throws; it never returns
            // false.
            SQLiteTransaction tran = connection.BeginTransaction();
            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA user_version = " + FileVersion.ToString();
                    command.ExecuteNonQuery();

                    // The schema, index and seed scripts come from resources, and each runs as one
                    // command text.
                    command.CommandText = Resources.SQLite;
                    command.ExecuteNonQuery();
                    if (createIndexes)
                    {
                        command.CommandText = Resources.SQLite_Index;
                        command.ExecuteNonQuery();
                    }
                    if (seedData)
                    {
                        command.CommandText = Resources.SQLite_Seed;
                        command.ExecuteNonQuery();

                        //DF-1367: Initialize fixed system tag values
                        InitializeTags(connection);

                        // One parameterized command is reused for every setting row. Its
                        // parameters are added once, and only their values change between inserts.
                        command.CommandText = "INSERT INTO Setting (ID, Name, StringValue) VALUES (@id, @name, @val)";
                        command.Parameters.Add("@id", DbType.Int32);
                        command.Parameters.Add("@name", DbType.AnsiString);
                        command.Parameters.Add("@val", DbType.String);
                        command.Parameters[0].Value = 2;    //SettingID.ProjectID
                        command.Parameters[1].Value = "ProjectID";
                        // A fresh Guid is made for each created file. GetProjectId later reads it
                        // back from the Setting table by the name "ProjectID".
                        Guid projectid = Guid.NewGuid();
                        command.Parameters[2].Value = projectid.ToString();
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 3;    //SettingID.HomePerson
                        command.Parameters[1].Value = "HomePerson";
                        command.Parameters[2].Value = "1";
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 4;    //SettingID.CurrentPerson
                        command.Parameters[1].Value = "CurrentPerson";
                        command.Parameters[2].Value = "1";
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 6;    //SettingID.HomePersonSex
                        command.Parameters[1].Value = "HomePersonSex";
                        command.Parameters[2].Value = "U";  //GEDCOM specification
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 7;    //SettingID.HomePersonPicture
                        command.Parameters[1].Value = "HomePersonPicture";
                        command.Parameters[2].Value = "";   //empty.
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 8;    //SettingID.HomePersonName
                        command.Parameters[1].Value = "HomePersonName";
                        command.Parameters[2].Value = "";   //empty
                        command.ExecuteNonQuery();

                        command.Parameters[0].Value = 9;    //SettingID.SyncVersion
                        command.Parameters[1].Value = "SyncVersion";
                        command.Parameters[2].Value = "1";
                        command.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
            catch (Exception)
            {
                tran.Rollback();
                throw;
            }
            return true;
        }

        internal static void InitializeTags(SQLiteConnection connection)
        {
            // Each tuple holds the ID, table ID, name and system flag. ID 1 is a system tag tied
            // to the person table. IDs 2 to 11 are non-system media-file tags whose names come
            // from GlobalStrings.
            var tags = new[]{
                new Tuple<int, int, string, bool>(1, NextDbPersonMetaData.Table.LinkTableID,"SYS_BOOKMARK",true),
                new Tuple<int, int, string, bool>(2, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Cemetery, false),
                new Tuple<int, int, string, bool>(3, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Census, false),
                new Tuple<int, int, string, bool>(4, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Documents, false),
                new Tuple<int, int, string, bool>(5, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Photos, false),
                new Tuple<int, int, string, bool>(6, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Video, false),
                new Tuple<int, int, string, bool>(7, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Audio, false),
                new Tuple<int, int, string, bool>(8, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.VitalRecords, false),
                new Tuple<int, int, string, bool>(9, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Other, false),
                new Tuple<int, int, string, bool>(10, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.Stories, false),
                new Tuple<int, int, string, bool>(11, NextDbMediaFileMetaData.Table.LinkTableID, GlobalStrings.AlbumWALKTalkies, false)
            };
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO Tag (ID, Name, IsSystem, TableID) VALUES (@id, @name, @issystem, @tableid)";
                command.Parameters.Add("@id", DbType.Int32);
                command.Parameters.Add("@name", DbType.String);
                command.Parameters.Add("@issystem", DbType.Boolean);
                command.Parameters.Add("@tableid", DbType.Int32);
                foreach(var tag in tags)
                {
                    // Parameters are set by name, so the order in which they were added does not
                    // matter.
                    command.Parameters["@id"].Value = tag.Item1;
                    command.Parameters["@tableid"].Value = tag.Item2;
                    command.Parameters["@name"].Value = tag.Item3;
                    command.Parameters["@issystem"].Value = tag.Item4;
                    command.ExecuteNonQuery();
                }

            }
        }

        public override Boolean IsOpen
        {
            // True only when a connection exists and its state is Open. A provider after Close, or
            // one never opened, reports false.
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        public Boolean OpenForAnalyze()
        {
            return Open();
        }

        public bool Open(bool dontCheckExclusiveAccess)
        {
            return Open();
        }

        public Boolean Open()
        {
            try
            {
                // An existing connection is reused. A new one is created with foreign keys on, and
                // OpenConnection runs only if it is not already open.
                if (_connection == null)
                {
                    _connection = CreateConnection(FileName);
                }
                if (_connection.State != ConnectionState.Open)
                {
                    OpenConnection(_connection);
                }
            }
            catch (SQLiteException exc)
            {
                if (exc.ErrorCode == (int)SQLiteErrorCode.NotADb)
                {
                    throw new FileFormatException(Resources.DBErrorInvalidFileFormat, exc);
                }
                throw;
            }

            // Reports the resulting state rather than assuming success.
            return Connection.State == ConnectionState.Open;
        }

        protected override void Close()
        {
            if (Connection != null)
            {
                Connection.Close();
                // Disposing and nulling means the next Open builds a new connection instead of
                // reopening this one.
                Connection.Dispose();
                _connection = null;
            }
        }

        internal DateTime GetMaxDateTime(DbTable tbl, int columnIndex)
        {
            // Requires _connection to be open. The table and column names are formatted into the
            // SQL text as identifiers.
            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText = String.Format("SELECT MAX({0}) FROM {1}",
                                                tbl.ColumnName(columnIndex), tbl.TableName);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read() && !reader.IsDBNull(0))
                    {
                        return reader.GetDateTime(0);
                    }
                }
            }

            // An empty table, or one whose column holds only NULLs, yields the start of the Unix
            // epoch in UTC.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        Boolean IFtmFileDatabase.Create()
        {
            return Create(true, true);
        }

        /// <summary>
        /// Only the index, seed and import flags are passed on to Create.
        /// </summary>
        Boolean IFtmFileDatabase.Create(bool indexData, bool seedData, bool importing, bool useInSingleThread, bool createInMemoryInTheBegining)
        {
            return Create(indexData, seedData, importing);
        }


        Boolean IFtmFileDatabase.Open()
        {
            if (!File.Exists(FileName))
            {
                return false;
            }
            // IsReadOnly is set from the file attribute before opening, so OpenConnection skips
            // the exclusive lock for read-only files.
            IsReadOnly = (File.GetAttributes(FileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            // A connection still held keeps its exclusive lock, so it is closed first.
            Close();
            // Foreign keys are enabled for files opened this way.
            _connection = CreateConnection(FileName, true);
            Open();

            return Connection.State == ConnectionState.Open;
        }

        void IFtmFileDatabase.Close()
        {
            Close();
        }

        void IFtmFileDatabase.Delete()
        {
            Delete();
        }

        Boolean IFtmFileDatabase.IsFile
        {
            get
            {
                return File.Exists(FileName);
            }
        }

        Boolean IFtmFileDatabase.IsOpen
        {
            get
            {
                return IsOpen;
            }
        }

        void IFtmFileDatabase.CleanDatabase()
        {
            CleanDatabase(_connection);
        }

        /// <summary>
        /// Clears every table registered in NextDbUtil.DataObjects, skipping null entries. It then
        /// removes fact types with ID above 999, keeping those up to 999, and re-inserts the fixed
        /// tags. No transaction is started here, so each DELETE stands alone unless the caller
        /// opened one.
        /// </summary>
        internal static void CleanDatabase(SQLiteConnection connection)
        {
            using (SQLiteCommand cmd = connection.CreateCommand())
            {
                foreach (IDbDataObjectMetaData md in NextDbUtil.DataObjects)
                {
                    if (md != null)
                    {
                        string table = md.Table.TableName;
                        cmd.CommandText = string.Format("DELETE FROM {0}", table);
                        cmd.ExecuteNonQuery();
                    }
                }
                cmd.CommandText = "DELETE FROM FactType WHERE ID > 999";
                cmd.ExecuteNonQuery();

            }
            InitializeTags(connection);
        }

        void IFtmFileDatabase.IndexTables()
        {
            // Runs the same index script that Create uses, on the current connection, which must
            // already be open.
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.CommandText = Resources.SQLite_Index;
                command.ExecuteNonQuery();
            }
        }

        Boolean IFtmFileDatabase.IsReadOnly
        {
            get
            {
                return IsReadOnly;
            }
        }

        public string ConnectionString
        {
            get
            {
                // Returns the string of the live connection, or an empty string when there is
                // none.
                if (Connection != null)
                {
                    return Connection.ConnectionString;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        string IFtmFileDatabase.FileName => throw new NotImplementedException();
        string IFtmFileDatabase.ConnectionString => throw new NotImplementedException();

        IDbAnalyzer IFtmFileDatabase.CreateAnalyzer(bool extended)
        {
            throw new NotImplementedException();
        }

        Guid IFtmFileDatabase.GetProjectId()
        {
            Guid projectId = Guid.Empty;
            // The provider may be closed or never opened. The flags record what this call set up
            // itself, so only that is undone afterwards.
            bool needClose = false;
            bool needDispose = false;
            if (_connection == null)
            {
                _connection = CreateConnection(FileName, true);
                needDispose = true;
            }
            if (_connection.State != ConnectionState.Open)
            {
                // This goes through OpenConnection, so on a writable file the exclusive lock is
                // held during the query.
                OpenConnection(_connection);
                needClose = true;
            }

            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.CommandText = "SELECT StringValue FROM Setting WHERE Name = @Name";
                command.Parameters.Add("@Name", DbType.AnsiString).Value = "ProjectID";
                object value = command.ExecuteScalar();
                // Guid.Empty is returned when the setting is missing, empty, not a string, or not
                // a parsable Guid.
                if (value is string && !String.IsNullOrEmpty((string)value))
                {
                    Guid.TryParse((string)value, out projectId);
                }
            }
            // Example: with _connection null, both flags become true, so the connection is closed,
            // disposed and nulled again. A provider that was already open is left open.
            if (needClose) this._connection.Close();
            if (needDispose)
            {
                this._connection.Dispose();
                this._connection = null;
            }

            return projectId;

        }

        Boolean ICompactible.CompactLite()
        {
            return CompactDatabaseLite();
        }
        Boolean ICompactible.Compact()
        {
            return CompactDatabase();
        }

        /// <summary>
        /// Function executes a VACUUM of active db
        /// </summary>
        internal Boolean CompactDatabaseLite()
        {
            // Returns false when no connection exists or when the VACUUM throws. On success it
            // returns true directly.
            Boolean success = true;
            try
            {
                if (_connection == null)
                    return false;

                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "VACUUM";
                    command.ExecuteNonQuery();
                }

                return true;
            }
            catch
            {
                success = false;
            }

            return success;
        }
        internal Boolean CompactDatabase()
        {
            Boolean success = true;
            try
            {
                // VACUUM runs on a separate connection after this one is closed, and the provider
                // is reopened afterwards. If anything throws before Open runs, the result is false
                // and the provider stays closed.
                this.Close();
                CompactDatabase(this.FileName);
                this.Open();
            }
            catch
            {
                success = false;
            }

            return success;
        }
        private Boolean CompactDatabase(string fileName)
        {
            using (DbConnection con = CreateConnection(fileName))
            {
                con.Open();
                using (DbCommand command = con.CreateCommand())
                {
                    command.CommandText = "VACUUM";
                    command.ExecuteNonQuery();
                }
                con.Close();
            }
            return true;
        }


        #region Multiple versions

        public DF.IDatabaseManager IDatabaseManager()
        {
            throw new NotImplementedException("It mustn't be used by old implementation");
        }

        public void TemporaryCloseConnection()
        {
            throw new NotImplementedException();
        }

        public void OpenTemporaryClosedConnection()
        {
            throw new NotImplementedException();
        }

        DF.IDatabaseManager IFtmFileDatabase.IDatabaseManager()
        {
            throw new NotImplementedException();
        }

        void IFtmFileDatabase.TemporaryCloseConnection()
        {
            throw new NotImplementedException();
        }

        void IFtmFileDatabase.OpenTemporaryClosedConnection()
        {
            throw new NotImplementedException();
        }

        bool IFtmFileDatabase.IsConnectionTemporaryClosed => throw new NotImplementedException("Mustn't be called by new implementation");

        void IFtmFileDatabase.ForceSaveFromMemory2File(Func<int, bool> progreccCallBack)
        {
            throw new NotImplementedException();
        }

        public void CopySyncDbTo(string filename)
        {
            throw new NotImplementedException();
        }

        public void SaveAllChanges()
        {
            throw new NotImplementedException();
        }

        public IFtmFileDatabase FullBackupTo(string fileName, Func<int, bool> progreccCallBack = null)
        {
            throw new NotImplementedException();
        }

        public (long, long) GetTreeSizeInfo()
        {
            throw new NotImplementedException();
        }
        #endregion

    }
}
