/*
 * Wraps a ProgressReporter whose callback prints each non-empty message that differs from the
 * previous report.
 */
using ExtensionsLibrary;
using ProtocolsLibrary.Reporter;

namespace CalneRenCLI
{
    /// <summary>
    /// Prints progress messages as they arrive, skipping repeats.
    /// </summary>
    internal class ConsoleProgress
    {
        public ProgressReporter Reporter { get; }

        private string _message = string.Empty;

        public ConsoleProgress()
        {
            Reporter = new ProgressReporter(Report);
        }

        private void Report(ProgressReport report)
        {
            if (!string.IsNullOrEmpty(report.Message) && report.Message != _message)
            {
                Console.WriteLine(report.Message);
            }

            // Stored even when empty, so the sequence "A", "", "A" prints A twice.
            _message = report.Message;
        }
    }
}
