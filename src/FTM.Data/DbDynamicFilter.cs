/*
 * Declares the DynamicFilter table's metadata: the number 23 and the columns ID (int) and
 * ResultSetIsReady (bool).
 */
using FTM.Data.NextDB;

namespace FTM.Data
{
    public class DbDynamicFilter
    {
        public static DbTable Table { get; } = new DbTable("DynamicFilter", 23, new DbColumn("ID", ColumnType.Int), new DbColumn("ResultSetIsReady", ColumnType.Bool));
    }
}
