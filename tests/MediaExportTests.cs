/*
 * Tests media consolidation and the export provider against a tree file created fresh in its own
 * temporary directory for each test. The Sql helper opens a new connection for every call, so rows
 * seeded or checked with it are independent of the provider under test. One test copies outside
 * media into the tree's media folder and makes their rows relative. Another covers record counts,
 * deletes, resets, drops, sync table names and filter invalidation. The last checks the map that
 * MakeMediaRelative builds for media, backups and profile pictures, and the paths it rewrites.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class MediaExportTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form keeps each test instance's directory unique.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MediaExportTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _tree;

        public MediaExportTests()
        {
            Directory.CreateDirectory(_dir);
            _tree = Path.Combine(_dir, "Tree.ftm");
            // The cast to IFtmFileDatabase gives access to Create. The storage is then closed so
            // that later connections open the file on their own.
            var storage = (IFtmFileDatabase)new SQLiteStorageProvider(_tree);
            Assert.True(storage.Create());
            storage.Close();
        }

        public void Dispose()
        {
            // The recursive delete removes the tree file, the media folder and every file the test
            // wrote.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates any missing parent folders. Each file holds short distinct text so that tests
        /// can tell copies apart by their content.
        /// </summary>
        private string NewFile(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private object Sql(string sql, params object[] values)
        {
            // Pooling is turned off so that no pooled handle keeps the tree file open after this
            // block, when Dispose deletes the directory.
            using (var connection = new SQLiteConnection("Data Source=" + _tree + ";Pooling=False"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind by position to @p0, @p1 and so on.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                object result = command.ExecuteScalar();
                // DBNull is returned as null so that tests can compare it directly.
                return result is DBNull ? null : result;
            }
        }

        [Fact]
        public void ConsolidateMediaCopiesOutsideFilesIntoTheMediaFolderAndMakesTheirRowsRelative()
        {
            string a = NewFile(Path.Combine("a", "photo.jpg"), "A");
            string b = NewFile(Path.Combine("b", "photo.jpg"), "B");
            // Rows 1 and 2 are existing outside files with the same name. Row 3 is already
            // relative, row 4 names a file that does not exist, and row 5 is empty.
            Sql("INSERT INTO MediaFile (ID, FileName) VALUES (1, @p0), (2, @p1), (3, '~\\old.jpg'), (4, @p2), (5, '')",
                a, b, Path.Combine(_dir, "c", "gone.jpg"));

            var consolidator = new SQLiteProviderFactory().CreateDataProvider(new SQLiteStorageProviderNext(_tree), false).CreateMediaConsolidator();
            consolidator.ConsolidateMedia(_tree);

            // The expected folder sits beside the tree, is named from the tree file name "Tree"
            // plus " Media", and ends in a backslash.
            string media = Path.Combine(_dir, "Tree Media\\");
            Assert.Equal(media, consolidator.MediaDirectory);
            // Only the two existing outside files are copied. The second photo.jpg gets a "1-"
            // prefix to avoid a clash.
            Assert.Equal(new[] { media + "photo.jpg", media + "1-photo.jpg" }, consolidator.MovedFileNames);
            Assert.Equal("A", File.ReadAllText(media + "photo.jpg"));
            Assert.Equal("B", File.ReadAllText(media + "1-photo.jpg"));
            // The originals stay in place, so these are copies, not moves.
            Assert.True(File.Exists(a) && File.Exists(b));
            Assert.Equal("~\\photo.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 1"));
            Assert.Equal("~\\1-photo.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 2"));
            // Already-relative, missing and empty names keep their stored values.
            Assert.Equal("~\\old.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 3"));
            Assert.Equal(Path.Combine(_dir, "c", "gone.jpg"), Sql("SELECT FileName FROM MediaFile WHERE ID = 4"));
            Assert.Equal("", Sql("SELECT FileName FROM MediaFile WHERE ID = 5"));
        }

        [Fact]
        public void ExportProviderCountsDeletesResetsDropsListsAndInvalidates()
        {
            // Seeds media counts, one hidden-looking publication beside a normal one, three ready
            // filters, two sync-like tables, and a table with an index and a trigger to drop.
            Sql("INSERT INTO MediaFile (ID, FileName) VALUES (1, 'a'), (2, 'b'), (3, 'c');" +
                "UPDATE Person SET MediaLinkedCounts = 3;" +
                "INSERT INTO Fact (ID, LinkID, LinkTableID, FactTypeID, Preferred, MediaLinkedCounts) VALUES (1, 1, 5, 1, 1, 2);" +
                "INSERT INTO Source (ID, MediaLinkedCounts) VALUES (1, 4);" +
                "INSERT INTO Publication (Name) VALUES ('_Last_abc_S_Link'), ('Book');" +
                "INSERT INTO DynamicFilter (ID, Name, Items, ResultSetIsReady) VALUES (1, 'a', '[]', 1), (2, 'b', '[]', 1), (3, 'c', '[]', 1);" +
                "CREATE TABLE Sync_Abc (FtmId TEXT); CREATE TABLE SyncXAbc (FtmId TEXT);" +
                "CREATE TABLE Gone (ID INTEGER); CREATE INDEX GoneIndex ON Gone (ID);" +
                "CREATE TRIGGER GoneTrigger AFTER INSERT ON Gone BEGIN SELECT 1; END;");

            IDataExportProvider export = new SQLiteProviderFactory().CreateDataExportProvider(_tree);
            Assert.True(export.Open());
            // A null or empty condition counts every row, and otherwise the text acts as the row
            // filter.
            Assert.Equal(3, export.GetRecordCount("MediaFile", null));
            Assert.Equal(2, export.GetRecordCount("MediaFile", "ID > 1"));
            export.DeleteRecords("MediaFile", "ID = 2");
            Assert.Equal(2, export.GetRecordCount("MediaFile", ""));
            // A null condition deletes every row of the table.
            export.DeleteRecords("MediaFile", null);
            Assert.Equal(0, export.GetRecordCount("MediaFile", null));

            export.ResetMediaCounts();
            foreach (string table in new[] { "Person", "Fact", "Source" })
            {
                Assert.Equal(0, export.GetRecordCount(table, "MediaLinkedCounts <> 0"));
            }
            // The row named '_Last_abc_S_Link' is removed and 'Book' is kept.
            export.DeleteHiddenPublications();
            Assert.Equal(0, export.GetRecordCount("Publication", "Name <> 'Book'"));
            Assert.Equal(1, export.GetRecordCount("Publication", null));

            export.DropTriggerIfExists("GoneTrigger");
            export.DropIndexIfExists("GoneIndex");
            export.DropTableIfExists("Gone");
            // Dropping names that do not exist must not throw.
            export.DropTriggerIfExists("NoTrigger");
            export.DropIndexIfExists("NoIndex");
            export.DropTableIfExists("NoTable");
            Assert.Equal(0, export.GetRecordCount("sqlite_master", "name LIKE 'Gone%'"));

            List<string> syncTables = export.GetSyncTablesNames();
            // "Sync_Abc" comes back as "sync_abc". "SyncXAbc" would fail the StartsWith check, so
            // the prefix match rejects it.
            Assert.Contains("sync_abc", syncTables);
            Assert.All(syncTables, name => Assert.StartsWith("sync_", name));

            // Only filter 2 is marked not ready, and the other two stay ready until
            // InvalidateAllFilters.
            export.InvalidateFilters("ID = 2");
            Assert.Equal(1, export.GetRecordCount("DynamicFilter", "ResultSetIsReady = 0 AND ID = 2"));
            Assert.Equal(2, export.GetRecordCount("DynamicFilter", "ResultSetIsReady = 1"));
            export.InvalidateAllFilters();
            Assert.Equal(3, export.GetRecordCount("DynamicFilter", "ResultSetIsReady = 0"));
            export.Close();
        }

        [Fact]
        public void MakeMediaRelativeMapsMediaBackupsAndProfilePicturesAndRewritesPaths()
        {
            string oldMedia = Path.Combine(_dir, "Old Media");
            NewFile(Path.Combine("Old Media", "rel.jpg"), "R");
            string x = NewFile(Path.Combine("x", "photo.jpg"), "X");
            string y = NewFile(Path.Combine("y", "photo.jpg"), "Y");
            string backup = NewFile(Path.Combine("x", MediaBackuper.BackupDirectoryRelativeToMediaDirectory, "photo_2.jpg"), "XB");
            // Row 2's path is padded with a leading NUL and spaces and a trailing space, and
            // carries WID 77. Row 4 has no name, and row 5 names a missing file. Persons 2 and 3
            // prefer media 2 and 3.
            Sql("INSERT INTO MediaFile (ID, FileName, WID) VALUES (1, '~\\rel.jpg', NULL), (2, @p0, 77), (3, @p1, NULL), (4, NULL, NULL), (5, @p2, NULL);" +
                "INSERT INTO Person (ID, PreferredMediaFileID, PreferredMediaFileCrop) VALUES (2, 2, '0,0,9,9'), (3, 3, '')",
                "\0  " + x + " ", y, Path.Combine(_dir, "gone.jpg"));
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // XDG_DATA_HOME is pointed into the test directory so that profile pictures are
            // created there. The finally block restores the old value.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "local"));
            try
            {
                string profile = NewFile(PersonProfilesUtil.ConstructMediaPath(2), "P");
                NewFile(PersonProfilesUtil.ConstructMediaPath(3), "Q");
                Assert.StartsWith(Path.Combine(_dir, "local"), profile);

                IDataExportProvider export = new SQLiteProviderFactory().CreateDataExportProvider(_tree);
                Assert.True(export.Open());
                Dictionary<string, (string, long?)> mapping = null;
                // The map starts null and the call fills it through ref.
                export.MakeMediaRelative(oldMedia, "Tree Media", new FileDescriptor(20170913, 0), ref mapping, true);
                export.Close();

                // Keys use forward slashes under "Tree Media", and each value pairs the source
                // path with its WID. Row 1 is resolved against the old media folder. Row 2's
                // padded path maps to x with WID 77, and its backup photo_2.jpg maps to
                // Backup/photo.jpg with the same WID. Row 3 gets the "1-" prefix. Only person 2's
                // profile picture appears, and rows 4 and 5 have no entry.
                var expected = new Dictionary<string, (string, long?)>
                {
                    ["Tree Media/rel.jpg"] = (oldMedia + "\\rel.jpg", null),
                    ["Tree Media/photo.jpg"] = (x, 77),
                    ["Tree Media/Backup/photo.jpg"] = (backup, 77),
                    ["Tree Media/1-photo.jpg"] = (y, null),
                    ["Tree Media/PersonProfiles/2.jpg"] = (profile, null),
                };
                Assert.Equal(expected, mapping);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            }
            Assert.Equal("~\\rel.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 1"));
            // Rows 2 and 3 now hold the relative names they were mapped to.
            Assert.Equal("~\\photo.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 2"));
            Assert.Equal("~\\1-photo.jpg", Sql("SELECT FileName FROM MediaFile WHERE ID = 3"));
            // A file that is not on disk keeps its path.
            Assert.Equal(Path.Combine(_dir, "gone.jpg"), Sql("SELECT FileName FROM MediaFile WHERE ID = 5"));
        }
    }
}
