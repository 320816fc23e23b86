using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using FTM.Shared.SQLite;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// A temporary table of IDs, named by TempTableName; Dispose drops it.
    /// </summary>
    public class SQLiteIDsTempTable : IDisposable
    {
        private readonly IDatabaseQueue _queue;

        public SQLiteIDsTempTable(IDatabaseQueue queue)
        {
            _queue = queue;
            TempTableName = "TempIDs_" + Guid.NewGuid().ToString("N");
            Execute("CREATE TEMP TABLE " + TempTableName + " (ID INTEGER PRIMARY KEY)");
        }

        public string TempTableName { get; }

        /// <summary>
        /// Adds the IDs, after emptying the table when clear is set; an ID already there is kept once.
        /// </summary>
        public void SetIDs(List<long> ids, bool clear)
        {
            if (clear)
            {
                Execute("DELETE FROM " + TempTableName);
            }
            _queue.ExecuteSync(connection =>
            {
                using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO " + TempTableName + " (ID) VALUES (@id)", connection))
                {
                    var id = cmd.Parameters.Add("@id", DbType.Int64);
                    foreach (var value in ids)
                    {
                        id.Value = value;
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        public void Dispose()
        {
            Execute("DROP TABLE IF EXISTS " + TempTableName);
        }

        private void Execute(string sql)
        {
            _queue.ExecuteSync(connection => connection.Execute(sql));
        }
    }
}
