using System.IO;
using FTM.Shared;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// The backup copy of a media file, kept in the backup folder beside it.
    /// </summary>
    public class MediaBackuper
    {
        private readonly string _mediaFilePath;
        private readonly long _mediaFileId;

        public MediaBackuper(string mediaFilePath, long mediaFileId, object owner)
        {
            _mediaFilePath = mediaFilePath;
            _mediaFileId = mediaFileId;
        }

        public static string BackupDirectoryRelativeToMediaDirectory => "Backup";

        public string GetBackupPath()
        {
            return Path.Combine(Path.GetDirectoryName(_mediaFilePath), BackupDirectoryRelativeToMediaDirectory,
                                ConstructBackupName(FileUtils.GetFileName(_mediaFilePath), _mediaFileId));
        }

        /// <summary>
        /// "photo.jpg" with id 5 gives "photo_5.jpg"; without an id the name stays as it is.
        /// </summary>
        public static string ConstructBackupName(string mediaFileName, long? id)
        {
            if (id == null)
            {
                return mediaFileName;
            }
            return Path.GetFileNameWithoutExtension(mediaFileName) + "_" + id + Path.GetExtension(mediaFileName);
        }
    }
}
