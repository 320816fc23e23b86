/*
 * Implements the metadata interface by holding the table description it is given.
 */
namespace FTM.Data.NextDB
{
    public class DbDataObjectMetaData : IDbDataObjectMetaData
    {
        public DbDataObjectMetaData(DbTable table)
        {
            Table = table;
        }

        public DbTable Table { get; }
    }
}
