using System;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    public static class JournalAnalyzer
    {
        /// <summary>
        /// Deletes the journal rows that can't be replayed.
        /// </summary>
        public static void ValidateAndFixJournal(SQLiteConnection connection)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }
    }
}
