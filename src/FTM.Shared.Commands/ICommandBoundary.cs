using System;

namespace FTM.Shared.Commands
{
    /// <summary>
    /// An undo/history command scope; the caller implements it. Dispose closes it, Cancel discards it.
    /// </summary>
    public interface ICommandBoundary : IDisposable
    {
        void Cancel();
    }
}
