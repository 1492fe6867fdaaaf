/*
 * Checks the process-wide serial lock around port I/O, the connect and disconnect callbacks driven
 * by the WMI_SERIAL_PORTS variable, and the error raised when the binaries manifest file is
 * absent. The lock and the callback registry are static, so these tests depend on the assembly
 * running tests one at a time.
 */
using CalneRen.Definitions.BinariesManifest;
using MIDALORDevice;
using SerialLibrary;

namespace CalneRen.Tests
{
    public class SerialAndManifestTests
    {
        [Fact]
        public async Task Serial_IO_refuses_a_non_blocking_caller_while_held_and_is_released_after_a_failure()
        {
            var held = new TaskCompletionSource();
            // This call holds the lock until held completes; it is deliberately not awaited yet.
            Task holder = SerialOperations.RunIO(() => held.Task, port: null);

            // A second caller is refused at once with an exception rather than made to wait.
            await Assert.ThrowsAsync<SemaphoreAcquisitionException>(() => SerialOperations.RunIO(() => Task.CompletedTask, port: null));
            held.SetResult();
            await holder;
            // The failing operation's exception passes through unchanged and the lock is still
            // released, so the count returns to 1.
            await Assert.ThrowsAsync<TimeoutException>(() => SerialOperations.RunIO<int>(() => throw new TimeoutException(), port: null));

            Assert.Equal(1, SerialOperations.IOSemaphore.CurrentCount);
        }

        [Fact]
        public async Task Plugging_in_and_pulling_out_a_controller_runs_the_connected_then_the_disconnected_callbacks()
        {
            var connected = new TaskCompletionSource();
            var disconnected = new TaskCompletionSource();
            // A callback that registers another while the callbacks run leaves the later ones running.
            Guid registeredGuid = Guid.Empty;
            Guid registeringGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () =>
                Task.FromResult(registeredGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () => Task.CompletedTask)));
            // connected completes only if this later callback still runs after the one above has
            // added to the list mid-run.
            Guid connectedGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () => Task.FromResult(connected.TrySetResult()));
            Guid disconnectedGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceDisconnected, () => Task.FromResult(disconnected.TrySetResult()));
            ControllerBoard? board = new();
            try
            {
                board.Start();
                Environment.SetEnvironmentVariable("WMI_SERIAL_PORTS", board.WmiSerialPortsEntry);
                await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // The disconnect callback must not fire while the board is still present.
                Assert.False(disconnected.Task.IsCompleted);

                // Nulling board after disposing it keeps the finally block from disposing it a
                // second time.
                board.Dispose();
                board = null;
                await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally
            {
                board?.Dispose();
                Environment.SetEnvironmentVariable("WMI_SERIAL_PORTS", null);
                // Unregistered in finally because the registry is static and would otherwise fire
                // in later tests; registeredGuid is read here, so the callback added from inside
                // the first one is removed too.
                SerialOperations.UnregisterSerialEvent(registeringGuid);
                SerialOperations.UnregisterSerialEvent(registeredGuid);
                SerialOperations.UnregisterSerialEvent(connectedGuid);
                SerialOperations.UnregisterSerialEvent(disconnectedGuid);
            }
        }

        [Fact]
        public void A_missing_binaries_manifest_is_reported_by_name()
        {
            // The path names a file that does not exist, so parsing fails on the missing file.
            var exception = Assert.Throws<Exception>(() => BinariesManifestDefinition.Parse(Path.Combine(Path.GetTempPath(), "no-such-manifest.xml")));

            Assert.Equal("Missing BinariesManifest file", exception.Message);
        }
    }
}
