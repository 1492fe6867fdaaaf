/*
 * Device arrival and removal, numbered to match the EventType values of Win32_DeviceChangeEvent.
 */
namespace SerialLibrary
{
    public enum SerialEventType
    {
        DeviceConnected = 2,
        DeviceDisconnected = 3
    }

}
