/*
 * Tests the tree analyzer. Each test makes a fresh tree, writes damage into it with foreign keys
 * off, reopens it for analysis and then checks the rows that remain after Analyze. The Query
 * helpers flatten results into text, with "," between values and ";" between rows, so expected
 * tables can be compared as strings. Dump snapshots every table to prove that a cancelled run
 * changed nothing. The cases cover counted repairs, cancelling from a progress event, the sync
 * passes, a failing script undone on its own, and the rebuild of a corrupt file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class AnalyzerTests : TreeTestBase
    {
        // Link tables: 1 Relationship, 2 Fact, 3 Source, 5 Person. Fact types: 1 Name, 2 Birth,
        // 3 Death, 4 Marriage, 48 Sex.
        private const string Damage = @"
INSERT INTO Place (ID, Name) VALUES (1, 'Paris'), (2, 'Rome');
INSERT INTO Person (ID, GivenName, FamilyName, NameSuffix, BirthFactID, BirthDate, DeathDate) VALUES
  (2, 'Ann', 'Lee', '', NULL, NULL, NULL), (3, NULL, NULL, NULL, 500, 'stale', 'stale'), (4, 'Cy', 'Lee', '', NULL, NULL, NULL), (5, 'Di', 'Lee', '', NULL, NULL, NULL), (-6, 'Ed', 'Lee', '', NULL, NULL, NULL);
INSERT INTO Fact (ID, LinkID, LinkTableID, FactTypeID, PlaceID, Preferred, Date, Text) VALUES
  (1, 99, 5, 2, NULL, 1, NULL, NULL), (2, 98, 1, 4, NULL, 1, NULL, NULL), (3, 1, 3, 2, NULL, 1, NULL, NULL),
  (4, 3, 5, 1, NULL, 1, NULL, 'Bob /Ray/ Jr'), (5, 3, 5, 2, 1, 1, '1900', NULL), (6, 3, 5, 3, 2, 1, '1950', NULL), (7, 3, 5, 4, 1, 1, '1925', NULL),
  (8, 10, 1, 4, NULL, 1, NULL, NULL), (9, 11, 1, 4, NULL, 1, NULL, NULL), (0, 2, 5, 48, NULL, 1, NULL, 'F'),
  (10, 2, 5, 77, NULL, 1, NULL, NULL), (11, 2, 5, 2, 55, 1, NULL, NULL),
  (12, 4, 5, 1, NULL, 1, NULL, 'Cy /Lee/'), (13, 5, 5, 1, NULL, 1, NULL, 'Di /Lee/');
UPDATE Person SET NameFactID = 3 WHERE ID = 4;
UPDATE Person SET PreferredMediaFileID = ID - 1 WHERE ID IN (2, 3);
UPDATE Person SET NameFactID = 79, SexFactID = 86, BirthPlaceID = 85, DeathPlaceID = 84, MarriagePlaceID = 83, DeathFactID = 87,
  MarriageFactID = 82, PreferredRelID = 81, PreferredMediaFileID = 80 WHERE ID = 5;
INSERT INTO Relationship (ID, Person1ID, Person2ID) VALUES (10, 2, 3), (11, 3, 2), (12, 97, 96);
INSERT INTO ChildRelationship (ID, PersonID, RelationshipID, Preferred) VALUES (1, 4, 10, 1), (2, 5, 11, 1), (3, 95, 10, 1), (4, 4, 94, 0), (5, -6, 12, 0);
INSERT INTO MediaFile (ID, FileName) VALUES (1, 'a.jpg'), (2, 'b.jpg');
INSERT INTO MediaLink (ID, LinkTableID, LinkID, MediaFileID) VALUES (1, 1, 10, 1), (2, 1, 11, 2), (3, 5, 99, 1), (4, 2, 999, 1), (5, 5, 2, 93), (6, 5, 2, 1);
INSERT INTO Note (ID, LinkTableID, LinkID, Category, NoteText) VALUES (1, 1, 10, 1, 'a'), (2, 1, 11, 2, 'b'), (-3, 5, 2, 1, 'c');
INSERT INTO Repository (ID) VALUES (1);
INSERT INTO MasterSource (ID, RepositoryID) VALUES (1, 91);
INSERT INTO Source (ID, MasterSourceID) VALUES (1, 92);
INSERT INTO SourceLink (ID, LinkTableID, LinkID, SourceID) VALUES (1, 2, 999, 1), (2, 2, 5, 90), (3, 2, 5, 1);
INSERT INTO TagLink (ID, TagID) VALUES (1, 89), (2, 1);
INSERT INTO PersonExternal (ID, PersonID) VALUES (1, 88), (2, 2);
INSERT INTO Setting (Name, StringValue) VALUES ('SortOptions', 'FamilyName');
INSERT INTO Publication (ID, Name, Xml) VALUES (1, 'bad', CAST(X'3CC3283E' AS TEXT)), (2, 'good', '<é/>');
INSERT INTO DynamicFilter (ID, Name, Items, ResultSetIsReady) VALUES
  (1, 'f', '[{""Field"":""givenname"",""Value"":""x""}]', 1), (2, 'g', '[{""Field"":""GivenName"",""Value"":""y""}]', 1);";

        /// <summary>
        /// A tree made by the factory, damaged with foreign keys off and opened for analysis.
        /// </summary>
        private ISQLiteStorageProviderNext DamagedTree(string damage)
        {
            var storage = CreateTree("tree.ftm");
            // Foreign keys are off only while the damage runs, so rows can point at missing
            // owners; turning them back on does not check the rows already written.
            storage.ExecuteAction(c => Query(c, "PRAGMA foreign_keys = OFF;" + damage + "PRAGMA foreign_keys = ON;"));
            storage.Close();
            // Closing and reopening puts the tree in analysis mode, the state that every test
            // calls CreateAnalyzer in.
            storage.OpenForAnalyze();
            return storage;
        }

        private static string Query(ISQLiteStorageProviderNext storage, string sql)
        {
            string result = null;
            // The text leaves the action through the captured local result.
            storage.ExecuteAction(c => result = Query(c, sql));
            return result;
        }

        /// <summary>
        /// The rows, ";" between rows and "," between values.
        /// </summary>
        private static string Query(SQLiteConnection connection, string sql)
        {
            var rows = new List<string>();
            using (var cmd = new SQLiteCommand(sql, connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // NULL comes back as DBNull, which joins as an empty string, so the row (5,
                    // NULL, 'x') prints as "5,,x" and NULL looks the same as ''.
                    rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
                }
            }
            // No rows give "", which is what the empty-result asserts compare against.
            return string.Join(";", rows);
        }

        private static string Dump(ISQLiteStorageProviderNext storage)
        {
            // Lists every table in name order, sqlite_sequence included, so two dumps line up
            // table by table.
            var tables = Query(storage, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Split(';');
            // Each table name is followed by all of its rows, and "|" goes between tables.
            return string.Join("|", tables.Select(t => t + ":" + Query(storage, "SELECT * FROM \"" + t + "\"")));
        }

        [Fact]
        public void AnalyzeRepairsADamagedTreeAndCountsTheFixes()
        {
            var tree = DamagedTree(Damage);
            // false asks for the basic analysis; the extended one runs at the end of the test.
            var analyzer = tree.CreateAnalyzer(false);
            var percents = new List<int>();
            // Every percentage is recorded so the test can check that the run reaches 100.
            analyzer.ProgressChanged += (sender, e) => percents.Add(e.ProgressPercentage);

            // Each repaired row counts once, and rows that were already right do not count.
            Assert.Equal(4, analyzer.Analyze());
            Assert.Contains(100, percents);
            // quick_check returns the single row "ok" when the file's structure is sound.
            Assert.Equal("ok", Query(tree, "PRAGMA quick_check"));
            // foreign_key_check returns no rows only once every reference inserted with keys off
            // has been resolved or removed.
            Assert.Equal("", Query(tree, "PRAGMA foreign_key_check"));
            // Facts of a missing person, of a missing relationship, of another owner table and
            // of a missing type are gone; the fact with ID 0 moved to the end.
            Assert.Equal("4,5,6,7,8,9,11,12,13,14", Query(tree, "SELECT group_concat(ID) FROM (SELECT ID FROM Fact WHERE ID < 15 ORDER BY ID)"));
            // Person 2's SexFactID follows fact 0 to 14 and Sex takes its "F";
            // PreferredMediaFileID stays 1 because MediaLink 6 joins person 2 to file 1.
            Assert.Equal("14,F,1", Query(tree, "SELECT SexFactID, Sex, PreferredMediaFileID FROM Person WHERE ID = 2"));
            // "Bob /Ray/ Jr" splits into Bob and Ray, giving "Bob Ray Jr" and "Ray, Bob Jr".
            // Person 2 gets a name fact built from its columns, and person 4, whose fact 3 is
            // deleted, now points to fact 12.
            Assert.Equal("Ann /Lee/,Ann,Lee,Ann Lee,Lee, Ann;Bob /Ray/ Jr,Bob,Ray,Bob Ray Jr,Ray, Bob Jr;Cy /Lee/,Cy,Lee,Cy Lee,Lee, Cy",
                Query(tree, "SELECT f.Text, GivenName, FamilyName, FullName, FullNameReversed FROM Person p JOIN Fact f ON f.ID = p.NameFactID WHERE p.ID IN (2, 3, 4) ORDER BY p.ID"));
            // Person 3 has no media link to its preferred media file.
            Assert.Equal("5,1900,Paris,6,1950,Rome,7,1925,", Query(tree, "SELECT BirthFactID, BirthDate, BirthPlace, DeathFactID, DeathDate, DeathPlace, MarriageFactID, MarriageDate, PreferredMediaFileID FROM Person WHERE ID = 3"));
            Assert.Equal("", Query(tree, "SELECT ID FROM Person WHERE NameFactID IS NULL"));
            // The duplicate relationship is merged into the first, with its child, fact, media
            // link and note.
            Assert.Equal("10,12", Query(tree, "SELECT group_concat(ID) FROM Relationship"));
            // Child 5, fact 9, media file 2 and note "b" come from 11; child 95 and the child link
            // to the missing relationship 94 are gone.
            Assert.Equal("4,5|8,9|1,2|a,b", Query(tree, "SELECT (SELECT group_concat(PersonID) FROM ChildRelationship WHERE RelationshipID = 10) || '|' || " +
                "(SELECT group_concat(ID) FROM Fact WHERE LinkTableID = 1) || '|' || (SELECT group_concat(MediaFileID) FROM MediaLink WHERE LinkTableID = 1 AND LinkID = 10) || '|' || " +
                "(SELECT group_concat(NoteText) FROM Note WHERE LinkTableID = 1 AND LinkID = 10)"));
            // Links to missing owners and dangling references.
            Assert.Equal("1,2,6|3|2|2|,|,|NULL", Query(tree, "SELECT (SELECT group_concat(ID) FROM MediaLink) || '|' || (SELECT group_concat(ID) FROM SourceLink) || '|' || " +
                "(SELECT group_concat(ID) FROM TagLink) || '|' || (SELECT group_concat(ID) FROM PersonExternal) || '|' || " +
                "(SELECT ifnull(Person1ID, '') || ',' || ifnull(Person2ID, '') FROM Relationship WHERE ID = 12) || '|' || " +
                "(SELECT ifnull(MasterSourceID, '') || ',' || ifnull((SELECT RepositoryID FROM MasterSource), '') FROM Source) || '|' || " +
                "ifnull((SELECT PlaceID FROM Fact WHERE ID = 11), 'NULL')"));
            // Person 5's dangling IDs 80 to 87 are all cleared; BirthFactID was NULL from the
            // start.
            Assert.Equal(",,,,,,,,", Query(tree, "SELECT SexFactID, BirthPlaceID, DeathPlaceID, MarriagePlaceID, DeathFactID, MarriageFactID, PreferredRelID, PreferredMediaFileID, BirthFactID FROM Person WHERE ID = 5"));
            // Negative IDs are flipped, and the references to them with them.
            Assert.Equal("3", Query(tree, "SELECT ID FROM Note WHERE NoteText = 'c'"));
            // Child link 5 follows person -6 to 6.
            Assert.Equal("6", Query(tree, "SELECT PersonID FROM ChildRelationship WHERE ID = 5"));
            // Filter 1's "givenname" becomes "GivenName" and its ResultSetIsReady drops to 0,
            // while the untouched filter 2 keeps 1; "+ 0" makes the flag print as a number.
            Assert.Equal("[{\"Field\":\"GivenName\",\"Value\":\"x\"}],0;[{\"Field\":\"GivenName\",\"Value\":\"y\"}],1", Query(tree, "SELECT Items, ResultSetIsReady + 0 FROM DynamicFilter ORDER BY ID"));
            // Only the extended analysis resets the sort order and deletes the publication.
            Assert.Equal("FamilyName|2", Query(tree, "SELECT (SELECT StringValue FROM Setting WHERE Name = 'SortOptions') || '|' || (SELECT count(*) FROM Publication)"));

            // The extended pass runs on the tree that is already repaired.
            tree.CreateAnalyzer(true).Analyze();
            // "|good" means the SortOptions row still holds an empty string: a NULL or a missing
            // row would make the whole || expression NULL and print "".
            Assert.Equal("|good", Query(tree, "SELECT (SELECT StringValue FROM Setting WHERE Name = 'SortOptions') || '|' || (SELECT group_concat(Name) FROM Publication)"));
        }

        [Fact]
        public void CancelFromProgressChangedLeavesTheTreeAsItWas()
        {
            var tree = DamagedTree(Damage);
            // The dump is taken after reopening, so it captures the damaged state that the
            // analyzer starts from.
            var before = Dump(tree);
            var analyzer = tree.CreateAnalyzer(false);
            // Cancelling at the first progress report stops the run partway through.
            analyzer.ProgressChanged += (sender, e) => analyzer.Cancel();

            // ThrowsAny also accepts subclasses of OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => analyzer.Analyze());
            // Equal dumps mean that every table, including sqlite_sequence, is back to its earlier
            // state.
            Assert.Equal(before, Dump(tree));
        }

        [Fact]
        public void ATreeWithTheSixteenSyncTablesRunsTheSyncPasses()
        {
            // Sixteen names, each of which becomes a Sync_ table.
            var names = "State Person Relationship Fact WebLink Note Repository Source Citation Artifact Place MediaLink ChildRelationship Tag TagLink PersonExternal";
            // Sync_State's FtmId is declared GUID and the others TEXT; only four of the tables get
            // a row.
            var tree = DamagedTree(string.Concat(names.Split(' ').Select(n => "CREATE TABLE Sync_" + n + " (ID INTEGER PRIMARY KEY, FtmId " + (n == "State" ? "GUID);" : "TEXT);"))) +
                "INSERT INTO Sync_State (FtmId) VALUES ('0f8fad5b-d9cb-469f-a165-70867728950e'); INSERT INTO Sync_Person (FtmId) VALUES ('40'); " +
                "INSERT INTO Sync_Relationship (FtmId) VALUES ('2_3_50'); INSERT INTO Sync_Fact (FtmId) VALUES ('60_1');");

            tree.CreateAnalyzer(false).Analyze();
            // The sequences pass took the sync ids, and the last sync pass stored the GUID as a blob.
            Assert.Equal("Fact,60;Person,40;Relationship,50", Query(tree, "SELECT name, seq FROM sqlite_sequence WHERE name IN ('Person', 'Relationship', 'Fact') ORDER BY name"));
            // The value was inserted as text; typeof reports how it is stored after the pass.
            Assert.Equal("blob", Query(tree, "SELECT typeof(FtmId) FROM Sync_State"));
        }

        [Fact]
        public void AScriptThatFailsIsUndoneAloneAndTheOtherPassesStay()
        {
            // The trigger makes the note script fail; the negative note ID and the stale death date
            // are fixed all the same.
            var tree = DamagedTree("CREATE TRIGGER KeepNotes BEFORE DELETE ON Note BEGIN SELECT RAISE(ABORT, 'kept'); END;" +
                "INSERT INTO Note (ID, LinkTableID, LinkID, Category, NoteText) VALUES (-3, 5, 1, 1, 'c'), (4, 5, 1, 1, NULL); UPDATE Person SET DeathDate = 'x' WHERE ID = 1;");

            // Analyze still returns a count, so the failing note script does not abort the other
            // passes.
            Assert.Equal(1, tree.CreateAnalyzer(false).Analyze());
            // Note 4, with NULL text, survives because the trigger aborts every delete on Note;
            // the empty tail covers a DeathDate that is NULL or "".
            Assert.Equal("3,4|", Query(tree, "SELECT (SELECT group_concat(ID) FROM Note) || '|' || ifnull((SELECT DeathDate FROM Person WHERE ID = 1), '')"));
        }

        [Fact]
        public void AnalyzeRebuildsACorruptFileAndRunsAgain()
        {
            // Fact 1 belongs to person 99, who does not exist; fact 2 is a name fact of person 1.
            var tree = DamagedTree("INSERT INTO Fact (ID, LinkID, LinkTableID, FactTypeID, Preferred, Text) VALUES (1, 99, 5, 2, 1, NULL), (2, 1, 5, 1, 1, 'Al /Bo/');");
            // Overwrites the root page of FactTypeIndex with 0xFF bytes while the tree is closed,
            // then reopens the tree for analysis.
            void Garble()
            {
                var page = long.Parse(Query(tree, "SELECT rootpage FROM sqlite_master WHERE name = 'FactTypeIndex'"));
                var size = int.Parse(Query(tree, "PRAGMA page_size"));
                tree.Close();
                // Garbage over the index's page: reading it gives SQLITE_CORRUPT; the tables are whole.
                using (var file = new FileStream(tree.FileName, FileMode.Open, FileAccess.Write))
                {
                    // Pages are numbered from 1, so page 3 with 4096-byte pages starts at byte
                    // 8192.
                    file.Position = (page - 1) * size;
                    file.Write(Enumerable.Repeat((byte)0xFF, size).ToArray(), 0, size);
                }
                tree.OpenForAnalyze();
            }
            Garble();

            // Analyze reports repairs instead of failing on the corrupt index.
            Assert.True(tree.CreateAnalyzer(false).Analyze() > 0);
            Assert.Equal("ok", Query(tree, "PRAGMA quick_check"));
            // Only fact 2 remains, and its text "Al /Bo/" gives the GivenName "Al".
            Assert.Equal("2,Al /Bo/,Al", Query(tree, "SELECT f.ID, f.Text, p.GivenName FROM Fact f JOIN Person p ON p.NameFactID = f.ID"));
            // The rebuilt file must carry this user_version.
            Assert.Equal("20160317", Query(tree, "PRAGMA user_version"));

            // The rebuild can't make a full-text table's own tables twice: the corruption error stands.
            Query(tree, "CREATE VIRTUAL TABLE Search USING fts4(Text)");
            // A second garbling corrupts the index of the rebuilt file.
            Garble();
            // Assert.Throws requires exactly SQLiteException, so the corruption error reaches the
            // caller without being wrapped.
            Assert.Equal(SQLiteErrorCode.Corrupt, Assert.Throws<SQLiteException>(() => tree.CreateAnalyzer(false).Analyze()).ResultCode);
        }
    }
}
