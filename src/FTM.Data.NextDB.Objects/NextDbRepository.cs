/*
 * Gives Repository its metadata: link table ID 9, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbRepository
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Repository", 9));
    }
}
