/*
 * Holds the Relationship table, link table ID 1, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbRelationshipMetaData
    {
        public static DbTable Table { get; } = DbTable.Dated("Relationship", 1);
    }
}
