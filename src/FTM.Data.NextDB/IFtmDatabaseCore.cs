namespace FTM.Data.NextDB
{
    public interface IFtmDatabaseCore
    {
        /// <summary>
        /// Compacts the tree; true on success.
        /// </summary>
        bool CompactAndRepair();
    }
}
