/*
 * Forwards the media file table's metadata from NextDbMediaFileMetaData.
 */
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;

namespace FTM.Data
{
    public class DbMediaFile
    {
        public static DbTable Table => NextDbMediaFileMetaData.Table;
    }
}
