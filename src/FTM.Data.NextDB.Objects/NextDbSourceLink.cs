/*
 * Gives SourceLink its metadata: link table ID 14, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbSourceLink
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("SourceLink", 14));
    }
}
