/*
 * Gives WebLink its metadata: link table ID 10, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbWebLink
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("WebLink", 10));
    }
}
