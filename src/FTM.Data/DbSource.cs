/*
 * Source table metadata from NextDbSourceMetaData, plus an optional count of linked media.
 */
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;

namespace FTM.Data
{
    public class DbSource
    {
        public static DbTable Table => NextDbSourceMetaData.Table;

        public int? MediaLinkedCounts { get; set; }
    }
}
