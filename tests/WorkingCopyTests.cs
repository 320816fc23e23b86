/*
 * Covers the provider's working-copy and connection features. A tree built in memory is saved to
 * its file under a progress callback. The in-memory provider writes back on Close, while the fast
 * provider's changes stay in its copy. Further tests cover full backups, temporarily releasing the
 * connection, SQL logging, WAL mode, checked transactions and the serializing of actions. Each
 * test creates trees in the TreeTestBase folder and reads results through its Scalar helper.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Data;
using FTM.Data.DF;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using FTM.Shared.Logging;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class WorkingCopyTests : TreeTestBase
    {
        /// <summary>
        /// Collects every line written to the log stream so the test can see what StartLogging and
        /// StopLogging recorded.
        /// </summary>
        private class Log : List<string>, ILogStream
        {
            public void WriteLine(string text)
            {
                Add(text);
            }
        }

        [Fact]
        public void TreeCreatedInMemoryReachesTheFileOnlyWhenTheSaveGoesOn()
        {
            // Runs the scenario twice: once with a progress callback that lets the save continue
            // and once with one that stops it at the first report.
            foreach (var goOn in new[] { true, false })
            {
                var storage = (ISQLiteStorageProviderNext)_factory.CreateStorageProvider(Path.Combine(_dir, goOn + ".ftm"));
                // With these Create arguments the tree lives in memory, so the person inserted
                // inside the open transaction exists only in that copy until the save copies it
                // out.
                storage.Create(true, true, false, false, true);
                storage.BeginTransaction();
                Scalar(storage, "INSERT INTO Person (ID, FamilyName) VALUES (2, 'Smith')");
                var percents = new List<int>();
                storage.ForceSaveFromMemory2File(percent =>
                {
                    percents.Add(percent);
                    return goOn;
                });
                // From here on the provider works on the file.
                Assert.Equal(goOn ? 1L : 0L, Scalar(storage, "SELECT COUNT(*) FROM Person WHERE FamilyName = 'Smith'"));
                // A continuing save reports 0, 70 and 100; returning false at 0 ends it after that
                // report, and the file has no Smith row.
                Assert.Equal(goOn ? new[] { 0, 70, 100 } : new[] { 0 }, percents);
                storage.Close();
            }
        }

        [Fact]
        public void InMemoryProviderWritesItsCopyBackOnCloseAndTheFastOneDoesNot()
        {
            var file = Path.Combine(_dir, "tree.ftm");
            CreateTree("tree.ftm").Close();

            // The in-memory provider's insert of person 2 reaches the file when it is closed.
            IFtmFileDatabase inMemory = new SQLiteInMemStorageProviderNext(file);
            Assert.True(inMemory.Open());
            Scalar(inMemory, "INSERT INTO Person (ID) VALUES (2)");
            inMemory.Close();

            // The fast provider accepts an insert of person 3 into its own copy.
            var fast = _factory.CreateReadonlyFastStorageProvider(file);
            Assert.True(fast.Open());
            Scalar(fast, "INSERT INTO Person (ID) VALUES (3)");
            // The fast copy is open: asking for the project id or opening it again keeps its work.
            Assert.True(fast.IsOpen);
            Assert.NotEqual(Guid.Empty, fast.GetProjectId());
            Assert.True(fast.Open());
            // The fast copy has let go of the file.
            var storage = _factory.CreateStorageProvider(file);
            // A normal provider can open the file while the fast copy is still open.
            Assert.True(storage.Open());
            Assert.Equal(2L, Scalar(fast, "SELECT COUNT(*) FROM Person WHERE ID > 1"));
            fast.Close();
            // Even after the fast copy closes, the file holds only person 2, so the fast
            // provider's insert never left its copy.
            Assert.Equal("2", Scalar(storage, "SELECT GROUP_CONCAT(ID) FROM Person WHERE ID > 1"));
            storage.Close();
        }

        [Fact]
        public void FullBackupCopiesTheTreeAndStopsWhenProgressSaysSo()
        {
            var storage = CreateTree("tree.ftm");
            Scalar(storage, "INSERT INTO Person (ID) VALUES (2)");
            var percents = new List<int>();
            // FullBackupTo returns the copy already open; its progress reports rise in order and
            // the last one stays below 100.
            var copy = storage.FullBackupTo(Path.Combine(_dir, "copy.ftm"), percent =>
            {
                percents.Add(percent);
                return true;
            });
            Assert.True(copy.IsOpen);
            Assert.Equal(2L, Scalar(copy, "SELECT COUNT(*) FROM Person"));
            Assert.Equal(storage.GetProjectId(), copy.GetProjectId());
            Assert.True(percents.Count > 1 && percents.Last() < 100 && percents.SequenceEqual(percents.OrderBy(p => p)));
            copy.Close();

            // A callback that returns false stops the backup before any schema is copied, leaving
            // an open but empty database.
            var stopped = storage.FullBackupTo(Path.Combine(_dir, "stopped.ftm"), percent => false);
            Assert.Equal(0L, Scalar(stopped, "SELECT COUNT(*) FROM sqlite_master"));
            stopped.Close();
            storage.Close();
        }

        [Fact]
        public void TemporaryCloseLetsOthersInAndTheLogFollowsTheTree()
        {
            var storage = CreateTree("tree.ftm");
            var projectId = storage.GetProjectId();
            var log = new Log();
            storage.StartLogging(log, "start");
            Scalar(storage, "SELECT 41");
            // TemporaryCloseConnection releases the file: ExecuteAction then hands the action a
            // null connection, and another provider can read the project id.
            storage.TemporaryCloseConnection();
            Assert.True(storage.IsConnectionTemporaryClosed);
            SQLiteConnection seen = null;
            storage.ExecuteAction(connection => seen = connection);
            Assert.Null(seen);
            var other = _factory.CreateStorageProvider(storage.FileName);
            Assert.Equal(projectId, other.GetProjectId());

            // Reopening takes the lock back, so the other provider's Open throws afterwards.
            storage.OpenTemporaryClosedConnection();
            Assert.False(storage.IsConnectionTemporaryClosed);
            Scalar(storage, "SELECT 42");
            // The log begins with the start text, keeps the statements run before and after the
            // temporary close, and ends with the stop text; statements after StopLogging are not
            // recorded.
            storage.StopLogging("stop");
            Scalar(storage, "SELECT 43");
            Assert.Equal("start", log.First());
            Assert.Equal("stop", log.Last());
            Assert.Contains("SELECT 41", log);
            Assert.Contains("SELECT 42", log);
            Assert.DoesNotContain("SELECT 43", log);
            Assert.Throws<FtmDbException>(() => other.Open());
            storage.Close();
        }

        [Fact]
        public void WalModeLastsAsLongAsTheReturnedObjectAndCompactKeepsTheData()
        {
            var storage = CreateTree("tree.ftm");
            // Journal mode is WAL only inside the using block; disposing the returned object
            // switches it back to delete.
            using (storage.EnableWalMode())
            {
                Assert.Equal("wal", Scalar(storage, "PRAGMA journal_mode"));
            }
            Assert.Equal("delete", Scalar(storage, "PRAGMA journal_mode"));

            Scalar(storage, "INSERT INTO Person (ID) VALUES (2)");
            // Compact and CompactLite both return true and leave the tree open with its data.
            Assert.True(storage.Compact());
            Assert.True(storage.CompactLite());
            Assert.True(storage.IsOpen);
            Assert.Equal(2L, Scalar(storage, "SELECT COUNT(*) FROM Person"));
            storage.Close();
        }

        [Fact]
        public void CheckedTransactionFailsAtCommitOnADanglingReference()
        {
            var storage = (ISQLiteStorageProviderNext)_factory.CreateStorageProvider(Path.Combine(_dir, "tree.ftm"));
            // Imported trees have foreign keys off, so only the check stops the commit.
            storage.Create(true, true, true, false, false);
            var data = (IFtmDatabaseNext)_factory.CreateDataProvider(storage, false);
            var events = new List<string>();
            // With null as the third argument, the check catches the dangling TagID 99: Commit
            // throws SQLiteException, the insert is undone and OnRollback fires.
            using (var transaction = data.BeginTransaction(false, true, null))
            {
                transaction.OnRollback += () => events.Add("rollback");
                Scalar(storage, "INSERT INTO TagLink (ID, TagID) VALUES (1, 99)");
                Assert.Throws<SQLiteException>(() => transaction.Commit());
            }
            Assert.Equal(0L, Scalar(storage, "SELECT COUNT(*) FROM TagLink"));

            // A check of another table lets it through; SaveAllChanges commits what is pending.
            using (var transaction = data.BeginTransaction(false, true, NextDbPersonMetaData.Table.LinkTableID))
            {
                transaction.OnCommit += () => events.Add("commit");
                Scalar(storage, "INSERT INTO TagLink (ID, TagID) VALUES (1, 99)");
                // SaveAllChanges commits the pending transaction and fires OnCommit, so disposing
                // it afterwards keeps the row.
                storage.SaveAllChanges();
            }
            Assert.Equal(1L, Scalar(storage, "SELECT COUNT(*) FROM TagLink"));
            // One rollback from the first transaction, then one commit from the second, in that
            // order.
            Assert.Equal(new[] { "rollback", "commit" }, events);
            storage.Close();
        }

        [Fact]
        public void ActionsRunOneAtATimeAndFailuresComeWrapped()
        {
            var storage = CreateTree("tree.ftm");
            var order = new List<int>();
            // The nested ExecuteAction on the same tree runs inline, while the outer ExecuteAction
            // for 3 waits for the first action to finish, giving the order 1, 2, 3.
            var first = storage.ExecuteActionAsync(connection =>
            {
                // An action that queues another on the same tree runs it at once.
                storage.ExecuteAction(inner => order.Add(1));
                order.Add(2);
            });
            storage.ExecuteAction(connection => order.Add(3));
            first.Wait();
            Assert.Equal(new[] { 1, 2, 3 }, order);
            var failed = storage.ExecuteActionAsync(connection => SqlFunctionTests.Scalar(connection, "SELECT * FROM Nothing"));
            // Waiting on a failed async action throws DataIsNotAvailableException with the
            // original SQLiteException as its inner exception.
            var error = Assert.Throws<DataIsNotAvailableException>(() => failed.GetAwaiter().GetResult());
            Assert.IsType<SQLiteException>(error.InnerException);
            storage.Close();
        }
    }
}
