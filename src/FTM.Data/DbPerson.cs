/*
 * Person table metadata from NextDbPersonMetaData, plus an optional count of linked media.
 */
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;

namespace FTM.Data
{
    public class DbPerson
    {
        public static DbTable Table => NextDbPersonMetaData.Table;

        public int? MediaLinkedCounts { get; set; }
    }
}
