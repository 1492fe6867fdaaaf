// Stand-in for a MIDALOR controller board (a device): it opens a pseudo-terminal of its own, keeps
// its own slave descriptor open so the host can open and close the port again and again, and
// answers the packets that MIDALOROperations sends, with the project's own packet structs and CRC.
using System.Runtime.InteropServices;
using System.Text;
using CRCLibrary;
using ExtensionsLibrary;
using ProtocolsLibrary.MIDALOR;

namespace MIDALORDevice
{
    public sealed class ControllerBoard : IDisposable
    {
        private readonly int _protocolVersion;
        private readonly Dictionary<uint, byte> _flash = [];
        private int _masterDescriptor = -1;
        private int _slaveDescriptor = -1;
        private Thread? _serveThread;
        private volatile bool _stopping;
        private string _imageKind = string.Empty;
        private uint _imageAddress;
        private uint _imageSize;

        public BinaryType RunningBinaryType { get; private set; }

        public string PortName { get; private set; } = string.Empty;

        /// <summary>
        /// The entry for WMI_SERIAL_PORTS that points the host at this board's port.
        /// </summary>
        public string WmiSerialPortsEntry => $@"USB\VID_03EB&PID_B114\MIDALOR0={PortName}";

        public ControllerBoard(int protocolVersion = 2, bool inBootloader = false)
        {
            _protocolVersion = protocolVersion;
            RunningBinaryType = inBootloader ? BinaryType.Bootloader : BinaryType.FirmwareAppCode;
        }

        public void Start()
        {
            if (openpty(out _masterDescriptor, out _slaveDescriptor, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException($"openpty failed: errno {Marshal.GetLastWin32Error()}");
            }
            byte[] termios = new byte[256];
            tcgetattr(_slaveDescriptor, termios);
            cfmakeraw(termios);
            tcsetattr(_slaveDescriptor, 0, termios);
            PortName = Marshal.PtrToStringAnsi(ttyname(_slaveDescriptor)) ?? string.Empty;
            _serveThread = new Thread(Serve) { IsBackground = true };
            _serveThread.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            _serveThread?.Join();
            close(_slaveDescriptor);
            close(_masterDescriptor);
        }

        private void Serve()
        {
            byte[] packet = new byte[64];
            int filled = 0;
            while (!_stopping)
            {
                var pollDescriptor = new PollDescriptor { Descriptor = _masterDescriptor, Events = 1 };
                if (poll(ref pollDescriptor, 1, 100) <= 0)
                {
                    continue;
                }
                byte[] chunk = new byte[64 - filled];
                int read = (int)ReadDescriptor(_masterDescriptor, chunk, chunk.Length);
                if (read <= 0)
                {
                    continue;
                }
                Array.Copy(chunk, 0, packet, filled, read);
                filled += read;
                if (filled == 64)
                {
                    filled = 0;
                    Handle(packet);
                }
            }
        }

        private void Handle(byte[] packet)
        {
            // Packets with a bad CRC get no answer.
            if (BitConverter.ToUInt16(packet, 62) != CRCOperations.ComputeCRC16(packet.Take(62)))
            {
                return;
            }
            // The blind query: 62 zero bytes; the answer carries the protocol version in byte 1.
            if (packet.Take(62).All(value => value == 0))
            {
                byte[] answer = new byte[64];
                answer[1] = (byte)_protocolVersion;
                BitConverter.GetBytes(CRCOperations.ComputeCRC16(answer.Take(62))).CopyTo(answer, 62);
                Send(answer);
                return;
            }
            // Version 3 lays its packets and headers out as version 2 does.
            var received = packet.ToStructure<MIDALORVersion2.Packet>();
            switch (received.PacketType)
            {
                case PacketType.IDRequestPacket:
                    Send(Reply(PacketType.IDRequestPacket, Identify().ToBytes()));
                    break;
                case PacketType.FirmwareReboot:
                    RunningBinaryType = BinaryType.FirmwareAppCode;
                    break;
                case PacketType.BootloaderReboot:
                    RunningBinaryType = BinaryType.Bootloader;
                    break;
                case PacketType.WriteAppDef:
                    var firmwareHeader = received.Data.ToStructure<MIDALORVersion2.FirmwareHeader>();
                    BeginImage("firmware", firmwareHeader.AppFirmwareFlashAddress, firmwareHeader.AppFirmwareSize);
                    Send(packet);
                    break;
                case PacketType.WriteBootloaderDef:
                    var bootloaderHeader = received.Data.ToStructure<MIDALORVersion2.BootloaderHeader>();
                    BeginImage("bootloader", bootloaderHeader.BootloaderFlashAddress, bootloaderHeader.BootloaderSize);
                    Send(packet);
                    break;
                case PacketType.EraseApp:
                case PacketType.BeginBootloaderUpdate:
                    Send(packet);
                    break;
                case PacketType.WriteFlashBuf:
                    uint address = BitConverter.ToUInt32(received.Data, 0);
                    for (int index = 0; index < received.Data[4]; index++)
                    {
                        _flash[address + (uint)index] = received.Data[5 + index];
                    }
                    break;
                case PacketType.VerifyApp:
                case PacketType.EndBootloaderUpdate:
                    var image = Enumerable.Range(0, (int)_imageSize).Select(offset => _flash.GetValueOrDefault(_imageAddress + (uint)offset, (byte)0xFF));
                    var verification = new MIDALORVersion2.VerifyBootloaderResponse { CalcCRC = CRCOperations.ComputeCRC16(image) };
                    Console.WriteLine($"MIDALORDevice: verified {_imageKind} image: {_imageSize} bytes, CRC {verification.CalcCRC}");
                    Send(Reply(received.PacketType, verification.ToBytes()));
                    break;
            }
        }

        private void BeginImage(string kind, uint address, uint size)
        {
            _imageKind = kind;
            _imageAddress = address;
            _imageSize = size;
            _flash.Clear();
        }

        /// <summary>
        /// The identity of a 1M Main board, matching the shipped binaries manifest.
        /// </summary>
        private MIDALORVersion2.IDResponse Identify()
        {
            var identity = new MIDALORVersion2.IDResponse
            {
                ModelIDString = new byte[32],
                AppModelMajorVersion = 1,
                AppModelMinorVersion = 0,
                AppFirmwareHardwareID = HardwareID.Phroster,
                AppModelID = ModelID.Standard,
                BootloaderFirmwareMajorVer = 1,
                BootloaderFirmwareMinorVer = 0,
                BootloaderHardwareID = HardwareID.Phroster,
                BootloaderModelID = BootloaderModelID.Standard,
                RunningBinaryType = RunningBinaryType
            };
            Encoding.ASCII.GetBytes("1M Main Controller").CopyTo(identity.ModelIDString, 0);
            return identity;
        }

        private byte[] Reply(PacketType packetType, byte[] data)
        {
            var reply = new MIDALORVersion2.Packet { PacketType = packetType, ProtocolVersion = (byte)_protocolVersion };
            data.CopyTo(reply.Data, 0);
            reply.CRC = CRCOperations.ComputeCRC16(reply.ToBytes().Take(62));
            return reply.ToBytes();
        }

        private void Send(byte[] bytes)
        {
            WriteDescriptor(_masterDescriptor, bytes, bytes.Length);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollDescriptor
        {
            public int Descriptor;
            public short Events;
            public short ReturnedEvents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr windowSize);

        [DllImport("libc")]
        private static extern IntPtr ttyname(int descriptor);

        [DllImport("libc")]
        private static extern int tcgetattr(int descriptor, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int descriptor, int optionalActions, byte[] termios);

        [DllImport("libc")]
        private static extern int poll(ref PollDescriptor descriptors, nuint count, int timeout);

        [DllImport("libc", EntryPoint = "read")]
        private static extern nint ReadDescriptor(int descriptor, byte[] buffer, nint count);

        [DllImport("libc", EntryPoint = "write")]
        private static extern nint WriteDescriptor(int descriptor, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int descriptor);
    }
}
