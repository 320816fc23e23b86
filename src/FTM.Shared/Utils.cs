using System;
using System.Collections.Generic;

namespace FTM.Shared
{
    public static class Utils
    {
        public static string CreateUniqueZipEntryPath(string folder, string filePath, string entryFileName, ICollection<string> takenEntries)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }
    }
}
