/*
 * Gives Place its metadata: link table ID 8, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbPlace
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Place", 8));
    }
}
