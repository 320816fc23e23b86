using System;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// A transaction on a database queue.
    /// </summary>
    public interface IDQTransaction : IDisposable
    {
        event Action OnCommit;
        event Action OnRollback;
        void Commit();
        void Rollback();
    }
}
