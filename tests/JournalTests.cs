/*
 * Tests the change journal on tree storage, running the same steps against both the file provider
 * and the in-memory provider. Changes makes one insert, one update and one delete on Tag 905. Rows
 * renders each journal row as "table id operation version", joined with commas in ID order. The
 * tests check what is recorded while journaling is on, that journaling survives a temporary close,
 * what a sync copy and a reopen keep, and how JournalAnalyzer.ValidateAndFixJournal drops bad
 * rows.
 */
using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DF.Utils.DbAnalyzer;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class JournalTests : TreeTestBase
    {
        private const string Changes = "INSERT INTO Tag (ID, Name) VALUES (905, 'a'); UPDATE Tag SET Name = 'b' WHERE ID = 905; DELETE FROM Tag WHERE ID = 905";
        private const string Rows = "SELECT group_concat(Row) FROM (SELECT TableName || ' ' || RecordID || ' ' || Operation || ' ' || StartVersion AS Row FROM TreeVaultJournal ORDER BY ID)";

        /// <summary>
        /// Both providers share one interface, so the theory runs the same steps whichever one is
        /// chosen.
        /// </summary>
        private ISQLiteStorageProviderNext Tree(string file, bool inMemory)
        {
            return inMemory ? new SQLiteInMemStorageProviderNext(file) : (ISQLiteStorageProviderNext)_factory.CreateStorageProvider(file);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JournalRecordsChangesWhileOnAndKeepsItsValues(bool inMemory)
        {
            var file = Path.Combine(_dir, "tree.ftm");
            var tree = Tree(file, inMemory);
            Assert.True(tree.Create());
            // A newly created tree reports a TotalSize of 0.
            Assert.Equal(0L, tree.GetTreeSizeInfo().TotalSize);
            tree.StartTreeVaultJournaling(Guid.NewGuid(), "v1");
            tree.ExecuteAction(connection => SqlFunctionTests.Scalar(connection, Changes));
            // The pair is the tree file's byte length and a total of 3, one for each journaled
            // operation of Changes. It reaches 4 after the insert of Tag 907.
            Assert.Equal((new FileInfo(file).Length, 3L), tree.GetTreeSizeInfo());
            // Journaling that is on comes back with a reopened connection, and not once finished.
            tree.TemporaryCloseConnection();
            tree.OpenTemporaryClosedConnection();
            Scalar(tree, "INSERT INTO Tag (ID, Name) VALUES (907, 'd')");
            tree.FinishTreeVaultJournaling();
            tree.TemporaryCloseConnection();
            tree.OpenTemporaryClosedConnection();
            // Tag 906 is written after journaling finished, so it is absent from the journal rows
            // and the total stays at 4.
            Scalar(tree, "INSERT INTO Tag (ID, Name) VALUES (906, 'c')");
            Assert.Equal(4L, tree.GetTreeSizeInfo().TotalSize);
            // Both values are stored in TreeVaultJournalInfo and are checked after reopening, read
            // in descending Name order as "fork,v0".
            tree.SetInitialMergedToTreeVaultVersion("v0");
            tree.SetInitialTreeVaultForkId("fork");

            // The second copy to the same path replaces the first.
            var copy = Path.Combine(_dir, "sync.db");
            tree.CopySyncDbTo(copy);
            tree.CopySyncDbTo(copy);
            using (var sync = new SQLiteConnection("Data Source=" + copy))
            {
                sync.Open();
                // Three rows for 905 and one for 907, all at version v1, and none for 906.
                Assert.Equal("Tag 905 INSERT v1,Tag 905 UPDATE v1,Tag 905 DELETE v1,Tag 907 INSERT v1", SqlFunctionTests.Scalar(sync, Rows));
                Assert.Equal(1L, SqlFunctionTests.Scalar(sync, "SELECT count(DISTINCT SyncId) FROM TreeVaultJournal"));
            }

            tree.Close();
            // A new provider on the same path must still see the info values and the journal
            // total, including in the in-memory case.
            tree = Tree(file, inMemory);
            tree.Open();
            Assert.Equal("fork,v0", Scalar(tree, "SELECT group_concat(Value) FROM (SELECT Value FROM TreeVaultJournalInfo ORDER BY Name DESC)"));
            Assert.Equal(4L, tree.GetTreeSizeInfo().TotalSize);
            tree.Close();
        }

        [Fact]
        public void ValidateAndFixJournalDropsRowsThatCannotBeReplayed()
        {
            var tree = CreateTree("tree.ftm");
            // A tree without a journal is left as it is.
            tree.ExecuteAction(JournalAnalyzer.ValidateAndFixJournal);
            tree.StartTreeVaultJournaling(Guid.NewGuid());
            // Row 1 gets an unknown table name and row 3 an unknown operation, so
            // ValidateAndFixJournal must delete both and keep only the UPDATE.
            Scalar(tree, Changes + "; UPDATE TreeVaultJournal SET TableName = 'Nope' WHERE ID = 1; UPDATE TreeVaultJournal SET Operation = 'MERGE' WHERE ID = 3");
            tree.ExecuteAction(JournalAnalyzer.ValidateAndFixJournal);
            // Journaling started without a version leaves StartVersion NULL. That would make the
            // whole concatenated row NULL, which group_concat skips, so ifnull turns it into an
            // empty string.
            Assert.Equal("Tag 905 UPDATE ", Scalar(tree, Rows.Replace("StartVersion", "ifnull(StartVersion, '')")));
            tree.Close();
        }
    }
}
