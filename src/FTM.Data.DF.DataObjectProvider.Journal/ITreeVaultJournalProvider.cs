/*
 * Joins the journal contract and the fork id setter into one interface.
 */
namespace FTM.Data.DF.DataObjectProvider.Journal
{
    public interface ITreeVaultJournalProvider : IJournalProvider, ITreeVaultJournalExtension
    {
    }
}
