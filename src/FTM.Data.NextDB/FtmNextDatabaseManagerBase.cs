/*
 * Base of a data provider over one tree storage: it gives the storage's file name, hands
 * compaction to a subclass hook, and finds the newest change time. GetLatestChange casts the
 * storage to ISQLiteStorageProviderNext, so any other storage makes the cast throw, then runs one
 * reused command per table of NextDbUtil.DataObjects and keeps the largest MAX(UpdateDate).
 */
using System;
using FTM.Data.CommandDescription;
using FTM.Data.DB.SQLite;
using FTM.Data.DF.Utils;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// The data provider over one tree storage.
    /// </summary>
    public abstract class FtmNextDatabaseManagerBase : IFtmDatabaseCore
    {
        private readonly IFtmFileDatabase _storage;

        protected FtmNextDatabaseManagerBase(IFtmFileDatabase storage)
        {
            _storage = storage;
        }

        public string FileName => _storage.FileName;

        public bool CompactAndRepair()
        {
            return CompactAndRepairDatabase();
        }

        protected abstract bool CompactAndRepairDatabase();

        public abstract IFtmHistoryCommandDescBuilder CreateBuilderForManager<T>();

        /// <summary>
        /// The newest UpdateDate of the data tables, in UTC; DateTime.MinValue when there is none.
        /// </summary>
        public DateTime GetLatestChange()
        {
            long? latest = null;
            ((ISQLiteStorageProviderNext)_storage).ExecuteAction(connection =>
            {
                using (var command = connection.CreateCommand())
                {
                    foreach (var metaData in NextDbUtil.DataObjects)
                    {
                        command.CommandText = "SELECT MAX(UpdateDate) FROM " + metaData.Table.TableName;
                        var value = command.ExecuteScalar().FromDbToNInt64();
                        // An empty table gives null, and a lifted comparison with null is false,
                        // so it never replaces the running value; the first non-null value always
                        // beats long.MinValue.
                        if (value > (latest ?? long.MinValue))
                        {
                            latest = value;
                        }
                    }
                }
            });
            // UpdateDate is taken as Unix seconds, so 90 gives one and a half minutes after the
            // Unix epoch, in UTC.
            return latest.HasValue ? DateTimeOffset.FromUnixTimeSeconds(latest.Value).UtcDateTime : DateTime.MinValue;
        }
    }
}
