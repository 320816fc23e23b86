/*
 * Wraps an action as an IDisposable; Empty is one shared instance whose action does nothing.
 */
using System;

namespace FTM.Shared.Disposables
{
    public static class Disposable
    {
        public static IDisposable Empty { get; } = Create(() => { });

        /// <summary>
        /// An IDisposable whose Dispose runs the action.
        /// </summary>
        public static IDisposable Create(Action dispose)
        {
            return new ActionDisposable(dispose);
        }

        private class ActionDisposable : IDisposable
        {
            private readonly Action _dispose;

            public ActionDisposable(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                // There is no guard, so each call runs the action again: disposing twice runs it
                // twice.
                _dispose();
            }
        }
    }
}
