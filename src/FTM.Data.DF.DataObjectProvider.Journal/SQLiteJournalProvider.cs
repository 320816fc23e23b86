/*
 * Records which rows of each data table are inserted, updated or deleted while a sync session is
 * on. StartJournaling creates the persistent TreeVaultJournal and TreeVaultJournalInfo tables,
 * puts the session into a one-row temp table, and adds one temporary trigger per table and
 * operation that copies that row into the journal. Temp objects belong to one connection, so the
 * session is kept in a field and ResumeJournaling reinstalls it on a reopened connection. Info
 * values are stored by name, and CopySyncDbTo attaches a new file and copies both tables there.
 * All SQL runs through the queue's ExecuteSync.
 */
using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.NextDB;
using FTM.Shared.SQLite;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    /// <summary>
    /// The sync journal of one open copy of a tree. The journal rows and the initial merged values
    /// are kept in the tree; temporary triggers on the queue's connection add the rows while
    /// journaling is on.
    /// </summary>
    public class SQLiteJournalProvider : ITreeVaultJournalProvider, ISyncDbLogHelper
    {
        internal const string JournalTable = "TreeVaultJournal";

        /// <summary>
        /// Each data table gets one trigger per entry here, so three triggers per table.
        /// </summary>
        internal static readonly string[] Operations = { "INSERT", "UPDATE", "DELETE" };

        // {0} is the schema prefix.
        private const string CreateTables =
            "CREATE TABLE IF NOT EXISTS {0}TreeVaultJournal (ID INTEGER PRIMARY KEY, SyncId GUID, StartVersion TEXT, " +
            "TableName TEXT, RecordID INTEGER, Operation TEXT, ChangeDate DATETIME); " +
            "CREATE TABLE IF NOT EXISTS {0}TreeVaultJournalInfo (Name TEXT PRIMARY KEY, Value TEXT)";

        private readonly IDatabaseQueue _databaseQueue;

        // The session that is on, kept so that a reopened connection journals again.
        private Tuple<Guid, string> _session;

        public SQLiteJournalProvider(IDatabaseQueue databaseQueue)
        {
            _databaseQueue = databaseQueue;
        }

        public void StartJournaling(Guid syncId, string startVersion)
        {
            // The session is stored before any SQL runs, so it stays set even if the queued action
            // fails, and a later ResumeJournaling tries again.
            _session = Tuple.Create(syncId, startVersion);
            _databaseQueue.ExecuteSync(connection =>
            {
                // The journal table is created here so that the triggers' INSERT has a target.
                connection.Execute(string.Format(CreateTables, "main."));
                // Emptying the temp table first leaves exactly one session row, so every change
                // adds exactly one journal row.
                connection.Execute("CREATE TEMP TABLE IF NOT EXISTS TreeVaultJournalSession (SyncId GUID, StartVersion TEXT); " +
                                    "DELETE FROM temp.TreeVaultJournalSession");
                connection.Execute("INSERT INTO temp.TreeVaultJournalSession VALUES (@p0, @p1)", syncId, startVersion);
                foreach (var dataObject in NextDbUtil.DataObjects)
                {
                    var table = dataObject.Table.TableName;
                    foreach (var operation in Operations)
                    {
                        // IF NOT EXISTS keeps triggers from an earlier call; they still pick up
                        // the new session, because they read SyncId and StartVersion from the temp
                        // table at run time. DELETE triggers take OLD.ID because a deleted row has
                        // no NEW. ChangeDate is stored as seconds since the Unix epoch.
                        connection.Execute($"CREATE TEMP TRIGGER IF NOT EXISTS [{TriggerName(table, operation)}] AFTER {operation} ON [{table}] " +
                                            "BEGIN INSERT INTO TreeVaultJournal (SyncId, StartVersion, TableName, RecordID, Operation, ChangeDate) " +
                                            $"SELECT SyncId, StartVersion, '{table}', {(operation == "DELETE" ? "OLD" : "NEW")}.ID, '{operation}', " +
                                            "strftime('%s', 'now') FROM TreeVaultJournalSession; END");
                    }
                }
            });
        }

        /// <summary>
        /// Puts the triggers of the session that is on onto a new connection.
        /// </summary>
        internal void ResumeJournaling()
        {
            // Null before any StartJournaling or after FinishJournaling, and then nothing is
            // reinstalled.
            if (_session != null)
                StartJournaling(_session.Item1, _session.Item2);
        }

        public void FinishJournaling()
        {
            // Cleared first so that a later ResumeJournaling does not bring the triggers back.
            _session = null;
            _databaseQueue.ExecuteSync(connection =>
            {
                foreach (var dataObject in NextDbUtil.DataObjects)
                {
                    // Only the triggers are dropped; the journal rows, the info table and the temp
                    // session row stay.
                    foreach (var operation in Operations)
                        connection.Execute($"DROP TRIGGER IF EXISTS temp.[{TriggerName(dataObject.Table.TableName, operation)}]");
                }
            });
        }

        public void SetInitialMergedToCloudVersion(string version)
        {
            SetInfo("InitialMergedToCloudVersion", version);
        }

        public void SetInitialMergedToTreeVaultForkId(string forkId)
        {
            SetInfo("InitialMergedToTreeVaultForkId", forkId);
        }

        public long GetTotalRecordCount()
        {
            long count = 0;
            _databaseQueue.ExecuteSync(connection =>
            {
                // A tree that was never journaled has no journal table, so the count stays 0
                // instead of the query failing.
                if (HasJournal(connection))
                {
                    count = Convert.ToInt64(connection.Scalar($"SELECT count(*) FROM main.{JournalTable}"));
                }
            });
            return count;
        }

        /// <summary>
        /// Writes the journal and the initial merged values into a new database file.
        /// </summary>
        public void CopySyncDbTo(string filename)
        {
            // Any old file is removed first so the attached database starts empty; File.Delete
            // does not throw when the file is absent.
            File.Delete(filename);
            _databaseQueue.ExecuteSync(connection =>
            {
                connection.Execute("ATTACH DATABASE @p0 AS syncdb", filename);
                try
                {
                    // Both tables are created in the new file even when the tree has no journal,
                    // so the copy always has the same layout.
                    connection.Execute(string.Format(CreateTables, "syncdb."));
                    if (HasJournal(connection))
                    {
                        // SELECT * relies on both sides having been created by the same
                        // CreateTables text, so their columns line up.
                        connection.Execute("INSERT INTO syncdb.TreeVaultJournal SELECT * FROM main.TreeVaultJournal; " +
                                            "INSERT INTO syncdb.TreeVaultJournalInfo SELECT * FROM main.TreeVaultJournalInfo");
                    }
                }
                finally
                {
                    // Detaching in finally keeps a failed copy from leaving syncdb attached to the
                    // shared connection.
                    connection.Execute("DETACH DATABASE syncdb");
                }
            });
        }

        internal static bool HasJournal(SQLiteConnection connection)
        {
            // Looks only in the main schema, so the temp session table does not count.
            return Convert.ToInt64(connection.Scalar("SELECT count(*) FROM main.sqlite_master WHERE type = 'table' AND name = @p0", JournalTable)) > 0;
        }

        private static string TriggerName(string table, string operation)
        {
            // For example, table Person and operation INSERT give TreeVaultJournal_Person_INSERT,
            // which is the name that FinishJournaling drops.
            return $"{JournalTable}_{table}_{operation}";
        }

        private void SetInfo(string name, string value)
        {
            // The tables are created first, so info can be set before any journaling has started.
            // Name is the primary key, so INSERT OR REPLACE keeps one value per name and the last
            // write wins.
            _databaseQueue.ExecuteSync(connection =>
            {
                connection.Execute(string.Format(CreateTables, "main."));
                connection.Execute("INSERT OR REPLACE INTO main.TreeVaultJournalInfo (Name, Value) VALUES (@p0, @p1)", name, value);
            });
        }
    }
}
