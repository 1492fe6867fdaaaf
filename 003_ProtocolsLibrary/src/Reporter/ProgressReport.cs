/*
 * Holds one progress update: a message and a numeric progress value, both settable after
 * construction.
 */
namespace ProtocolsLibrary.Reporter
{
    public class ProgressReport
    {
        public string Message { get; set; }

        public double Progress { get; set; }

        public ProgressReport(string message, double progress)
        {
            Message = message;
            Progress = progress;
        }
    }
}
