/*
 * A console walk through the back end for one tree file. It opens the file through
 * SQLiteProviderFactory and writes a person with a linked name fact using raw SQL inside a
 * transaction. It prints the project id, the person count and the analyzer's result, then closes
 * the storage and consolidates the tree's media. It returns 0 on success, 2 on wrong usage and 1
 * on the three caught error types.
 */
using System;
using System.Data.SQLite;
using System.IO;
using FTM.Data;
using FTM.Data.DB.SQLite;
using FTM.Data.NextDB;

namespace TreeExample
{
    /// <summary>
    /// Does with the back end what the desktop program does: makes a tree, writes a person,
    /// reads the tree's figures, repairs it and consolidates its media.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument, the tree path, is accepted; anything else prints the usage and
            // returns 2 before any file is opened.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TreeExample.exe <tree file>");
                return 2;
            }
            var factory = new SQLiteProviderFactory();
            var storage = (ISQLiteStorageProviderNext)factory.CreateStorageProvider(Path.GetFullPath(args[0]));
            try
            {
                var tree = factory.CreateDataProvider(storage, true);

                var transaction = tree.BeginTransaction(false);
                storage.ExecuteAction(connection =>
                {
                    // last_insert_rowid() changes after each INSERT: the fact's LinkID gets the
                    // new person's ID, then the UPDATE gives that person the new fact's ID as
                    // NameFactID, finding the person through the fact's LinkID.
                    using (var command = new SQLiteCommand("INSERT INTO Person (GivenName, FamilyName) VALUES ('Ada', 'Lovelace');" +
                                      "INSERT INTO Fact (LinkID, LinkTableID, FactTypeID, Preferred, Text) " +
                                      "VALUES (last_insert_rowid(), 5, 1, 1, 'Ada /Lovelace/');" +
                                      "UPDATE Person SET NameFactID = last_insert_rowid() WHERE ID = (SELECT LinkID FROM Fact WHERE ID = last_insert_rowid())",
                                      connection))
                    {
                        command.ExecuteNonQuery();
                    }
                });
                transaction.Commit();

                long people = 0;
                storage.ExecuteAction(connection =>
                {
                    using (var command = new SQLiteCommand("SELECT count(*) FROM Person", connection))
                    {
                        // SQLite's count(*) comes back as a boxed Int64, so the cast must be to
                        // long.
                        people = (long)command.ExecuteScalar();
                    }
                });
                Console.WriteLine("Project id: " + storage.GetProjectId());
                Console.WriteLine("People: " + people);
                Console.WriteLine("Fixes: " + storage.CreateAnalyzer(false).Analyze());
                storage.Close();

                // The file version and the media consolidation run after Close and work from
                // storage.FileName.
                Console.WriteLine("File version: " + factory.GetFileDescriptor(storage.FileName).FileVersion);
                var consolidator = tree.CreateMediaConsolidator();
                consolidator.ConsolidateMedia(storage.FileName);
                Console.WriteLine("Media files moved: " + consolidator.MovedFileNames.Count);
                return 0;
            }
            catch (Exception error) when (error is FileFormatException || error is FtmDbException || error is DirectoryNotFoundException)
            {
                // Only these three exception types become exit code 1; any other propagates once
                // the finally has run.
                Console.Error.WriteLine(error.Message);
                return 1;
            }
            finally
            {
                // Runs on every way out of the try, so errors close the storage too; on success
                // this is a second Close after the earlier one.
                storage.Close();
            }
        }
    }
}
