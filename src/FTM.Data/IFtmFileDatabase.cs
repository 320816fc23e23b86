/*
 * Sets out the life of one tree file: create it (optionally indexed, seeded, importing,
 * single-threaded or started in memory), open it normally, without the exclusive-access check or
 * for analysis, and then close or delete it. Between these steps a connection can be closed for a
 * while and reopened, and an in-memory store can be forced to its file.
 */
using System;
using FTM.Data.NextDB;

namespace FTM.Data
{
    /// <summary>
    /// A tree file store: create, open, close, clean, index, copy and compact one tree file.
    /// </summary>
    public interface IFtmFileDatabase
    {
        bool Create();
        bool Create(bool indexData, bool seedData, bool importing, bool useInSingleThread, bool createInMemoryInTheBegining);
        bool Open();
        bool Open(bool dontCheckExclusiveAccess);
        bool OpenForAnalyze();
        void Close();
        void Delete();
        bool IsFile { get; }
        bool IsOpen { get; }
        bool IsReadOnly { get; }
        string FileName { get; }
        string ConnectionString { get; }
        void CleanDatabase();
        void IndexTables();
        IDbAnalyzer CreateAnalyzer(bool extended);
        Guid GetProjectId();
        FTM.Data.DF.IDatabaseManager IDatabaseManager();
        void TemporaryCloseConnection();
        void OpenTemporaryClosedConnection();
        bool IsConnectionTemporaryClosed { get; }
        void ForceSaveFromMemory2File(Func<int, bool> progreccCallBack);
        void CopySyncDbTo(string filename);
        void SaveAllChanges();
        /// <summary>
        /// Returns the backup as a database of its own; the progress callback may be left null.
        /// </summary>
        IFtmFileDatabase FullBackupTo(string fileName, Func<int, bool> progreccCallBack = null);
        (long FileSize, long TotalSize) GetTreeSizeInfo();
    }
}
