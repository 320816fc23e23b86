/*
 * One shared TraceSource named "FTM.Data.DB.SQLite", read through Default.
 */
using System.Diagnostics;

namespace TaldaTor.Shared
{
    public static class TraceSources
    {
        public static TraceSource Default { get; } = new TraceSource("FTM.Data.DB.SQLite");
    }
}
