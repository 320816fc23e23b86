/*
 * Copies the sync log into a separate database file.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public interface ISyncDbLogHelper
    {
        void CopySyncDbTo(string filename);
    }
}
