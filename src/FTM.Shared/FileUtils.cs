using System;

namespace FTM.Shared
{
    public static class FileUtils
    {
        /// <summary>
        /// The sync mappings database that lies beside a tree file.
        /// </summary>
        public static string GetSyncMappingsDbFilePath(string treeFileName)
        {
            return treeFileName + ".syncmap";
        }

        public static string GetValidatedFilePath(string filePath)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }

        public static string GetFileName(string filePath)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }
    }
}
