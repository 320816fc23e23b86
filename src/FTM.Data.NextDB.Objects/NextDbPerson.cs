/*
 * Gives Person objects metadata on the table held by NextDbPersonMetaData.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbPerson
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(NextDbPersonMetaData.Table);
    }
}
