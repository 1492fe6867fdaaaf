/*
 * Serial-device helpers built on WMI and the ISerialPort abstraction. RunIO wraps a caller's work
 * in a process-wide one-at-a-time gate (IOSemaphore), opening the given port before the work and
 * closing it afterwards. The work passed in can call Send or SendReceive, which run blocking
 * writes and reads on the thread pool. GetSerialPorts and PortExists query WMI and match devices
 * by the PID segment of their PnP device ID. RegisterSerialEvent lazily starts a WMI watcher and
 * keeps per-type callback tables keyed by Guid; HandleEventActionsAsync runs the matching table
 * one event at a time, and UnregisterSerialEvent tears the watcher down once both tables are
 * empty.
 */
using ExtensionsLibrary;
using SerialLibrary.Port.Implementations;
using SerialLibrary.Port.Interfaces;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SerialLibrary
{
    public static class SerialOperations 
    {
        /// <summary>
        /// Count of one and shared by every RunIO call in the process, so only one action runs at a
        /// time; it is public, so other code can take the same gate.
        /// </summary>
        public static SemaphoreSlim IOSemaphore { get; private set; } = new(1, 1);

        /// <summary>
        /// Created by the first RegisterSerialEvent, then stopped, disposed and reset to null when
        /// the last callback is unregistered.
        /// </summary>
        private static ManagementEventWatcher? _usbEventWatcher;
        /// <summary>
        /// Arrival callbacks keyed by the Guid handed out at registration; reads and changes during
        /// registration and dispatch lock on the dictionary instance itself.
        /// </summary>
        private static Dictionary<Guid, Func<Task>> _connectedActionsByGuid = [];
        private static Dictionary<Guid, Func<Task>> _disconnectedActionsByGuid = [];
        /// <summary>
        /// Type of the last event whose callbacks ran; it starts at the enum default 0, which is
        /// not a defined member, so the first arrival or removal is always processed.
        /// </summary>
        private static SerialEventType _lastProcessedEvent;

        /// <summary>
        /// Each device-change event is dispatched on its own thread-pool task, and this gate makes
        /// them run one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _eventProcessingSemaphore = new(1, 1);

        //I/O Core
        public static async Task<T> RunIO<T>(Func<Task<T>> action, ISerialPort? port, bool isBlocking = false)
        {
            // Blocking mode waits asynchronously for the gate; otherwise Wait(0) tries once, and a
            // busy gate fails with SemaphoreAcquisitionException before the port is opened or the
            // action runs.
            if (isBlocking)
            {
                await IOSemaphore.WaitAsync();
            }
            else if (!IOSemaphore.Wait(0))
            {
                throw new SemaphoreAcquisitionException("Could not acquire semaphore");
            }

            try
            {
                // A null port is allowed: the action then runs under the gate with no open or
                // close.
                port?.Open();

                return await action();

            }
            catch
            {
                throw;
            }
            finally
            {
                // The nested finally releases the gate even when Close throws; a Close exception
                // then replaces any exception from the action. The port is closed but not disposed
                // here, unlike in the non-generic overload.
                try
                {
                    port?.Close();
                }
                catch
                {
                    throw;
                }
                finally
                {
                     IOSemaphore.Release();
                }

            }
        }

        /// <summary>
        /// Gates the same way as the generic overload, but afterwards it also disposes the port, so
        /// a port passed here has been disposed when the call returns.
        /// </summary>
        public static async Task RunIO(Func<Task> action, ISerialPort? port, bool isBlocking = false)
        {
            if (isBlocking)
            {
                await IOSemaphore.WaitAsync();
            }
            else if (!IOSemaphore.Wait(0))
            {
                throw new SemaphoreAcquisitionException("Could not acquire semaphore");
            }

            try
            {
                port?.Open();
                 
                await action();

                return;

            }
            catch
            {
                throw;
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so that Dispose still runs; a Dispose failure
                    // propagates, but the outer finally still releases the gate.
                    try
                    {
                        port?.Close();
                    }
                    catch
                    {
                    }
                    port?.Dispose();
                }
                finally
                {
                    IOSemaphore.Release();
                }
            }
        }

        //Port Finding/Filtering
        public static List<ISerialPort> GetSerialPorts(string pid, int baudRate)
        {
            List<ISerialPort> ports = [];

            var win32Scope = new ManagementScope(@$"\\{Environment.MachineName}\root\cimv2");
            var wmiQuery = new ObjectQuery("Select * from Win32_SerialPort");
            // The WMI enumeration is limited to a one-second timeout.
            var enumerationOptions = new EnumerationOptions
            {
                Timeout = new TimeSpan(0, 0, 1),
                ReturnImmediately = false
            };

            using var portSearcher = new ManagementObjectSearcher(win32Scope, wmiQuery, enumerationOptions);
            using var matchingPorts = portSearcher.Get();

            foreach (var port in matchingPorts)
            {
                // A failure while reading one WMI entry skips only that entry, and the search goes
                // on with the rest.
                try
                {
                    // Captures the text after PID_ up to the next backslash. For
                    // USB\VID_1234&PID_5678\ABC the group is 5678, but for ...&PID_5678&MI_00\...
                    // it is 5678&MI_00, and the comparison with pid is exact and case-sensitive.
                    var matchingPortPID = Regex.Match(port["PNPDeviceID"]?.ToString() ?? string.Empty, @"PID_([^\\]+)");
                    if (matchingPortPID.Success)
                    {
                        if (matchingPortPID.Groups[1].Value == pid)
                        {
                            var portName = port["DeviceID"].ToString() ?? string.Empty;
                            // One wrapper per matching port, all with the same baud rate; none is
                            // opened here.
                            ports.Add(new SerialPortWrapper(portName, baudRate));
                        }
                    }

                }
                catch { }
            }

            return ports;
        }

        public static bool PortExists(string pid)
        {
            bool found = false;

            var win32Scope = new ManagementScope(@$"\\{Environment.MachineName}\root\cimv2");
            // Unlike GetSerialPorts, this searches every Plug and Play entity, so a matching
            // device counts even if it exposes no serial port.
            var wmiQuery = new ObjectQuery("Select * from Win32_PnPEntity");
            var enumerationOptions = new EnumerationOptions
            {
                Timeout = new TimeSpan(0, 0, 1),
                ReturnImmediately = false
            };

            using var portSearcher = new ManagementObjectSearcher(win32Scope, wmiQuery, enumerationOptions);
            using var searchResults = portSearcher.Get();
            var matchingPorts = searchResults.Cast<ManagementObject>();

            foreach (var port in matchingPorts)
            {
                var matchingPortPID = Regex.Match(port["PNPDeviceID"]?.ToString() ?? string.Empty, @"PID_([^\\]+)");
               if(matchingPortPID.Success)
                {
                   // Uses the same regex and exact comparison as GetSerialPorts, and stops at the
                   // first match.
                   if(matchingPortPID.Groups[1].Value == pid)
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }

        //Port I/O
        public static async Task<byte[]> SendReceive(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0)
        {

            // A fixed 64-byte chunk, which also sets the target: reading goes on until at least 64
            // bytes have arrived in total.
            byte[] readBuffer = new byte[64];
            List<byte> completeBuffer = [];
            int totalBytesRead = 0;

            // The blocking write and reads run on a thread-pool thread; the buffers declared above
            // are filled there and read after the await.
            await Task.Run(() =>
            {
                try
                {
                    if (port is not null)
                    {
                        // The timeout, in milliseconds, applies to the write and to each single
                        // Read, not to the whole exchange.
                        port.WriteTimeout = millisecondsTimeout;
                        port.ReadTimeout = millisecondsTimeout;
                        port.Write(packetData, packetData.Length);

                        do
                        {
                            // Each Read returns up to 64 bytes of whatever is available, and the
                            // check comes only after each read. For example, reads of 40 and then
                            // 30 bytes give a 70-byte result.
                            var readBytes = port.Read(readBuffer, readBuffer.Length);
                            totalBytesRead += readBytes;
                            completeBuffer.AddRange(readBuffer.Take(readBytes));
                        } while (totalBytesRead < readBuffer.Length);

                    }
                    else
                    {
                        throw new Exception("Port is invalid");
                    }
                }
                catch (TimeoutException te)
                {
                    // A timeout is rethrown as a plain Exception that keeps only the message text;
                    // other exceptions pass through unchanged.
                    throw new Exception($"The operation timed out: {te.Message}");
                }
                catch
                {
                    throw;
                }
            });

            return [.. completeBuffer];

        }


        public static async Task<T> SendReceive<T>(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0) where T : struct
        {
            byte[] readBuffer = new byte[64];
            List<byte> completeBuffer = [];
            // Reading stops once at least the marshalled size of T has arrived. For a 6-byte
            // struct, reads of 4 and 4 bytes end with 8 bytes collected.
            int expectedDataSize = Marshal.SizeOf<T>();

            await Task.Run(() =>
            {
                try
                {
                    if (port is not null)
                    {
                        port.WriteTimeout = millisecondsTimeout;
                        port.ReadTimeout = millisecondsTimeout;
                        port.Write(packetData, packetData.Length);

                        do
                        {
                            var readBytes = port.Read(readBuffer, readBuffer.Length);
                            completeBuffer.AddRange(readBuffer.Take(readBytes));
                        } while (completeBuffer.Count < expectedDataSize);

                    }
                    else
                    {
                        throw new Exception("Port is invalid");
                    }
                }
                catch (TimeoutException te)
                {
                    throw new Exception($"The operation timed out: {te.Message}");
                }
                catch
                {
                    throw;
                }
            });

            return completeBuffer.ToStructure<T>();
        }

        public static async Task Send(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0)
        {

            await Task.Run(() =>
            {
                try
                {
                    if (port is not null)
                    {
                        port.WriteTimeout = millisecondsTimeout;
                        // Only the write timeout is set, because nothing is read back.
                        port.Write(packetData, packetData.Length);

                    }
                    else
                    {
                        throw new Exception("Port is invalid");
                    }
                }
                catch 
                {
                    // Every failure, including a null port or a write timeout, surfaces as this
                    // same generic Exception, without the original exception attached.
                    throw new Exception($"An error occurred sending data");
                }
            });

        }

        public static Guid RegisterSerialEvent(SerialEventType eventType, Func<Task> deviceEvent)
        {
            if (_usbEventWatcher is null)
            {
                // The watcher listens to every Win32_DeviceChangeEvent, not only serial devices.
                // Each arriving event is handed to HandleEventActionsAsync on its own thread-pool
                // task, which is not awaited.
                _usbEventWatcher = new ManagementEventWatcher();
                _usbEventWatcher.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
                _disconnectedActionsByGuid = [];
                _connectedActionsByGuid = [];
                _usbEventWatcher.EventArrived += new EventArrivedEventHandler((sender, e) => Task.Run(() => HandleEventActionsAsync(e)));
                _usbEventWatcher.Start();
            }
            // An event type that matches neither branch registers nothing and returns Guid.Empty.
            var guid = Guid.Empty;
            if (eventType == SerialEventType.DeviceDisconnected)
            {
                guid = Guid.NewGuid();
                lock (_disconnectedActionsByGuid)
                    _disconnectedActionsByGuid.Add(guid, deviceEvent);
            }
            else if (eventType == SerialEventType.DeviceConnected)
            {
                guid = Guid.NewGuid();
                lock (_connectedActionsByGuid)
                    _connectedActionsByGuid.Add(guid, deviceEvent);
            }

            return guid;
        }

        public static void UnregisterSerialEvent(Guid guid)
        {
            // A Guid lives in only one table, so one of these removals does nothing; an unknown
            // Guid leaves both tables as they were.
            lock (_connectedActionsByGuid)
                _connectedActionsByGuid.Remove(guid);

            lock (_disconnectedActionsByGuid)
                _disconnectedActionsByGuid.Remove(guid);

            // Once both tables are empty, the watcher is stopped and dropped, and the next
            // RegisterSerialEvent builds a new one.
            if (_connectedActionsByGuid.Count == 0 && _disconnectedActionsByGuid.Count == 0)
            {
                _usbEventWatcher?.Stop();
                _usbEventWatcher?.Dispose();
                _usbEventWatcher = null;
            }
        }

        private static async Task HandleEventActionsAsync(EventArrivedEventArgs e)
        {
            // Events are handled one at a time, so a slow callback delays the processing of later
            // events.
            await _eventProcessingSemaphore.WaitAsync();
            try
            {
                // Win32_DeviceChangeEvent uses EventType 2 for arrival and 3 for removal, matching
                // the enum; other types, such as configuration changes, are ignored.
                int eventTypeValue = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);
                if (Enum.IsDefined(typeof(SerialEventType), eventTypeValue))
                {
                    var enumValue = Enum.Parse<SerialEventType>(eventTypeValue.ToString());

                    // Repeats of the same type are skipped until the opposite type arrives. For
                    // example, arrival, arrival, removal runs the connected callbacks once and
                    // then the disconnected callbacks once.
                    if (enumValue == SerialEventType.DeviceDisconnected && _lastProcessedEvent != SerialEventType.DeviceDisconnected)
                    {
                        _lastProcessedEvent = SerialEventType.DeviceDisconnected;

                        // Callbacks run from a copy taken under the table's lock, so a callback
                        // may register or unregister while they run.
                        List<Func<Task>> disconnectedEvents;
                        lock (_disconnectedActionsByGuid)
                            disconnectedEvents = [.. _disconnectedActionsByGuid.Values];

                        foreach (var disconnectedEvent in disconnectedEvents)
                        {
                            // Callbacks run one after another; an exception from one skips the
                            // rest for this event, and the finally still releases the semaphore.
                            await disconnectedEvent();
                        }
                    }
                    else if (enumValue == SerialEventType.DeviceConnected && _lastProcessedEvent != SerialEventType.DeviceConnected)
                    {
                        _lastProcessedEvent = SerialEventType.DeviceConnected;

                        List<Func<Task>> connectedEvents;
                        lock (_connectedActionsByGuid)
                            connectedEvents = [.. _connectedActionsByGuid.Values];

                        foreach (var connectedEvent in connectedEvents)
                        {
                            await connectedEvent();
                        }
                    }
                }
            }
            finally
            {
                _eventProcessingSemaphore.Release();
            }
        }

        private static bool IsPortValid(ISerialPort? port) => port is not null;

    }
}
