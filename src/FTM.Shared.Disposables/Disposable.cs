using System;

namespace FTM.Shared.Disposables
{
    public static class Disposable
    {
        public static IDisposable Empty { get; } = new EmptyDisposable();

        private class EmptyDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
