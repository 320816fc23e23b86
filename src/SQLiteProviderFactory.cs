using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Permissions;
using FTM.Data.NextDB;
using System.Data.SQLite;
using FTM.Data.DB.SQLite.Properties;
using FTM.Shared;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteProviderFactory : DbProviderFactory
    {
        public override bool CanOpen(string filename)
        {
            // Only the first 21 bytes are needed. The buffer size passed to the stream is 21 as
            // well.
            byte[] signature = new byte[21];
            try
            {
                // FileShare.None makes the open fail with an IOException while another process
                // holds the file, and that case returns false. Missing files, denied access and
                // unsupported paths also return false rather than throwing.
                using (FileStream file = new FileStream(filename,
                    FileMode.Open,
                    FileSystemRights.ReadData,
                    FileShare.None,
                    21,
                    FileOptions.SequentialScan))
                {
                    // Read may fill fewer than 21 bytes. The array starts zeroed, so a 10-byte
                    // file leaves signature[20] at 0, and the check below rejects it.
                    file.Read(signature, 0, 21);
                    file.Close();
                }
                // The file is accepted only when the byte at offset 20 equals 12. No other byte is
                // examined.
                return (signature[20] == 12);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (NotSupportedException) { return false; }
        }


        public override IFtmDatabaseNext CreateDataProvider(IFtmFileDatabase storage, bool open)
        {
            // The storage must be an ISQLiteStorageProviderNext, otherwise the cast throws
            // InvalidCastException.
            return new SQLiteDataProviderNext((ISQLiteStorageProviderNext)storage, open);
        }

        public override IFtmFileDatabase CreateStorageProvider(string filename)
        {
            return new SQLiteStorageProviderNext(filename);
        }

        public override IFtmFileDatabase CreateReadonlyFastStorageProvider(string filename, bool singleThreadMode = true)
        {
            return new SQLiteInMemStorageProviderNext(filename, singleThreadMode, false);
        }

        public override IDbAnalyzer CreateAnalyzer(bool extended)
        {
            throw new NotImplementedException();
        }

        public override IDataExportProvider CreateDataExportProvider(string filename)
        {
            return new SQLiteDataExportProvider(filename);
        }

        public override FileDescriptor GetFileDescriptor(string filename)
        {
            // A missing file is reported as a FileFormatException with the no-file message, not as
            // FileNotFoundException.
            if (!File.Exists(filename))
            {
                throw new FileFormatException(Resources.DBErrorNoFIle);
            }
            try
            {
                int version;
                SQLiteConnection connection = null;
                try
                {
                    try
                    {
                        try
                        {
                            try
                            {
                                try
                                {
                                    // Passwords are tried from the innermost block outwards:
                                    // GetB(7), then 6, 5, 4 and 3. Each catch fires only on
                                    // NotADb, so any other SQLite error skips the rest of the
                                    // chain and reaches the outer handler. A NotADb from the last
                                    // attempt goes there too.
                                    connection = CreateConnection(filename, NextDbUtil.GetB(7));
                                    connection.Open();
                                }
                                catch (SQLiteException exc) when (exc.ResultCode == SQLiteErrorCode.NotADb)
                                {
                                    connection = CreateConnection(filename, NextDbUtil.GetB(6));
                                    connection.Open();
                                }
                            }
                            catch (SQLiteException exc) when (exc.ResultCode == SQLiteErrorCode.NotADb)
                            {
                                connection = CreateConnection(filename, NextDbUtil.GetB(5));
                                connection.Open();
                            }
                        }
                        catch (SQLiteException exc) when (exc.ResultCode == SQLiteErrorCode.NotADb)
                        {
                            connection = CreateConnection(filename, NextDbUtil.GetB(4));
                            connection.Open();
                        }
                    }
                    catch (SQLiteException exc) when (exc.ResultCode == SQLiteErrorCode.NotADb)
                    {
                        connection = CreateConnection(filename, NextDbUtil.GetB(3));
                        connection.Open();
                    }
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA user_version";
                        version = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection = null;
                    }
                }
                // The version is whatever user_version the file holds. The second FileDescriptor
                // argument is always 0 on this path.
                return new FileDescriptor(version,0);
            }
            catch (SQLiteException exc)
            {
                // On this path NotADb means every candidate password in the chain was rejected, so
                // the file is reported as an invalid format.
                if (exc.ErrorCode == (int)SQLiteErrorCode.NotADb)
                {
                    throw new FileFormatException(Resources.DBErrorInvalidFileFormat, exc);
                }
                else //Original file could be potentially locked
                {
                    // TryToPickUpVersion returns null when no version in its list matches, and
                    // execution then falls through to the generic FtmDbException.
                    FileDescriptor fileDesc = TryToPickUpVersion(filename);
                    if (fileDesc != null) return fileDesc;
                }
                throw new FtmDbException(Resources.DBErrorUnknown, exc);
            }
        }

        public override FtmFileInfo GetFileInfo(string filename)
        {
            return null;
        }

        private SQLiteConnection CreateConnection(string filename, string password)
        {
            // Synchronous writes are off, the journal is kept in memory and pooling is disabled.
            // This keeps the probe light, and closing the connection ends its use of the file
            // instead of leaving a pooled handle.
            SQLiteConnectionStringBuilder builder =
                        new SQLiteConnectionStringBuilder
                        {
                            DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                            SyncMode = SynchronizationModes.Off,
                            Pooling = false,
                            JournalMode = SQLiteJournalModeEnum.Memory,
                            Password = password,
                        };
            return new SQLiteConnection(builder.ConnectionString);

        }

        private FileDescriptor TryToPickUpVersion(string filename)
        {
            FileDescriptor fileDesc = null;
            // Versions are probed in the listed order and the first match wins. The version number
            // is passed to NextDbUtil.GetBForVersion to get the password, and becomes the returned
            // descriptor's version.
            int[] versions = new int[] { 20160921, 20160500, 20160317, 20160222, 20140204 };
            foreach (int version in versions)
            {
                SQLiteConnection connection = CreateLightConnection(filename, NextDbUtil.GetBForVersion(version));
                bool opened = false;
                try
                {
                    connection.Open();
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA quick_check";
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // A version counts as a match only if quick_check's first row reads
                            // "ok", compared case-insensitively. Any other first row moves on to
                            // the next version.
                            if (reader.Read() && String.Equals(reader.GetString(0), "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                opened = true;
                            }
                        }
                    }
                }
                catch (SQLiteException exc)
                {
                    // A Corrupt error also counts as a match for this version. Any other SQLite
                    // error moves on to the next version, while non-SQLite exceptions propagate to
                    // the caller.
                    if (exc.ErrorCode == (int)SQLiteErrorCode.Corrupt)
                    {
                        opened = true;
                    }
                }
                finally
                {
                    // Each probe's connection is disposed before the next one is made, whether or
                    // not it matched.
                    connection.Dispose();
                }
                if (opened)
                {
                    fileDesc = new FileDescriptor(version,0);
                    break;
                }
            }
            return fileDesc;
        }

        private SQLiteConnection CreateLightConnection(string filename, string password)
        {
            // Unlike CreateConnection, this sets only the data source and password, leaving the
            // library defaults for sync, journal and pooling.
            SQLiteConnectionStringBuilder builder =
                        new SQLiteConnectionStringBuilder
                        {
                            DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                            Password = password
                        };
            return new SQLiteConnection(builder.ConnectionString);

        }

    }
}
