using System.IO;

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

        /// <summary>
        /// A stored path made usable: trimmed, without the characters that no path may hold.
        /// </summary>
        public static string GetValidatedFilePath(string filePath)
        {
            return string.Concat(filePath.Split(Path.GetInvalidPathChars())).Trim();
        }

        /// <summary>
        /// The file name after the last separator, a backslash or a slash.
        /// </summary>
        public static string GetFileName(string filePath)
        {
            return filePath.Substring(filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }
    }
}
