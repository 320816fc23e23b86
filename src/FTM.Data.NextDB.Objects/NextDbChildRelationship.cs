/*
 * Gives ChildRelationship its metadata: link table ID 12, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbChildRelationship
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("ChildRelationship", 12));
    }
}
