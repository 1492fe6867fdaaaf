using CalneRen.Definitions.BinariesManifest;
using SerialLibrary;

namespace CalneRen.Tests
{
    public class SerialAndManifestTests
    {
        [Fact]
        public async Task Serial_IO_refuses_a_non_blocking_caller_while_held_and_is_released_after_a_failure()
        {
            var held = new TaskCompletionSource();
            Task holder = SerialOperations.RunIO(() => held.Task, port: null);

            await Assert.ThrowsAsync<SemaphoreAcquisitionException>(() => SerialOperations.RunIO(() => Task.CompletedTask, port: null));
            held.SetResult();
            await holder;
            await Assert.ThrowsAsync<TimeoutException>(() => SerialOperations.RunIO<int>(() => throw new TimeoutException(), port: null));

            Assert.Equal(1, SerialOperations.IOSemaphore.CurrentCount);
        }

        [Fact]
        public void A_missing_binaries_manifest_is_reported_by_name()
        {
            var exception = Assert.Throws<Exception>(() => BinariesManifestDefinition.Parse(Path.Combine(Path.GetTempPath(), "no-such-manifest.xml")));

            Assert.Equal("Missing BinariesManifest file", exception.Message);
        }
    }
}
