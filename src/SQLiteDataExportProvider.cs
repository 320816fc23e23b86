/*
 * Exports data by running SQL against a SQLite file through one connection that Open creates
 * lazily and Close disposes, so every other member assumes Open has already succeeded. Most
 * members build SQL from a table name plus an optional caller-supplied WHERE clause, then count,
 * delete or reset rows. MakeMediaRelative reads media records and rewrites their paths to "~\"
 * entries under a new media folder. It also fills a shared mapping from unique zip entry paths to
 * source files and ids, covering media files, their backups and, optionally, person profile
 * images.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FTM.Data;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Shared;
using System.Data.SQLite;
using System.IO;

namespace FTM.Data.DB.SQLite
{
    internal class SQLiteDataExportProvider : IDataExportProvider
    {
        private readonly string _filename;
        /// <summary>
        /// Null until the first Open and again after Close; every later call reuses this one
        /// connection.
        /// </summary>
        private SQLiteConnection? _connection;

        internal SQLiteDataExportProvider(string filename)
        {
            _filename = filename;
        }

        /// <summary>
        /// Enforces foreign keys and stores DateTime values as Unix epoch numbers, with journaling,
        /// synchronous writes and pooling turned off.
        /// </summary>
        private SQLiteConnection CreateConnection(string filename)
        {
            SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder()
                                                {
                                                    DataSource = filename.PrepareDataSourceFilePath(),
                                                    ForeignKeys = true,
                                                    JournalMode = SQLiteJournalModeEnum.Off,
                                                    Pooling = false,
                                                    Password = NextDbUtil.GetB(7),
                                                    DateTimeFormat = SQLiteDateFormats.UnixEpoch,
                                                    SyncMode = SynchronizationModes.Off,
                                                };


            return new SQLiteConnection(csb.ConnectionString);
        }

        #region IDataExportProvider

        bool IDataExportProvider.Open()
        {

            // Reuses an existing connection, so calling Open twice opens one connection, not two.
            _connection ??= CreateConnection(_filename);

            if (_connection.State != ConnectionState.Open)
            {   // open if closed
                _connection.Open();
            }

            // Reports success by reading the state back rather than assuming Open worked.
            return _connection.State == ConnectionState.Open;
        }

        void IDataExportProvider.Close()
        {
            // Setting the field to null lets a later Open build a fresh connection instead of
            // reusing a disposed one.
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        long IDataExportProvider.GetRecordCount(string tableName,
                                                string filterExpression)
        {
            long retval = 0;
            using (SQLiteCommand selectCommand = _connection!.CreateCommand())
            {
                selectCommand.CommandText = $"SELECT COUNT(*) FROM {tableName}";
                // A null or empty filter counts every row; otherwise the text is appended as raw
                // SQL, e.g. "Name = 'x'" becomes "SELECT COUNT(*) FROM T WHERE Name = 'x'".
                if (!string.IsNullOrEmpty(filterExpression))
                {
                    selectCommand.CommandText += " WHERE " + filterExpression;
                }
                // SQLite returns COUNT(*) as a 64-bit integer, which is what the cast to long
                // expects.
                retval = (long)selectCommand.ExecuteScalar();
            }
            return retval;
        }

        void IDataExportProvider.DeleteRecords(string tableName,
                                               string filterExpression)
        {
            using (SQLiteCommand deleteCommand = _connection!.CreateCommand())
            {
                deleteCommand.CommandText = $"DELETE FROM {tableName}";
                // With no filter, every row of the table is deleted.
                if (!string.IsNullOrEmpty(filterExpression))
                {
                    deleteCommand.CommandText += " WHERE " + filterExpression;
                }

                _ = deleteCommand.ExecuteNonQuery();
            }
        }

        void IDataExportProvider.ResetMediaCounts()
        {
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                // Column names come from nameof on the record types, so each of the three tables
                // must have a MediaLinkedCounts column of that exact name.
                cmd.CommandText = $"UPDATE {DbPerson.Table.TableName} SET {nameof(DbPerson.MediaLinkedCounts)} = 0";
                _ = cmd.ExecuteNonQuery();
            }
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                cmd.CommandText = $"UPDATE {DbFact.Table.TableName} SET {nameof(DbFact.MediaLinkedCounts)} = 0";
                _ = cmd.ExecuteNonQuery();
            }
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                cmd.CommandText = $"UPDATE {DbSource.Table.TableName} SET {nameof(DbSource.MediaLinkedCounts)} = 0";
                _ = cmd.ExecuteNonQuery();
            }
        }

        void IDataExportProvider.DeleteHiddenPublications()
        {
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                // In LIKE, each underscore matches any single character and % matches any run of
                // characters, so rows are picked by the shape of their name.
                cmd.CommandText = "DELETE FROM Publication WHERE Name LIKE '_Last_%_S_Link'";
                _ = cmd.ExecuteNonQuery();
            }
        }

        void IDataExportProvider.MakeMediaRelative(string originalMediaFolder,
                                                   string newMediaFolder,
                                                   FileDescriptor? targetFileDesc,
                                                   ref Dictionary<string, (string, long?)>? mapping,
                                                   bool isExportToFTM2019AndHigher)
        {
            // Updates are gathered here and applied only after the reader is disposed, so the
            // table is not changed while it is still being read.
            Dictionary<int, string> dicUpdateFilename = new Dictionary<int, string>();
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                cmd.CommandText =
                    $"SELECT ID, FileName, WID FROM {DbMediaFile.Table.TableName} WHERE FileName IS NOT NULL";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int id = r.GetInt32(0);
                        string filePath = FileUtils.GetValidatedFilePath(r.GetString(1));
                        long? wid = r.GetValue(2)
                                     .FromDbToNInt64();

                        bool changeFilePath = true;

                        // A path that starts with "~\" is already relative; Substring(1) drops
                        // only the "~", so "~\a.jpg" with folder "C:\M" becomes "C:\M\a.jpg".
                        if (filePath.IndexOf("~\\")
                                    .Equals(0))
                        {   // path already relative => make absolute + flag
                            filePath = originalMediaFolder + filePath.Substring(1);
                            // An already relative record is rewritten only if its zip entry name
                            // ends up differing from the file name.
                            changeFilePath = false;
                        }
                        string? entryPath = null;
                        // Files missing from disk get no mapping entry and no record update.
                        if (File.Exists(filePath))
                        {
                            if (mapping == null)
                            {
                                // Created on first need, so mapping stays null when no media file
                                // is found at all.
                                mapping = new Dictionary<string, (string, long?)>();
                            }

                            string mediaFileName = FileUtils.GetFileName(filePath);
                            // Receives the existing keys so the returned entry path does not
                            // collide with one already mapped; Add would throw on a duplicate key.
                            string normalizedPath = Shared.Utils.CreateUniqueZipEntryPath(newMediaFolder,
                                                                                          filePath,
                                                                                          null,
                                                                                          mapping.Keys);
                            mapping.Add(normalizedPath, (filePath, wid));


                            entryPath = Path.GetFileName(normalizedPath);
                            // If the unique entry name differs from the file's own name, for
                            // example after renaming to avoid a clash, the record must point at
                            // the new name.
                            if (!mediaFileName.Equals(entryPath))
                            {
                                changeFilePath = true;
                            }

                            // Check for backup file
                            string backupFilePath = new MediaBackuper(filePath, id, null).GetBackupPath();
                            if (File.Exists(backupFilePath))
                            {
                                // A null targetFileDesc, or a version above 20170913, keeps the id
                                // in the backup name; only a known version at or below it drops
                                // the id.
                                long? backupNameId = targetFileDesc is { FileVersion: <= 20170913 }
                                                     ? null
                                                     : id;
                                string backupFilename = MediaBackuper.ConstructBackupName(mediaFileName, backupNameId);
                                // Backups go in a backup subfolder of the new media folder and
                                // share the same key space as the media entries.
                                string normalizedBackupPath = Shared.Utils.CreateUniqueZipEntryPath(Path.Combine(newMediaFolder, MediaBackuper.BackupDirectoryRelativeToMediaDirectory), backupFilePath, backupFilename, mapping.Keys);
                                // A backup entry reuses the WID of the media file it belongs to.
                                mapping.Add(normalizedBackupPath, (backupFilePath, wid));
                            }
                        }

                        // A file that is not on disk has no entry, and its record keeps its path.
                        if (changeFilePath && entryPath != null)
                        {
                            dicUpdateFilename.Add(id, "~\\" + entryPath);
                        }
                    } // while reading
                }
            }

            // Update media files records to add media dir prefix instead of the original path
            foreach (var kvp in dicUpdateFilename)
            {
                using (SQLiteCommand cmd = _connection!.CreateCommand())
                {
                    cmd.CommandText =
                        $"UPDATE {DbMediaFile.Table.TableName} SET FileName = @fn WHERE ID = @id";
                    cmd.Parameters.Add("@fn", DbType.String).Value = kvp.Value;
                    cmd.Parameters.Add("@id", DbType.Int32).Value = kvp.Key;

                    _ = cmd.ExecuteNonQuery();
                }
            }

            // Profile images are collected only for this target; their records are not rewritten.
            if (isExportToFTM2019AndHigher)
            {

                using (SQLiteCommand cmd = _connection!.CreateCommand())
                {
                    cmd.CommandText =
                        $"SELECT ID  FROM {DbPerson.Table.TableName} WHERE (PreferredMediaFileCrop is not null AND length(PreferredMediaFileCrop) > 0) and PreferredMediaFileID is not null";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The profile image path is derived from the person ID, not from the
                            // media record.
                            string mediaFilePath = PersonProfilesUtil.ConstructMediaPath(r.GetInt64(0));

                            if (File.Exists(mediaFilePath))
                            {
                                mapping ??= new Dictionary<string, (string, long?)>();
                                string normalizedPath =
                                    Shared.Utils.CreateUniqueZipEntryPath(PersonProfilesUtil.GetPersonProfileFolder(newMediaFolder),
                                                                          mediaFilePath,
                                                                          null,
                                                                          mapping.Keys);
                                // Profile entries carry no WID.
                                mapping.Add(normalizedPath, (mediaFilePath, null));
                            }
                        }
                    }
                }
            }


        }
        void IDataExportProvider.DropIndexIfExists(string indexName)
        {
            // Brackets quote the name so identifiers with spaces or reserved words still work; IF
            // EXISTS makes the call a no-op when nothing matches.
            using (SQLiteCommand dropCommand = new SQLiteCommand($"DROP INDEX IF EXISTS [{indexName}]", _connection))
                _ = dropCommand.ExecuteNonQuery();
        }

        void IDataExportProvider.DropTableIfExists(string tableName)
        {
            using (SQLiteCommand dropCommand = new SQLiteCommand($"DROP TABLE IF EXISTS [{tableName}]", _connection))
                _ = dropCommand.ExecuteNonQuery();
        }

        void IDataExportProvider.DropTriggerIfExists(string triggerName)
        {
            // Unlike the index and table drops, the trigger name is not bracket-quoted.
            using (SQLiteCommand dropCommand = new SQLiteCommand($"DROP TRIGGER IF EXISTS {triggerName}", _connection))
                _ = dropCommand.ExecuteNonQuery();
        }

        List<string> IDataExportProvider.GetSyncTablesNames()
        {
            List<string> retVal = new List<string>();

            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT name FROM sqlite_master WHERE type = 'table' and name LIKE 'Sync$_%' ESCAPE '$'";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader is { HasRows: true })
                    {
                        while (reader.Read())
                        {
                            // Names are lowercased, so callers must compare them in lowercase.
                            retVal.Add(reader.GetString(0)
                                             ?.ToLower());
                        }

                        reader.Close();
                    }
                }
            }

            // Empty when no sync tables exist.
            return retVal;
        }

        public void InvalidateAllFilters()
        {
            // A null filter adds no WHERE clause, so every filter row is marked not ready.
            InvalidateFilters(null);
        }

        public void InvalidateFilters(string filterExpression)
        {
            using (SQLiteCommand cmd = _connection!.CreateCommand())
            {
                // Setting ResultSetIsReady to 0 marks cached filter results as stale; the optional
                // filter narrows which rows are reset.
                cmd.CommandText = $"UPDATE {DbDynamicFilter.Table.TableName} SET ResultSetIsReady = 0";
                if (!string.IsNullOrEmpty(filterExpression))
                {
                    cmd.CommandText += " WHERE " + filterExpression;
                }

                cmd.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
