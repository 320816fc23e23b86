using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Data.NextDB.Objects;
using FTM.Shared.SQLite;

namespace FTM.Data.NextDB
{
    public static class NextDbUtil
    {
        /// <summary>
        /// The data tables of a tree: what CleanDatabase empties. FactType and Setting are not in it.
        /// </summary>
        public static IDbDataObjectMetaData[] DataObjects { get; } =
        {
            NextDbPerson.MetaData, NextDbFact.MetaData, NextDbRelationship.MetaData, NextDbChildRelationship.MetaData,
            NextDbPlace.MetaData, NextDbSource.MetaData, NextDbMasterSource.MetaData, NextDbRepository.MetaData,
            NextDbSourceLink.MetaData, NextDbMediaFile.MetaData, NextDbMediaLink.MetaData, NextDbNote.MetaData,
            NextDbWebLink.MetaData, NextDbTag.MetaData, NextDbTagLink.MetaData, NextDbPersonExternal.MetaData,
            NextDbPublication.MetaData, NextDbTask.MetaData, NextDbHistoryList.MetaData, NextDbDeleted.MetaData
        };

        public static IDbDataObjectMetaData Fact => NextDbFact.MetaData;

        public static IDbDataObjectMetaData Person => NextDbPerson.MetaData;

        public static IDbDataObjectMetaData Source => NextDbSource.MetaData;

        public static IDbDataObjectMetaData Relationship => NextDbRelationship.MetaData;

        public static IDbDataObjectMetaData MasterSource => NextDbMasterSource.MetaData;

        /// <summary>
        /// The key of tree files of key generation n. The served SQLite has no cipher, so tree files
        /// carry no key.
        /// </summary>
        public static string GetB(int n)
        {
            return null;
        }

        /// <summary>
        /// The key of tree files of a format version; none, as for GetB.
        /// </summary>
        public static string GetBForVersion(int fileVersion)
        {
            return null;
        }

        public static string PrepareDataSourceFilePath(this string filePath)
        {
            return filePath;
        }

        /// <summary>
        /// Rebuilds a damaged file where SQLite can; true when it is sound after. The schema and the
        /// rows that can still be read go into a new file, which is then copied over the damaged one
        /// in place, so that connections open on it see the rebuilt tree.
        /// </summary>
        public static bool FixFile(string fileName, string password)
        {
            var rebuilt = fileName + ".rebuilt";
            File.Delete(rebuilt);
            try
            {
                using (var damaged = OpenFile(fileName, password))
                using (var target = OpenFile(rebuilt, password))
                {
                    foreach (var pragma in new[] { "page_size", "user_version" })
                    {
                        target.Execute("PRAGMA " + pragma + " = " + Convert.ToInt64(damaged.Scalar("PRAGMA " + pragma)));
                    }
                    var schema = new List<(string type, string name, string sql)>();
                    using (var cmd = new SQLiteCommand("SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL", damaged))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            schema.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
                        }
                    }
                    // Rows go in before the indexes and triggers, with no foreign key at work.
                    target.Execute("PRAGMA foreign_keys = OFF");
                    var tables = schema.Where(o => o.type == "table" && !o.name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)).ToList();
                    tables.ForEach(o => target.Execute(o.sql));
                    tables.ForEach(o => CopyReadableRows(damaged, target, o.name));
                    if (schema.Any(o => o.name == "sqlite_sequence"))
                    {
                        target.Execute("DELETE FROM sqlite_sequence");
                        CopyReadableRows(damaged, target, "sqlite_sequence");
                    }
                    schema.Where(o => o.type != "table").ToList().ForEach(o => target.Execute(o.sql));
                    target.BackupDatabase(damaged, "main", "main", -1, null, 0);
                }
                using (var check = OpenFile(fileName, password))
                {
                    return "ok".Equals(check.Scalar("PRAGMA quick_check"));
                }
            }
            catch (SQLiteException)
            {
                return false;
            }
            finally
            {
                File.Delete(rebuilt);
            }
        }

        private static SQLiteConnection OpenFile(string fileName, string password)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = fileName };
            if (password != null)
            {
                builder.Password = password;
            }
            return new SQLiteConnection(builder.ConnectionString).OpenAndReturn();
        }

        /// <summary>
        /// Copies a table's rows up to the first one that can't be read. Each column is read as
        /// "+column", an expression, so that its value comes as stored, with no conversion by the
        /// column's declared type.
        /// </summary>
        private static void CopyReadableRows(SQLiteConnection source, SQLiteConnection target, string table)
        {
            var columns = new List<string>();
            using (var cmd = new SQLiteCommand("PRAGMA table_info(\"" + table + "\")", source))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add("\"" + reader.GetString(1) + "\"");
                }
            }
            using (var transaction = target.BeginTransaction())
            using (var select = new SQLiteCommand("SELECT +" + string.Join(", +", columns) + " FROM \"" + table + "\"", source))
            using (var insert = new SQLiteCommand("INSERT INTO \"" + table + "\" (" + string.Join(", ", columns) + ") VALUES (" +
                string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", target))
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    insert.Parameters.Add(new SQLiteParameter("@p" + i));
                }
                try
                {
                    using (var reader = select.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            for (int i = 0; i < columns.Count; i++)
                            {
                                insert.Parameters[i].Value = reader.GetValue(i);
                            }
                            insert.ExecuteNonQuery();
                        }
                    }
                }
                catch (SQLiteException)
                {
                    // The rest of the table can't be read.
                }
                transaction.Commit();
            }
        }
    }
}
