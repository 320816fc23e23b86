/*
 * Gives Relationship objects metadata on the table held by NextDbRelationshipMetaData.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbRelationship
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(NextDbRelationshipMetaData.Table);
    }
}
