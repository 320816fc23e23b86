/*
 * Rewrites the field names inside each dynamic filter's Items JSON so that each takes the exact
 * case of a Person column. The Person column names are read first, then every DynamicFilter row is
 * scanned with a regular expression and only rewritten texts that differ are kept, and last those
 * rows are updated. Every command runs on the caller's connection and gets the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FTM.Shared.SQLite;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    /// <summary>
    /// The items of a dynamic filter are a JSON array such as [{"Field":"GivenName","Value":"x"}].
    /// </summary>
    public static class FilterJsonNameFixer
    {
        /// <summary>
        /// Group 1 is the "Field" key through the value's opening quote, with any spaces around the
        /// colon; group 2 is the value up to its closing quote. A value holding a backslash escape
        /// doesn't match and stays as it is.
        /// </summary>
        private static readonly Regex Field = new Regex("(\"Field\"\\s*:\\s*\")([^\"\\\\]*)\"");

        /// <summary>
        /// Sets each item's field name to the Person column that it names without regard to case,
        /// and marks a filter so changed as not ready.
        /// </summary>
        public static void FixDynamicFilterItems(SQLiteConnection connection, CancellationToken token, object owner)
        {
            var columns = new List<string>();
            var fixes = new Dictionary<long, string>();
            using (var cmd = new SQLiteCommand("PRAGMA table_info(Person)", connection))
            using (var reader = cmd.ExecuteReader(token))
            {
                while (reader.Read())
                {
                    // Column 1 of table_info is the column name.
                    columns.Add(reader.GetString(1));
                }
            }
            using (var cmd = new SQLiteCommand("SELECT ID, Items FROM DynamicFilter", connection))
            using (var reader = cmd.ExecuteReader(token))
            {
                while (reader.Read())
                {
                    var items = reader[1] as string;
                    if (items == null)
                    {
                        continue;
                    }
                    // The closing quote, taken by the match, is put back. A name equal to a column
                    // but for case takes that column's spelling, so "givenname" becomes
                    // "GivenName" when Person has that column; a name matching no column is kept,
                    // and with two columns differing only in case the first in table order wins.
                    var fixedItems = Field.Replace(items, m => m.Groups[1].Value + (columns.FirstOrDefault(c =>
                        string.Equals(c, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) ?? m.Groups[2].Value) + "\"");
                    // String inequality compares values ordinally, so only rows whose text really
                    // changed get new Items and lose ResultSetIsReady.
                    if (fixedItems != items)
                    {
                        fixes.Add(reader.GetInt64(0), fixedItems);
                    }
                }
            }
            // Runs after both readers are closed, reusing one command with its two parameters
            // reset for each row.
            using (var cmd = new SQLiteCommand("UPDATE DynamicFilter SET Items = @items, ResultSetIsReady = 0 WHERE ID = @id", connection))
            {
                var items = cmd.Parameters.Add("@items", DbType.String);
                var id = cmd.Parameters.Add("@id", DbType.Int64);
                foreach (var fix in fixes)
                {
                    items.Value = fix.Value;
                    id.Value = fix.Key;
                    cmd.ExecuteNonQuery(token);
                }
            }
        }
    }
}
