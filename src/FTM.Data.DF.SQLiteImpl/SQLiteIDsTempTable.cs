using System;
using System.Collections.Generic;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// A temporary table of IDs, named by TempTableName; Dispose drops it.
    /// </summary>
    public class SQLiteIDsTempTable : IDisposable
    {
        public SQLiteIDsTempTable(IDatabaseQueue queue)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public string TempTableName { get; }

        public void SetIDs(List<long> ids, bool clear)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }
    }
}
