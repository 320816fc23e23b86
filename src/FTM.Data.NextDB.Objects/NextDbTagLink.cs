/*
 * Gives TagLink its metadata: link table ID 19, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbTagLink
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("TagLink", 19));
    }
}
