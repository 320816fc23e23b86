/*
 * Gives MediaFile objects metadata on the table held by NextDbMediaFileMetaData.
 */
namespace FTM.Data.NextDB.Objects
{
    public class NextDbMediaFile
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(NextDbMediaFileMetaData.Table);
    }
}
