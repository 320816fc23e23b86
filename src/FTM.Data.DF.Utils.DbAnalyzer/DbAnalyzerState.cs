/*
 * Holds what one analyzer run reports, the current action label and its record, position and fixed
 * counters, beside a cancellation source. Long work takes CancellationToken, and Cancel flags it
 * so Cancelling turns true.
 */
using System.Threading;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    /// <summary>
    /// Progress and cancel state of one analyzer run.
    /// </summary>
    public class DbAnalyzerState
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public string Action { get; set; }

        public long Records { get; set; }

        public long Pos { get; set; }

        public long Fixed { get; set; }

        public bool Cancelling => _cancellation.IsCancellationRequested;

        public CancellationToken CancellationToken => _cancellation.Token;

        public void Cancel()
        {
            _cancellation.Cancel();
        }
    }
}
