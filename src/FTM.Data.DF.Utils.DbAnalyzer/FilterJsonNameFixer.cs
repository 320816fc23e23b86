using System;
using System.Data.SQLite;
using System.Threading;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    public static class FilterJsonNameFixer
    {
        public static void FixDynamicFilterItems(SQLiteConnection connection, CancellationToken token, object owner)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }
    }
}
