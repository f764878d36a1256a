using System.Threading;
using Xunit;

namespace RaldeVia.Tests
{
    // Помощник службы. Here (Mono) there is no service manager, so the helper is started in this process.
    public class SecureDesktopTests
    {
        [Fact]
        public void HelperAnswersOverThePipe()
        {
            using (HelperServer.Start())
            {
                Assert.True(SecureDesktop.Ping());

                // The input desktop here is the normal one: nothing to capture for the helper.
                byte[] reply;
                Assert.Equal(HelperProtocol.StatusNotSecure, CaptureStatus(64, 64, out reply));

                Assert.Equal(HelperProtocol.StatusFailed, CaptureStatus(HelperProtocol.MaxSide + 1, 8, out reply));
                Assert.False(SecureDesktop.Input(new Native.INPUT[HelperProtocol.MaxInputs + 1]));

                // Ctrl+Alt+Del reaches the service's event (made here in its place).
                using (var sas = new EventWaitHandle(false, EventResetMode.AutoReset, HelperProtocol.SasEventName))
                {
                    Assert.True(SecureDesktop.Sas());
                    Assert.True(sas.WaitOne(1000));
                }
            }
        }

        private static byte CaptureStatus(int width, int height, out byte[] reply)
        {
            return SecureDesktop.Request(HelperProtocol.OpCapture, w =>
            {
                w.Write(0); w.Write(0); w.Write(width); w.Write(height);
            }, out reply);
        }
    }
}
