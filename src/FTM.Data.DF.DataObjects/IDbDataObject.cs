namespace FTM.Data.DF.DataObjects
{
    /// <summary>
    /// One row of a table.
    /// </summary>
    public interface IDbDataObject
    {
        object this[string columnName] { get; }
    }
}
