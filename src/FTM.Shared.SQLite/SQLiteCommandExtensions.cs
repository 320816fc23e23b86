/*
 * All three public methods go through Execute, which links the token to SQLiteCommand.Cancel for
 * the length of a single call.
 */
using System;
using System.Data.SQLite;
using System.Threading;

namespace FTM.Shared.SQLite
{
    /// <summary>
    /// Runs a command that the token cancels: the command is interrupted when the token fires, and
    /// OperationCanceledException is thrown then.
    /// </summary>
    public static class SQLiteCommandExtensions
    {
        public static int ExecuteNonQuery(this SQLiteCommand cmd, CancellationToken token)
        {
            return Execute(cmd, token, cmd.ExecuteNonQuery);
        }

        public static object ExecuteScalar(this SQLiteCommand cmd, CancellationToken token)
        {
            return Execute(cmd, token, cmd.ExecuteScalar);
        }

        /// <summary>
        /// The token covers only the call that opens the reader; once it returns, the registration
        /// is gone and later row reads are no longer interrupted.
        /// </summary>
        public static SQLiteDataReader ExecuteReader(this SQLiteCommand cmd, CancellationToken token)
        {
            return Execute(cmd, token, cmd.ExecuteReader);
        }

        private static T Execute<T>(SQLiteCommand cmd, CancellationToken token, Func<T> execute)
        {
            // A token that is already cancelled throws before the command starts.
            token.ThrowIfCancellationRequested();
            // Disposing the registration unhooks cmd.Cancel when the call ends, so cancelling the
            // token later does not touch the command.
            using (token.Register(cmd.Cancel))
            {
                try
                {
                    return execute();
                }
                catch (SQLiteException) when (token.IsCancellationRequested)
                {
                    // Only a SQLite error that comes after cancellation becomes
                    // OperationCanceledException; other errors pass through unchanged.
                    throw new OperationCanceledException(token);
                }
            }
        }
    }
}
