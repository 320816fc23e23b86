using System;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    /// <summary>
    /// The sync journal of one open copy of a tree.
    /// </summary>
    public class SQLiteJournalProvider : ITreeVaultJournalProvider, ISyncDbLogHelper
    {
        public SQLiteJournalProvider(IDatabaseQueue databaseQueue)
        {
        }

        public void StartJournaling(Guid syncId, string startVersion)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public void FinishJournaling()
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public void SetInitialMergedToCloudVersion(string version)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public void SetInitialMergedToTreeVaultForkId(string forkId)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public long GetTotalRecordCount()
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }

        public void CopySyncDbTo(string filename)
        {
            throw new NotImplementedException("issue 6: Sync journal");
        }
    }
}
