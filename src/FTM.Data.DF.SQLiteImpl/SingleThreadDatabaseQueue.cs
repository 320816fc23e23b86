using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// A queue over a connection that it doesn't own; actions run on the caller's thread.
    /// </summary>
    public class SingleThreadDatabaseQueue : IDatabaseQueue, IDisposable
    {
        public SingleThreadDatabaseQueue(SQLiteConnection connection, bool ownsConnection)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public Task ExecuteAsync(Action<SQLiteConnection> action)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }
    }
}
