/*
 * Copies the media files a tree database references into a "<tree name> Media\" folder beside it
 * and rewrites each stored path as "~\" plus the file name. ConsolidateMedia opens its own SQLite
 * connection and sets the file name that MediaDirectory derives from. It then updates MediaFile
 * rows one by one while reading them and closes the connection in a finally block. The paths of
 * the copies are listed for the caller afterwards.
 */
using MyFamily.Shared;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;
using FTM.Data.NextDB;

namespace FTM.Data.DB.SQLite
{
    internal class SQLiteConsolidateMedia : IMediaConsolidator
    {
        #region Fields

        /// <summary>
        /// Full paths of the copies made by the last run; a new list is created on each run that
        /// opens the database.
        /// </summary>
        private List<string> _movedFileNames;

        #endregion

        #region Constructors

        internal SQLiteConsolidateMedia()
        {

        }

        #region IMediaConsolidator Members

        /// <summary>
        /// Built from the tree file name: "C:\Trees\Smith.ftm" gives "C:\Trees\Smith Media\", and a
        /// name with no dot just gets " Media\" appended; null until a run sets the file name.
        /// </summary>
        private string MediaDirectory
        {
            get
            {
                if (_fileName == null)
                    return null;
                if (_fileName.IndexOf(".") == -1)
                    return _fileName + " Media\\";
                return _fileName.Substring(0, _fileName.LastIndexOf(".")) + " Media\\";
            }
        }

        #endregion

        private SQLiteConnection _connection;
        private string _fileName;

        #endregion

        #region Implementation of IMediaConsolidator

        string IMediaConsolidator.MediaDirectory
        {
            get { return MediaDirectory; }
        }

        List<string> IMediaConsolidator.MovedFileNames
        {
            get { return _movedFileNames; }
        }

        void IMediaConsolidator.ConsolidateMedia(string fileName)
        {
            if (Open(fileName))
            {
                // A failing copy still closes the connection, so the tree file is not left locked.
                try
                {
                    // Must be set before MediaDirectory is first read below, because that path is
                    // built from it.
                    _fileName = fileName;
                    _movedFileNames = new List<string>();
                    if (!Directory.Exists(MediaDirectory))
                    {
                        Directory.CreateDirectory(MediaDirectory);
                    }
                    // GetDirectoryName drops the trailing backslash, so targetDir is the media
                    // folder in the same form that a stored path's directory takes for the
                    // comparison below.
                    string targetDir = Path.GetDirectoryName(MediaDirectory);
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT ID, FileName FROM MediaFile";
                        using (SQLiteCommand updateCommand = _connection.CreateCommand())
                        {
                            updateCommand.CommandText = "UPDATE MediaFile SET FileName = @fn WHERE ID = @id";
                            updateCommand.Parameters.Add("@fn", DbType.String);
                            updateCommand.Parameters.Add("@id", DbType.Int32);
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = reader.GetInt32(0);
                                    string storedFileName = reader.GetString(1);
                                    // Rows with an empty name, a name already starting with "~\",
                                    // or a file no longer on disk are left unchanged.
                                    if (string.IsNullOrEmpty(storedFileName)) continue;
                                    if (storedFileName.IndexOf("~\\").Equals(0)) continue; // Already relative to the media folder
                                    if (!File.Exists(storedFileName)) continue;
                                    string newFile = storedFileName;
                                    // A file already inside the media folder is not copied, but
                                    // its stored path is still rewritten to the relative form.
                                    if (string.IsNullOrEmpty(Path.GetDirectoryName(storedFileName)) || !Path.GetDirectoryName(storedFileName).Equals(targetDir, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        newFile = MediaDirectory + Path.GetFileName(storedFileName);
                                        int counter = 0;
                                        // Avoids overwriting: if "photo.jpg" is taken the copy
                                        // becomes "1-photo.jpg", then "2-photo.jpg", and so on.
                                        while (File.Exists(newFile))
                                        {
                                            newFile = MediaDirectory + ++counter + "-" + Path.GetFileName(storedFileName);
                                        }
                                        _movedFileNames.Add(newFile);
                                        File.Copy(storedFileName, newFile);
                                    }
                                    // Stores the copy's file name, including any counter prefix,
                                    // relative to the media folder; the source file is copied, not
                                    // moved.
                                    updateCommand.Parameters[0].Value = "~\\" + Path.GetFileName(newFile);
                                    updateCommand.Parameters[1].Value = id;
                                    updateCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    Close();
                }
            }
        }

        #endregion
        #region Protected members

        protected bool Open(string fileName)
        {
            var builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = NextDbUtil.PrepareDataSourceFilePath(fileName);
            // With the journal off, UPDATEs write straight into the file without a rollback
            // journal, and full sync makes SQLite flush writes to disk.
            builder.JournalMode = SQLiteJournalModeEnum.Off;
            builder.SyncMode = SynchronizationModes.Full;
            _connection = new SQLiteConnection(builder.ConnectionString);
            // An empty data source leaves the connection unopened, so the method returns false and
            // ConsolidateMedia does nothing.
            if (!String.IsNullOrEmpty(builder.DataSource))
                _connection.Open();
            return _connection.State == ConnectionState.Open;
        }

        protected void Close()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        #endregion
    }
}
