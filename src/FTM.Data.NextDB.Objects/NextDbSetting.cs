/*
 * Wraps one Setting row, table link ID 20 and outside NextDbUtil.DataObjects, reading its
 * StringValue column as text; a value that is not a string, such as DB NULL, gives null.
 */
using FTM.Data.DF.DataObjects;

namespace FTM.Data.NextDB.Objects
{
    /// <summary>
    /// A Setting row; Value is its StringValue.
    /// </summary>
    public class NextDbSetting : IDbSetting
    {
        public static IDbDataObjectMetaData MetaData { get; } = new DbDataObjectMetaData(DbTable.Dated("Setting", 20));

        private readonly IDbDataObject _row;

        public NextDbSetting(IDbDataObject row, object owner)
        {
            _row = row;
        }

        public string Value => _row["StringValue"] as string;
    }
}
