/*
 * Gives Publication its metadata: link table ID 17, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbPublication
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Publication", 17));
    }
}
