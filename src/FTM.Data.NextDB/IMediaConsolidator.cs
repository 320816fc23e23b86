/*
 * Declares media consolidation: a media directory, moved file names, consolidating one file.
 */
using System.Collections.Generic;

namespace FTM.Data.NextDB
{
    public interface IMediaConsolidator
    {
        string MediaDirectory { get; }
        List<string> MovedFileNames { get; }
        void ConsolidateMedia(string fileName);
    }
}
