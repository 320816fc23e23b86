/*
 * Gives Source objects metadata on the table held by NextDbSourceMetaData.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbSource
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(NextDbSourceMetaData.Table);
    }
}
