using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Runs actions on one connection, one at a time: in order on a worker thread of its own, or on
    /// the caller's thread when single-threaded. An action that the worker itself queues runs at once.
    /// </summary>
    internal class SQLiteDatabaseQueue : IDatabaseQueue, IDisposable
    {
        private readonly BlockingCollection<Action> _actions;
        private readonly Thread _worker;
        private readonly object _lock = new object();

        public SQLiteDatabaseQueue(SQLiteConnection connection, bool useInSingleThread)
        {
            Connection = connection;
            if (!useInSingleThread)
            {
                _actions = new BlockingCollection<Action>();
                _worker = new Thread(() =>
                {
                    foreach (var action in _actions.GetConsumingEnumerable())
                    {
                        action();
                    }
                });
                _worker.IsBackground = true;
                _worker.Start();
            }
        }

        /// <summary>
        /// What the actions get; null while the connection is temporarily closed.
        /// </summary>
        public SQLiteConnection Connection { get; set; }

        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            Execute(Wrap(action));
        }

        public Task ExecuteAsync(Action<SQLiteConnection> action)
        {
            return Enqueue(Wrap(action));
        }

        /// <summary>
        /// Runs the action and waits for it; a failure comes out as it was thrown.
        /// </summary>
        internal void Execute(Action<SQLiteConnection> action)
        {
            Enqueue(action).GetAwaiter().GetResult();
        }

        private Task Enqueue(Action<SQLiteConnection> action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action run = () =>
            {
                try
                {
                    action(Connection);
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            };
            if (_worker == null || Thread.CurrentThread == _worker)
            {
                lock (_lock)
                {
                    run();
                }
            }
            else
            {
                _actions.Add(run);
            }
            return done.Task;
        }

        private static Action<SQLiteConnection> Wrap(Action<SQLiteConnection> action)
        {
            return connection =>
            {
                try
                {
                    action(connection);
                }
                catch (Exception ex) when (!(ex is DataIsNotAvailableException))
                {
                    throw new DataIsNotAvailableException(ex.Message, ex);
                }
            };
        }

        /// <summary>
        /// The worker ends after the actions already queued.
        /// </summary>
        public void Dispose()
        {
            _actions?.CompleteAdding();
        }
    }
}
