/*
 * Gives Note its metadata: link table ID 7, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbNote
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Note", 7));
    }
}
