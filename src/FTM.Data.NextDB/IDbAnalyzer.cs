/*
 * Declares an analyzer: Analyze returns a long, with Cancel and progress events.
 */
using System;
using System.ComponentModel;

namespace FTM.Data.NextDB
{
    public interface IDbAnalyzer
    {
        long Analyze();
        void Cancel();
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;
    }
}
