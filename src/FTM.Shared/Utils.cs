using System.Collections.Generic;

namespace FTM.Shared
{
    public static class Utils
    {
        /// <summary>
        /// The archive entry "folder/name" (name defaults to the file's own name); when it is taken,
        /// a number goes before the name: "folder/1-name", "folder/2-name" ...
        /// </summary>
        public static string CreateUniqueZipEntryPath(string folder, string filePath, string entryFileName, ICollection<string> takenEntries)
        {
            string name = entryFileName ?? FileUtils.GetFileName(filePath);
            string prefix = folder.Replace('\\', '/') + "/";
            string entry = prefix + name;
            for (int counter = 1; takenEntries.Contains(entry); counter++)
            {
                entry = prefix + counter + "-" + name;
            }
            return entry;
        }
    }
}
