/*
 * Builds a command for each call, binds the values by position, runs the command and disposes it
 * before returning.
 */
using System.Data.SQLite;

namespace FTM.Shared.SQLite
{
    /// <summary>
    /// Runs one piece of SQL on a connection, its values bound to @p0, @p1 ...
    /// </summary>
    internal static class SQLiteConnectionExtensions
    {
        public static int Execute(this SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(this SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
            {
                // The result is the first column of the first row, as ExecuteScalar gives it.
                return command.ExecuteScalar();
            }
        }

        private static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] values)
        {
            var command = new SQLiteCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                // The names follow the order of the values: the third value is bound to @p2. With
                // no values, the SQL runs unbound.
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
