using System.Collections.Generic;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// A table of the tree: its name, the id that LinkTableID columns give it, and its columns.
    /// </summary>
    public class DbTable
    {
        private readonly DbColumn[] _columns;

        public DbTable(string tableName, int linkTableID, params DbColumn[] columns)
        {
            TableName = tableName;
            LinkTableID = linkTableID;
            _columns = columns;
        }

        /// <summary>
        /// A data table with an ID and the CreateDate and UpdateDate columns.
        /// </summary>
        public static DbTable Dated(string tableName, int linkTableID)
        {
            return new DbTable(tableName, linkTableID, new DbColumn("ID", ColumnType.Int),
                new DbColumn("CreateDate", ColumnType.DateTime), new DbColumn("UpdateDate", ColumnType.DateTime));
        }

        public string TableName { get; }

        public int LinkTableID { get; }

        public IEnumerable<DbColumn> Columns => _columns;

        public string ColumnName(int columnIndex)
        {
            return _columns[columnIndex].Name;
        }
    }
}
