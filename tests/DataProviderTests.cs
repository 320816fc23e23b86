/*
 * Tests the data provider that a factory builds over a SQLite storage provider, with a fresh tree
 * file in the test directory for each test. Each test writes raw SQL through the storage's
 * ExecuteAction and reads results back through the base class Scalar helper. The tests cover how
 * the command boundary from TransactionCommandCreator ends on commit and on rollback, a checked
 * commit that breaks on a foreign key, change detection against the newest update date,
 * compaction, and WAL mode that lasts only while a disposable is alive. Dispose closes the storage
 * before the base class disposes.
 */
using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data.NextDB;
using FTM.Shared.Commands;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class DataProviderTests : TreeTestBase
    {
        private readonly ISQLiteStorageProviderNext _storage;
        private readonly IFtmDatabaseNext _tree;

        /// <summary>
        /// The storage is created first because the data provider is built on top of it, and both
        /// fields share the same tree file for the whole test.
        /// </summary>
        public DataProviderTests()
        {
            _storage = (ISQLiteStorageProviderNext)_factory.CreateStorageProvider(Path.Combine(_dir, "tree.ftm"));
            _tree = _factory.CreateDataProvider(_storage, true);
        }

        public override void Dispose()
        {
            // The storage is closed before base.Dispose runs, so the connection is released before
            // the base class does its own cleanup.
            _storage.Close();
            base.Dispose();
        }

        /// <summary>
        /// Records only the last call made on it, so a test can tell whether the provider disposed
        /// the boundary (commit) or cancelled it (rollback).
        /// </summary>
        private class Boundary : ICommandBoundary
        {
            public string Outcome;
            public void Dispose() => Outcome = "disposed";
            public void Cancel() => Outcome = "cancelled";
        }

        private object Query(string sql) => Scalar(_storage, sql);

        /// <summary>
        /// The statement runs on the connection that the storage hands out. The rollback case below
        /// depends on these inserts joining the provider's open transaction.
        /// </summary>
        private void Execute(string sql)
        {
            _storage.ExecuteAction(connection =>
            {
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            });
        }

        [Fact]
        public void CommandBoundaryFollowsTheTransaction()
        {
            var boundary = new Boundary();
            // The lambda captures the local variable, not its value, so after boundary is
            // reassigned further down, the creator returns the new instance.
            _tree.TransactionCommandCreator = () => boundary;
            var transaction = _tree.BeginTransaction();
            Execute("INSERT INTO Place (ID, Name) VALUES (101, 'Kept')");
            transaction.Commit();
            Assert.Equal("disposed", boundary.Outcome);

            boundary = new Boundary();
            transaction = _tree.BeginTransaction(true);
            Execute("INSERT INTO Place (ID, Name) VALUES (102, 'Dropped')");
            // Rollback must both cancel the boundary and discard row 102.
            transaction.Rollback();
            Assert.Equal("cancelled", boundary.Outcome);

            // With no creator the transaction still works, and its commit still keeps row 103.
            _tree.TransactionCommandCreator = null;
            transaction = _tree.BeginTransaction(true);
            Execute("INSERT INTO Place (ID, Name) VALUES (103, 'Kept too')");
            transaction.Commit();

            // Rows 101 and 103 survive and row 102 was rolled back, which gives a count of 2.
            Assert.Equal(2L, Query("SELECT count(*) FROM Place WHERE ID > 100"));
        }

        [Fact]
        public void CheckedTransactionFailsOnABrokenForeignKey()
        {
            // The insert points at PersonID 999, which the fresh tree is expected not to hold.
            // Commit must throw, and the count of 0 afterwards shows that no row of the failed
            // transaction stayed.
            var transaction = _tree.BeginTransaction(false, true, null);
            Execute("INSERT INTO ChildRelationship (ID, PersonID, Preferred) VALUES (7, 999, 1)");
            Assert.ThrowsAny<Exception>(() => transaction.Commit());
            Assert.Equal(0L, Query("SELECT count(*) FROM ChildRelationship"));
        }

        [Fact]
        public void HasChangedComparesWithTheNewestUpdateDate()
        {
            var newest = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            // Every Person row gets the same Unix-seconds stamp, so GetLatestChange has to turn
            // the stored seconds back into the same UTC DateTime.
            Execute("UPDATE Person SET UpdateDate = " + new DateTimeOffset(newest).ToUnixTimeSeconds());
            Assert.Equal(newest, _tree.GetLatestChange());

            // HasChanged is true only for a moment strictly before the newest change: one minute
            // earlier gives true, and the exact instant gives false.
            Assert.True(_tree.HasChanged(newest.AddMinutes(-1)));
            Assert.False(_tree.HasChanged(newest));
            // The local-time forms give the same answers, so the comparison is made on the instant
            // and not on the DateTimeKind or the clock digits.
            Assert.True(_tree.HasChanged(newest.AddMinutes(-1).ToLocalTime()));
            Assert.False(_tree.HasChanged(newest.AddMinutes(1).ToLocalTime()));
        }

        [Fact]
        public void CompactionKeepsTheData()
        {
            Execute("INSERT INTO Place (ID, Name) VALUES (5, 'Boston')");
            // CompactAndRepair is reached through the IFtmDatabaseCore cast. It must report
            // success and leave the row it just compacted readable.
            Assert.True(((IFtmDatabaseCore)_tree).CompactAndRepair());
            Assert.Equal("Boston", Query("SELECT Name FROM Place WHERE ID = 5"));
        }

        [Fact]
        public void WalModeLastsWhileTheResultLives()
        {
            // The mode is read first so that the final assert checks it is restored to whatever it
            // was, not to a fixed value.
            var before = Query("PRAGMA journal_mode");
            using (_tree.EnableWalMode())
            {
                Assert.Equal("wal", Query("PRAGMA journal_mode"));
            }
            Assert.Equal(before, Query("PRAGMA journal_mode"));
        }
    }
}
