/*
 * Gives HistoryList its metadata: link table ID 21, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbHistoryList
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("HistoryList", 21));
    }
}
