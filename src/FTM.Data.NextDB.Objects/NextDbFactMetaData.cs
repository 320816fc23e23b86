/*
 * Holds the Fact table, link table ID 2, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbFactMetaData
    {
        public static DbTable Table { get; } = DbTable.Dated("Fact", 2);
    }
}
