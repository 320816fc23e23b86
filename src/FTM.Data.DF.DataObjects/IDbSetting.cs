/*
 * A stored setting that exposes only its text value.
 */
namespace FTM.Data.DF.DataObjects
{
    public interface IDbSetting
    {
        string Value { get; }
    }
}
