/*
 * Signals that RunIO found its I/O gate busy in non-blocking mode.
 */
namespace SerialLibrary
{
    public class SemaphoreAcquisitionException : Exception
    {
        public SemaphoreAcquisitionException(string message = "") : base(message)
        {
        }
    }
}
