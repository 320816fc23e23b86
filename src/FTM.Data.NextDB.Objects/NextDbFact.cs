/*
 * Gives Fact objects metadata on the Fact table shared by NextDbFactMetaData.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbFact
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(NextDbFactMetaData.Table);
    }
}
