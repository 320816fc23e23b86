/*
 * Gives Task its metadata: link table ID 11, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbTask
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Task", 11));
    }
}
