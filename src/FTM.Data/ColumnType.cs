namespace FTM.Data
{
    /// <summary>
    /// Storage kinds of table columns.
    /// </summary>
    public enum ColumnType
    {
        Int,
        Text,
        BlobText,
        Bool,
        DateTime,
        Guid,
        Binary,
        Bitmap
    }
}
