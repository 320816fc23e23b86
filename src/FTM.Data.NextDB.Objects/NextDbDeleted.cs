/*
 * Gives Deleted its metadata: link table ID 22, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbDeleted
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Deleted", 22));
    }
}
