// Stand-in for the DeviceId.Windows package (OnWindows, AddWindowsDeviceId), which is not served.
// Off Windows, OnWindows leaves the builder as it is; on Windows the component is the machine GUID
// that Windows keeps in its registry.
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId
{
    public static class WindowsDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (OperatingSystem.IsWindows())
            {
                windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));
            }
            return builder;
        }
    }

    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            _baseBuilder = baseBuilder;
        }

        public WindowsDeviceIdBuilder AddWindowsDeviceId()
        {
            if (OperatingSystem.IsWindows())
            {
                string machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? string.Empty;
                _baseBuilder.AddComponent("WindowsDeviceId", new DeviceIdComponent(machineGuid));
            }
            return this;
        }
    }
}
