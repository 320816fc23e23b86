/*
 * Declares the operations an export runs on a tree file: row counts and deletes of a table chosen
 * by a filter expression string, dropping indexes, tables and triggers by name, resetting media
 * counts, invalidating filters, and rewriting media paths against a new folder. MakeMediaRelative
 * takes its path mapping by ref, so the caller's dictionary may be replaced.
 */
using System.Collections.Generic;

namespace FTM.Data.NextDB
{
    public interface IDataExportProvider
    {
        bool Open();
        void Close();
        long GetRecordCount(string tableName, string filterExpression);
        void DeleteRecords(string tableName, string filterExpression);
        void ResetMediaCounts();
        void DeleteHiddenPublications();
        void MakeMediaRelative(string originalMediaFolder, string newMediaFolder, FileDescriptor? targetFileDesc,
                               ref Dictionary<string, (string, long?)>? mapping, bool isExportToFTM2019AndHigher);
        void DropIndexIfExists(string indexName);
        void DropTableIfExists(string tableName);
        void DropTriggerIfExists(string triggerName);
        List<string> GetSyncTablesNames();
        void InvalidateAllFilters();
        void InvalidateFilters(string filterExpression);
    }
}
