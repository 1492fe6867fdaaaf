/*
 * Turns raw progress values into percentages of Total and hands each resulting report to the
 * callback given at construction. Complete sends an empty report at zero.
 */
using System;

namespace ProtocolsLibrary.Reporter
{
    public class ProgressReporter
    {
        private ProgressReport _currentProgressReport;

        private readonly Action<ProgressReport> _onProgressChanged;

        public double Total { get; set; }

        public ProgressReporter(Action<ProgressReport> onProgressChanged)
        {
            _onProgressChanged = onProgressChanged;
            _currentProgressReport = new ProgressReport(string.Empty, 0);
        }

        public void Report(string message, double progress)
        {
            _currentProgressReport = new ProgressReport(message, progress);
            // Scales to a percentage: progress 25 with Total 200 gives 12.5. With Total left at 0,
            // this double division yields infinity or NaN.
            _currentProgressReport.Progress = 100 * (_currentProgressReport.Progress / Total);
            _onProgressChanged(_currentProgressReport);
        }

        public void Complete()
        {
            _onProgressChanged(new ProgressReport(string.Empty, 0));
        }
    }
}
