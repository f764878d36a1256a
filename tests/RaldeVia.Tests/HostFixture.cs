using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RaldeVia.Tests
{
    /// <summary>
    /// The relay stand-in on loopback, the settings pointing at it, and the program started as Main
    /// starts it (Program.Create) on its own UI thread.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        private readonly Process _relay;
        internal readonly Config Cfg;
        internal MainForm Form;
        internal HostAgent Agent { get { return Form.Agent; } }

        public HostFixture()
        {
            // The project folder is found by walking up from the test output folder until a
            // directory holds RaldeVia.csproj. The relay's Release build is loaded from under it.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RaldeVia.csproj"))) root = Path.GetDirectoryName(root);
            // Binding port 0 lets the OS choose a free port. The listener is then released so the
            // relay can take that number; nothing holds the port in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The temp file is deleted right after it is named, so its later existence can only
            // mean the relay has written it. The relay writes it through a .tmp file and a rename,
            // so the file appears whole.
            var pinFile = Path.GetTempFileName();
            File.Delete(pinFile);
            // --join-timeout 5 makes an unanswered connect fail after 5 s rather than 15.
            _relay = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{root}/stubs/relay/bin/Release/net10.0/Relay.dll\" --port {port} --pin-file \"{pinFile}\" --join-timeout 5")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is redirected and read into an empty handler. This keeps draining
            // it, so the relay never stalls on a full pipe while it logs.
            _relay.OutputDataReceived += (s, e) => { };
            _relay.BeginOutputReadLine();
            Until(() => File.Exists(pinFile), 30);

            // The setting that points the program at this machine's relay.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia");
            Directory.CreateDirectory(dir);
            // The settings file gets the relay's loopback address and the certificate pin read
            // back from the pin file.
            File.WriteAllText(Path.Combine(dir, "config.txt"), $"server=127.0.0.1:{port}\npin={File.ReadAllText(pinFile)}\n");
            Cfg = Config.Load();

            var ready = new ManualResetEventSlim();
            // WinForms needs an STA thread running its own message loop. IsBackground keeps this
            // thread from holding the test process open once tests end.
            var ui = new Thread(() =>
            {
                Form = Program.Create(Cfg);
                Form.Load += (s, e) => ready.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The result of Wait is ignored, so the 30-second limit here only bounds the wait. The
            // Until that follows is what throws on a timeout.
            ready.Wait(30000);
            Until(() => Agent.Online, 30);
        }

        /// <summary>
        /// Control.Invoke runs the delegate on the form's UI thread and blocks until it finishes.
        /// It returns object, hence the cast.
        /// </summary>
        internal T OnUi<T>(Func<T> f) { return (T)Form.Invoke(f); }
        internal void OnUi(Action a) { Form.Invoke(a); }

        /// <summary>
        /// The condition is polled every 50 ms on the caller's thread. A TimeoutException is thrown
        /// on the first check after more than the given number of seconds has passed.
        /// </summary>
        internal static void Until(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Условие не выполнилось за " + seconds + " с");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Each teardown step swallows its own failure, so a form that cannot close still lets
            // the relay process be killed.
            try { OnUi(() => Form.Close()); } catch { }
            try { _relay.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("host")] receive this single HostFixture. xunit creates it
    /// before their first test and disposes it after their last one.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
