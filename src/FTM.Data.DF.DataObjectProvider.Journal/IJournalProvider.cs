/*
 * A sync journal keyed by sync id and start version, with its initial merged version and row
 * count.
 */
using System;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    public interface IJournalProvider
    {
        void StartJournaling(Guid syncId, string startVersion);
        void FinishJournaling();
        void SetInitialMergedToCloudVersion(string version);
        long GetTotalRecordCount();
    }
}
