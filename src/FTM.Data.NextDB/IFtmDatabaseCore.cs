namespace FTM.Data.NextDB
{
    public interface IFtmDatabaseCore
    {
        string FileName { get; }

        /// <summary>
        /// Compacts the tree; true on success.
        /// </summary>
        bool CompactAndRepair();
    }
}
