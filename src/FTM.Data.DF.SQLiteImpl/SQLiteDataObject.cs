/*
 * Copies every column of the reader's current row into a case-insensitive dictionary, so values
 * outlive the reader and "id" finds "ID". Reading a missing column throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// The values of one row, by column name.
    /// </summary>
    internal class SQLiteDataObject : IDbDataObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public SQLiteDataObject(SQLiteDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // When two columns share a name, the later one overwrites the earlier one.
                _values[reader.GetName(i)] = reader.GetValue(i);
            }
        }

        public object this[string columnName] => _values[columnName];
    }
}
