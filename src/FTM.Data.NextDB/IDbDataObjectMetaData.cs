/*
 * Declares metadata that gives a data object's table description.
 */
namespace FTM.Data.NextDB
{
    public interface IDbDataObjectMetaData
    {
        DbTable Table { get; }
    }
}
