using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.NextDB;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    public static class JournalAnalyzer
    {
        /// <summary>
        /// Deletes the journal rows that can't be replayed: those whose table is not a data table
        /// of the tree or whose operation is none of insert, update and delete.
        /// </summary>
        public static void ValidateAndFixJournal(SQLiteConnection connection)
        {
            if (!SQLiteJournalProvider.HasJournal(connection))
                return;

            var tables = string.Join(", ", NextDbUtil.DataObjects.Select(o => $"'{o.Table.TableName}'"));
            var operations = string.Join(", ", SQLiteJournalProvider.Operations.Select(o => $"'{o}'"));
            using (var command = new SQLiteCommand($"DELETE FROM main.{SQLiteJournalProvider.JournalTable} " +
                                                   $"WHERE TableName IS NULL OR TableName NOT IN ({tables}) OR Operation IS NULL OR Operation NOT IN ({operations})", connection))
                command.ExecuteNonQuery();
        }
    }
}
