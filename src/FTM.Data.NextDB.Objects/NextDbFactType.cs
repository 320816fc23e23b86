/*
 * Gives FactType its metadata, link table ID 15; it is outside NextDbUtil.DataObjects.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbFactType
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("FactType", 15));
    }
}
