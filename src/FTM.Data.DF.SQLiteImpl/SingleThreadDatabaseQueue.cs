using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// A queue over a connection; actions run at once on the caller's thread. The connection is
    /// closed on Dispose only when the queue owns it.
    /// </summary>
    public class SingleThreadDatabaseQueue : IDatabaseQueue, IDisposable
    {
        private readonly SQLiteConnection _connection;
        private readonly bool _ownsConnection;

        public SingleThreadDatabaseQueue(SQLiteConnection connection, bool ownsConnection)
        {
            _connection = connection;
            _ownsConnection = ownsConnection;
        }

        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            action(_connection);
        }

        public Task ExecuteAsync(Action<SQLiteConnection> action)
        {
            action(_connection);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_ownsConnection)
            {
                _connection.Dispose();
            }
        }
    }
}
