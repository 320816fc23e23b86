/*
 * Exercises the SQLite storage provider's file lifecycle through the shared factory: creating a
 * tree, reopening it and reading its project id, refusing a second opener while the first holds
 * the file, and rejecting files that are not trees. Each test works in the per-test folder from
 * TreeTestBase and runs SQL through its Scalar helper on the provider's own connection. Further
 * tests cover several cases. CleanDatabase empties user rows but keeps a fixed set of Tag and
 * FactType rows and the project id. A read-only file opens read-only without locking others out.
 * The older SQLiteStorageProvider can create, compact and reopen the same schema.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Data;
using FTM.Data.NextDB;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class TreeFileTests : TreeTestBase
    {
        [Fact]
        public void TreeIsCreatedReopenedWithItsProjectIdAndLockedWhileOpen()
        {
            var file = Path.Combine(_dir, "tree.ftm");
            var storage = _factory.CreateStorageProvider(file);
            // Create returns true and leaves the tree open, which the locking checks below depend
            // on.
            Assert.True(storage.Create());
            var projectId = storage.GetProjectId();
            Assert.NotEqual(Guid.Empty, projectId);
            // The open connection has YEAR_FROM_DATE available, and it pulls 1901 out of '12 Mar
            // 1901'.
            Assert.Equal(1901L, Scalar(storage, "SELECT YEAR_FROM_DATE('12 Mar 1901')"));
            Assert.False(_factory.CreateStorageProvider(file).Create());

            var second = _factory.CreateStorageProvider(file);
            // While the first provider holds the file, Open on another provider throws
            // FtmDbException rather than returning false, and that provider stays closed.
            Assert.Throws<FtmDbException>(() => second.Open());
            Assert.False(second.IsOpen);

            storage.Close();
            Assert.False(storage.IsOpen);
            // Once the tree is closed, its header is readable through GetFileDescriptor without
            // opening the tree.
            Assert.Equal(20160317, _factory.GetFileDescriptor(file).FileVersion);
            Assert.False(_factory.CanOpen(file));
            // GetProjectId opens and closes a closed tree itself.
            Assert.Equal(projectId, storage.GetProjectId());
            Assert.False(storage.IsOpen);


            // The data provider creates a missing tree and opens an existing one.
            var created = _factory.CreateStorageProvider(Path.Combine(_dir, "new.ftm"));
            // With true as the second argument and an unopened provider for a missing path, the
            // data provider creates the tree and leaves it open.
            _factory.CreateDataProvider(created, true);
            Assert.True(created.IsOpen && created.IsFile);
            // A newly created tree gets its own project id, different from the first tree's.
            Assert.NotEqual(projectId, created.GetProjectId());
            created.Close();
            var opened = _factory.CreateStorageProvider(file);
            _factory.CreateDataProvider(opened, true);
            Assert.True(opened.IsOpen);
            Assert.Equal(projectId, opened.GetProjectId());
            opened.Close();
        }

        [Fact]
        public void BadFilesFailAndTheHeaderDecidesCanOpen()
        {
            var text = Path.Combine(_dir, "text.ftm");
            File.WriteAllText(text, new string('x', 200));
            // Two hundred 'x' characters are not a tree, so both opening and reading the
            // descriptor throw FileFormatException.
            Assert.Throws<System.IO.FileFormatException>(() => _factory.CreateStorageProvider(text).Open());
            Assert.Throws<System.IO.FileFormatException>(() => _factory.GetFileDescriptor(text));
            var missing = Path.Combine(_dir, "missing.ftm");
            // For a missing path Open returns false instead of throwing and does not create the
            // file; GetFileDescriptor still throws.
            Assert.False(_factory.CreateStorageProvider(missing).Open());
            Assert.False(File.Exists(missing));
            Assert.Throws<System.IO.FileFormatException>(() => _factory.GetFileDescriptor(missing));
            Assert.False(_factory.CanOpen(missing));

            // A 21-byte file whose byte at index 20 is 12 passes CanOpen, while the same bytes cut
            // to 20 have no index 20 and are refused.
            var header = new byte[21];
            header[20] = 12;
            File.WriteAllBytes(text, header);
            Assert.True(_factory.CanOpen(text));
            File.WriteAllBytes(text, header.Take(20).ToArray());
            Assert.False(_factory.CanOpen(text));
        }

        [Fact]
        public void CleanDatabaseKeepsFixedTagsFactTypesAndSettings()
        {
            var storage = CreateTree("tree.ftm");
            var projectId = storage.GetProjectId();
            // Adds a person, a FactType with ID 1000 and a Tag with ID 12, and drops PeopleIndex;
            // after cleaning and reindexing, all three rows are gone and the index exists again.
            Scalar(storage, "INSERT INTO Person (ID) VALUES (2); INSERT INTO FactType (ID) VALUES (1000); INSERT INTO Tag (ID) VALUES (12); DROP INDEX PeopleIndex");
            storage.CleanDatabase();
            storage.IndexTables();
            Assert.Equal(0L, Scalar(storage, "SELECT COUNT(*) FROM Person"));
            // Only Tag IDs 1 to 11 and FactType IDs 1 to 4 plus 48 survive; GROUP_CONCAT over an
            // ordered subquery turns each set into one comparable string.
            Assert.Equal("1,2,3,4,5,6,7,8,9,10,11", Scalar(storage, "SELECT GROUP_CONCAT(ID) FROM (SELECT ID FROM Tag ORDER BY ID)"));
            Assert.Equal("1,2,3,4,48", Scalar(storage, "SELECT GROUP_CONCAT(ID) FROM (SELECT ID FROM FactType ORDER BY ID)"));
            Assert.Equal(1L, Scalar(storage, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'PeopleIndex'"));
            Assert.Equal(projectId, storage.GetProjectId());
            storage.Close();
        }

        [Fact]
        public void ReadOnlyFileOpensReadOnlyAndUnlocked()
        {
            var storage = CreateTree("tree.ftm");
            var file = storage.FileName;
            Assert.False(storage.IsReadOnly);
            storage.Close();
            // With the file marked read-only, Open still succeeds, but IsReadOnly is true and
            // inserts fail with DataIsNotAvailableException.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            Assert.True(storage.Open());
            Assert.True(storage.IsReadOnly);
            Assert.Throws<FTM.Data.DF.DataIsNotAvailableException>(() => Scalar(storage, "INSERT INTO Person (ID) VALUES (2)"));
            // A read-only open holds no lock, so a second provider opens the file while the first
            // is still open.
            var second = _factory.CreateStorageProvider(file);
            Assert.True(second.Open());
            Assert.NotEqual(Guid.Empty, second.GetProjectId());
            second.Close();
            storage.Close();
        }

        [Fact]
        public void OlderProviderWorksOnTheSameSchema()
        {
            var file = Path.Combine(_dir, "tree.ftm");
            // The older provider is constructed directly rather than by the factory and used only
            // through IFtmFileDatabase.
            IFtmFileDatabase storage = new SQLiteStorageProvider(file);
            Assert.True(storage.Create());
            // Opening after Create takes over the file from the connection that Create left open.
            Assert.True(storage.Open());
            var projectId = storage.GetProjectId();
            storage.IndexTables();
            // Both compaction methods are reached by casting to ICompactible.
            Assert.True(((ICompactible)storage).CompactLite());
            Assert.True(((ICompactible)storage).Compact());
            storage.Close();
            Assert.True(storage.Open());
            Assert.Equal(projectId, storage.GetProjectId());
            storage.Close();
            // The factory's provider reads the project id the older provider wrote, so both agree
            // on the file's schema.
            Assert.Equal(projectId, _factory.CreateStorageProvider(file).GetProjectId());
        }
    }
}
