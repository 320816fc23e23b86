/*
 * Gives Tag its metadata: link table ID 18, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbTag
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Tag", 18));
    }
}
