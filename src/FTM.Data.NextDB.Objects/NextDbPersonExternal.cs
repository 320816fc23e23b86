/*
 * Gives PersonExternal its metadata: link table ID 16, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbPersonExternal
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("PersonExternal", 16));
    }
}
