using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils.DbAnalyzer;
using FTM.Data.NextDB;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class JournalTests
    {
        private class Queue : IDatabaseQueue
        {
            public SQLiteConnection C;
            public void ExecuteSync(Action<SQLiteConnection> action) { action(C); }
            public Task ExecuteAsync(Action<SQLiteConnection> action) { action(C); return Task.CompletedTask; }
        }

        [Fact]
        public void RawJournal()
        {
            var dir = Path.Combine(Path.GetTempPath(), "journaltests-raw");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "tree.db");
            File.Delete(file);
            using (var c = new SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                var q = new Queue { C = c };
                var j = new SQLiteJournalProvider(q);
                Assert.Equal(0L, j.GetTotalRecordCount());
                JournalAnalyzer.ValidateAndFixJournal(c);
                foreach (var o in NextDbUtil.DataObjects)
                    SqlFunctionTests.Scalar(c, $"CREATE TABLE [{o.Table.TableName}] (ID INTEGER PRIMARY KEY, Name TEXT)");
                j.StartJournaling(Guid.NewGuid(), "v1");
                SqlFunctionTests.Scalar(c, "INSERT INTO Person (Name) VALUES ('a')");
                SqlFunctionTests.Scalar(c, "UPDATE Person SET Name = 'b'");
                SqlFunctionTests.Scalar(c, "DELETE FROM Person");
                Assert.Equal(3L, j.GetTotalRecordCount());
                j.FinishJournaling();
                SqlFunctionTests.Scalar(c, "INSERT INTO Fact (Name) VALUES ('a')");
                Assert.Equal(3L, j.GetTotalRecordCount());
                j.SetInitialMergedToCloudVersion("v0");
                j.SetInitialMergedToTreeVaultForkId("f0");
                j.SetInitialMergedToTreeVaultForkId("f1");
                var copy = Path.Combine(dir, "sync.db");
                j.CopySyncDbTo(copy);
                using (var s = new SQLiteConnection("Data Source=" + copy))
                {
                    s.Open();
                    Assert.Equal(3L, SqlFunctionTests.Scalar(s, "SELECT count(*) FROM TreeVaultJournal"));
                    Assert.Equal("f1", SqlFunctionTests.Scalar(s, "SELECT Value FROM TreeVaultJournalInfo WHERE Name = 'InitialMergedToTreeVaultForkId'"));
                    Assert.Equal("Person,INSERT,v1", SqlFunctionTests.Scalar(s, "SELECT TableName || ',' || Operation || ',' || StartVersion FROM TreeVaultJournal WHERE ID = 1"));
                }
                SqlFunctionTests.Scalar(c, "UPDATE TreeVaultJournal SET TableName = 'Nope' WHERE ID = 1; UPDATE TreeVaultJournal SET Operation = 'X' WHERE ID = 2");
                JournalAnalyzer.ValidateAndFixJournal(c);
                Assert.Equal(1L, j.GetTotalRecordCount());
            }
            Directory.Delete(dir, true);
        }
    }
}
