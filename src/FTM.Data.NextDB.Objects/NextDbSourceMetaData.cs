/*
 * Holds the Source table, link table ID 3, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbSourceMetaData
    {
        public static DbTable Table { get; } = DbTable.Dated("Source", 3);
    }
}
