/*
 * Holds the Person table, link table ID 5, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbPersonMetaData
    {
        public static DbTable Table { get; } = DbTable.Dated("Person", 5);
    }
}
