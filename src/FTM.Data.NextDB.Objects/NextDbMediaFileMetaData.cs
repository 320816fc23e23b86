/*
 * Holds the MediaFile table, link table ID 6, with ID and date columns.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbMediaFileMetaData
    {
        public static DbTable Table { get; } = DbTable.Dated("MediaFile", 6);
    }
}
