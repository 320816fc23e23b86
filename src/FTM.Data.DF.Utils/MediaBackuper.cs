using System;

namespace FTM.Data.DF.Utils
{
    public class MediaBackuper
    {
        public MediaBackuper(string mediaFilePath, long mediaFileId, object owner)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }

        public static string BackupDirectoryRelativeToMediaDirectory => throw new NotImplementedException("issue 10: Media consolidation");

        public string GetBackupPath()
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }

        public static string ConstructBackupName(string mediaFileName, long? id)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }
    }
}
