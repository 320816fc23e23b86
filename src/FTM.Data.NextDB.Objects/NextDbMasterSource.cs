/*
 * Gives MasterSource its metadata: link table ID 4, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbMasterSource
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("MasterSource", 4));
    }
}
