/*
 * Contract for a serial port as SerialOperations uses it: read and write timeouts, counted reads
 * and writes, and open, close and dispose.
 */
namespace SerialLibrary.Port.Interfaces
{
    public interface ISerialPort
    {
        int WriteTimeout { get; set; }
        int ReadTimeout { get; set; }
        public int Read(byte[] readBuffer, int expectedSize);
        public void Write(byte[] bytes, int expectedSize);

        public void Open();
        public void Close();
        public void Dispose();
    }
}
