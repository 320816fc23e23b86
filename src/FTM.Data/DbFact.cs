/*
 * Fact table metadata, taken from NextDbFactMetaData, plus an optional media count.
 */
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;

namespace FTM.Data
{
    public class DbFact
    {
        public static DbTable Table => NextDbFactMetaData.Table;

        public int? MediaLinkedCounts { get; set; }
    }
}
