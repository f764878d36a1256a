using System.Drawing;
using System.Threading;
using Xunit;

namespace RaldeVia.Tests
{
    // Служба, помощник и автозагрузка. Here (Mono) there is no service manager, so the helper is
    // started in this process; Autostart needs the schtasks.exe stand-in from stubs/bin on PATH.
    public class SecureDesktopTests
    {
        [Fact]
        public void StateOnThisMachine()
        {
            // No service file was ever installed here: the service manager cannot be reached.
            Assert.Equal(ServiceState.NotInstalled, SecureDesktop.State());
            Assert.Equal("Служба не установлена", SecureDesktop.Describe(ServiceState.NotInstalled));
        }

        [Fact]
        public void HelperAnswersOverThePipe()
        {
            using (HelperServer.Start())
            {
                Assert.True(SecureDesktop.Ping());

                // The input desktop here is the normal one: nothing to capture for the helper.
                byte[] reply;
                Assert.Equal(HelperProtocol.StatusNotSecure, CaptureStatus(64, 64, out reply));
                int w, h;
                Assert.Null(SecureDesktop.Capture(new Rectangle(0, 0, 64, 64), out w, out h));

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

        [Fact]
        public void AutostartRegistersAndUnregisters()
        {
            bool was = Autostart.IsRegistered();
            try
            {
                Autostart.Register();
                Assert.True(Autostart.IsRegistered());
                Autostart.Unregister();
                Assert.False(Autostart.IsRegistered());
            }
            finally
            {
                if (was) Autostart.Register();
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
