using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Runs work on one SQLite connection, one action at a time.
    /// </summary>
    public interface IDatabaseQueue
    {
        void ExecuteSync(Action<SQLiteConnection> action);
        Task ExecuteAsync(Action<SQLiteConnection> action);
    }
}
