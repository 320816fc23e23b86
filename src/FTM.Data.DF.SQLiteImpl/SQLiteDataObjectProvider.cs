/*
 * Runs SELECT * with the caller's WHERE filter and LIMIT 1 on one table through the queue. It
 * returns the first row copied into a SQLiteDataObject, or null when nothing matches.
 */
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.NextDB;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Reads the rows of one table through a queue.
    /// </summary>
    internal class SQLiteDataObjectProvider : IDataObjectProvider
    {
        private readonly IDatabaseQueue _queue;
        private readonly DbTable _table;

        public SQLiteDataObjectProvider(IDatabaseQueue queue, DbTable table)
        {
            _queue = queue;
            _table = table;
        }

        public IDbDataObject GetObjectByFilter(string filter, params object[] args)
        {
            IDbDataObject row = null;
            _queue.ExecuteSync(connection =>
            {
                // The filter text is put into the SQL as it is; only the args are bound as values.
                using (var command = new SQLiteCommand("SELECT * FROM " + _table.TableName + " WHERE " + filter + " LIMIT 1", connection))
                {
                    foreach (var arg in args)
                    {
                        // The parameters are unnamed and bound in order, so their count and order
                        // must match the ? marks in the filter.
                        command.Parameters.Add(new SQLiteParameter { Value = arg });
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            row = new SQLiteDataObject(reader);
                        }
                    }
                }
            });
            // Stays null when no row matches. With the shown queue, ExecuteSync waits for the
            // action, so the row is already set here.
            return row;
        }
    }
}
