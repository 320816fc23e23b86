/*
 * Gives MediaLink its metadata: link table ID 13, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbMediaLink
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("MediaLink", 13));
    }
}
