/*
 * Gives every test a fresh temporary folder and a SQLiteProviderFactory, and wraps two repeated
 * steps: creating a tree in that folder and running one SQL statement on a tree's own connection.
 * Dispose clears file attributes and deletes the folder after each test.
 */
using System;
using System.IO;
using FTM.Data;

namespace FTM.Data.DB.SQLite.Tests
{
    /// <summary>
    /// A folder of its own for each test, deleted after it, and the factory.
    /// </summary>
    public abstract class TreeTestBase : IDisposable
    {
        protected readonly string _dir = Path.Combine(Path.GetTempPath(), "TreeTests" + Guid.NewGuid().ToString("N"));
        protected readonly SQLiteProviderFactory _factory = new SQLiteProviderFactory();

        protected TreeTestBase()
        {
            Directory.CreateDirectory(_dir);
        }

        public virtual void Dispose()
        {
            foreach (var file in Directory.GetFiles(_dir))
            {
                // Clearing attributes first lets Directory.Delete remove files a test marked
                // read-only.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(_dir, true);
        }

        protected ISQLiteStorageProviderNext CreateTree(string name)
        {
            var storage = (ISQLiteStorageProviderNext)_factory.CreateStorageProvider(Path.Combine(_dir, name));
            storage.Create();
            return storage;
        }

        /// <summary>
        /// Runs the SQL on the tree's own connection.
        /// </summary>
        protected static object Scalar(IFtmFileDatabase storage, string sql)
        {
            // result is set inside the callback and returned once ExecuteAction comes back; SQL
            // errors reach the caller as DataIsNotAvailableException, as the read-only test
            // expects.
            object result = null;
            ((ISQLiteStorageProviderNext)storage).ExecuteAction(connection => result = SqlFunctionTests.Scalar(connection, sql));
            return result;
        }
    }
}
