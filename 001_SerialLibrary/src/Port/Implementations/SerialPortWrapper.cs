/*
 * Adapts System.IO.Ports.SerialPort to ISerialPort so SerialOperations can work through the
 * interface. The inner port is built from a name and baud rate, and every member forwards straight
 * to it. Reads and writes always start at offset 0 of the caller's buffer. The port must be opened
 * before Read or Write, and Dispose releases the inner port.
 */
using System.IO.Ports;
using SerialLibrary.Port.Interfaces;

namespace SerialLibrary.Port.Implementations
{
    public class SerialPortWrapper : ISerialPort
    {
        private readonly SerialPort _serialPort;

        public int WriteTimeout
        {
            get { return _serialPort.WriteTimeout; }
            set { _serialPort.WriteTimeout = value; }
        }

        public int ReadTimeout
        {
            get { return _serialPort.ReadTimeout; }
            set { _serialPort.ReadTimeout = value; }
        }

        public SerialPortWrapper(string portName, int baudRate)
        {
            _serialPort = new SerialPort(portName, baudRate);

        }
        public int Read(byte[] readBuffer, int expectedSize)
        {
            return _serialPort.Read(readBuffer, 0, expectedSize);

        }

        public  void Write(byte[] bytes, int expectedSize)
        {
            _serialPort.Write(bytes, 0, expectedSize);
        }


        public void Open()
        {
            _serialPort.Open();
        }
        public void Close()
        {
            _serialPort.Close();
        }


        public void Dispose()
        {
            _serialPort.Dispose();
        }
    }
}
