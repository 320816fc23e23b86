/*
 * Records the fork id that was first merged to TreeVault.
 */
namespace FTM.Data.DF.DataObjectProvider.Journal
{
    public interface ITreeVaultJournalExtension
    {
        void SetInitialMergedToTreeVaultForkId(string forkId);
    }
}
