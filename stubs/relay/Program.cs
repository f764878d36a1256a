// Stand-in for the relay server that RaldeVia reaches (not part of the product), written from the program's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace RelayStandIn
{
    static class Program
    {
        // A registered host: its connection and the lock that keeps its outgoing frames whole.
        sealed class Host
        {
            public Stream Stream;
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);

            public async Task SendAsync(byte[] frame)
            {
                await WriteLock.WaitAsync();
                try { await Stream.WriteAsync(frame); }
                finally { WriteLock.Release(); }
            }
        }

        // A viewer waiting for the host's join connection.
        sealed class Pending
        {
            public readonly TaskCompletionSource<Stream> Joined = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        static readonly ConcurrentDictionary<string, Host> Hosts = new ConcurrentDictionary<string, Host>();
        static readonly ConcurrentDictionary<string, Pending> Tokens = new ConcurrentDictionary<string, Pending>();
        static X509Certificate2 _cert;
        static string[] _servers = Array.Empty<string>();
        static string _updates;
        static TimeSpan _joinTimeout = TimeSpan.FromSeconds(15);

        static async Task<int> Main(string[] args)
        {
            int port = 21118;
            string pinFile = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string v = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i] + " needs a value");
                    switch (args[i++])
                    {
                        case "--port": port = int.Parse(v); break;
                        case "--pin-file": pinFile = v; break;
                        case "--servers": _servers = v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); break;
                        case "--join-timeout": _joinTimeout = TimeSpan.FromSeconds(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)); break;
                        case "--updates": _updates = v; break;
                        default: throw new ArgumentException("unknown option " + args[i - 1]);
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: Relay [--port N] [--pin-file PATH] [--servers a:1,b:2] [--join-timeout SEC] [--updates DIR]");
                return 2;
            }

            // Self-signed RSA certificate; the PKCS12 round trip gives SslStream on Linux a usable key.
            using (var rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=relay.local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }
            // The pin file appears whole and only once connections are accepted.
            string pin = Convert.ToHexString(SHA256.HashData(_cert.RawData));
            Console.WriteLine("pin: " + pin);
            if (pinFile != null)
            {
                File.WriteAllText(pinFile + ".tmp", pin);
                File.Move(pinFile + ".tmp", pinFile, true);
            }
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => HandleAsync(tcp));
            }
        }

        static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
        }

        // TLS, then the first frame decides the connection's role.
        static async Task HandleAsync(TcpClient tcp)
        {
            string peer = tcp.Client.RemoteEndPoint?.ToString();
            var ssl = new SslStream(tcp.GetStream(), false);
            try
            {
                tcp.NoDelay = true;
                Frame first;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var opts = new SslServerAuthenticationOptions { ServerCertificate = _cert, EnabledSslProtocols = SslProtocols.Tls12 };
                    await ssl.AuthenticateAsServerAsync(opts, cts.Token);
                    first = await Frame.ReadAsync(ssl, cts.Token);
                }
                switch (first.Type)
                {
                    case Msg.HostRegister: await HostAsync(ssl, first); break;
                    case Msg.ViewerConnect: await ViewerAsync(ssl, first); break;
                    case Msg.HostSessionJoin: await JoinAsync(ssl, first); break;
                    case Msg.UpdateCheck:
                    case Msg.UpdateGet: await UpdateAsync(ssl, first.Type); break;
                    default: Log("close " + peer + ": unexpected first frame " + (byte)first.Type); break;
                }
            }
            catch (Exception ex)
            {
                Log("close " + peer + ": " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                ssl.Dispose();
                tcp.Dispose();
            }
        }

        static async Task HostAsync(Stream s, Frame reg)
        {
            string id, name, version;
            using (var r = reg.Reader())
            {
                id = r.ReadString();
                name = r.ReadString();
                version = r.ReadString();
            }
            bool valid = id.Length == 9;
            foreach (char c in id) valid &= c >= '0' && c <= '9';
            var host = new Host { Stream = s };
            // The lock is held until the result (and list) are out, so IncomingSession cannot overtake them.
            await host.WriteLock.WaitAsync();
            try
            {
                string refusal = !valid ? "Неверный формат ID" : !Hosts.TryAdd(id, host) ? "Этот ID уже в сети" : null;
                await s.WriteAsync(Frame.Result(Msg.RegisterResult, refusal == null, refusal ?? ""));
                if (refusal != null)
                {
                    Log("register " + id + " refused: " + refusal);
                    return;
                }
                Log("register " + id + " '" + name + "' v" + version);
                if (_servers.Length > 0)
                {
                    await s.WriteAsync(Frame.Make(Msg.ServerList, w =>
                    {
                        w.Write(_servers.Length);
                        foreach (string a in _servers) w.Write(a);
                    }));
                }
            }
            finally
            {
                host.WriteLock.Release();
            }
            try
            {
                while (true)
                {
                    var f = await Frame.ReadAsync(s);
                    if (f.Type == Msg.Ping) await host.SendAsync(Frame.Make(Msg.Pong));
                }
            }
            finally
            {
                // Only this connection's registration goes; a newer one with the same ID stays.
                Hosts.TryRemove(new KeyValuePair<string, Host>(id, host));
                Log("unregister " + id);
            }
        }

        static async Task ViewerAsync(Stream viewer, Frame req)
        {
            string target, viewerName;
            using (var r = req.Reader())
            {
                target = r.ReadString();
                viewerName = r.ReadString();
            }
            if (!Hosts.TryGetValue(target, out var host))
            {
                Log("connect '" + viewerName + "' -> " + target + ": not online");
                await viewer.WriteAsync(Frame.Result(Msg.ConnectResult, false, "Компьютер с таким ID не в сети"));
                return;
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var pending = new Pending();
            Tokens[token] = pending;
            Log("connect '" + viewerName + "' -> " + target + ": token " + token);
            Stream joined = null;
            try
            {
                await host.SendAsync(Frame.Make(Msg.IncomingSession, w => { w.Write(token); w.Write(viewerName); }));
                await Task.WhenAny(pending.Joined.Task, Task.Delay(_joinTimeout));
            }
            catch (Exception ex)
            {
                Log("connect " + target + ": host write failed: " + ex.Message);
            }
            // Whoever removes the token owns the outcome: here the timeout, in JoinAsync the join.
            if (!Tokens.TryRemove(token, out _)) joined = await pending.Joined.Task;
            if (joined == null)
            {
                Log("connect " + target + ": no join, refused");
                await viewer.WriteAsync(Frame.Result(Msg.ConnectResult, false, "Компьютер не ответил"));
                return;
            }
            try
            {
                await viewer.WriteAsync(Frame.Result(Msg.ConnectResult, true, ""));
                var up = PumpAsync(viewer, joined);
                var down = PumpAsync(joined, viewer);
                await Task.WhenAny(up, down);
                // Either side closing ends the pair.
                viewer.Dispose();
                joined.Dispose();
                Log("pair " + target + " closed: viewer->host " + await up + " B, host->viewer " + await down + " B");
            }
            finally
            {
                pending.Done.TrySetResult();
            }
        }

        static async Task JoinAsync(Stream s, Frame join)
        {
            string token;
            using (var r = join.Reader()) token = r.ReadString();
            if (!Tokens.TryRemove(token, out var pending))
            {
                Log("join with unknown token " + token + ": close");
                return;
            }
            Log("join " + token);
            pending.Joined.SetResult(s);
            // The viewer's side copies and closes; this connection lives until then.
            await pending.Done.Task;
        }

        static async Task<long> PumpAsync(Stream from, Stream to)
        {
            var buf = new byte[64 * 1024];
            long total = 0;
            try
            {
                int n;
                while ((n = await from.ReadAsync(buf)) > 0)
                {
                    await to.WriteAsync(buf.AsMemory(0, n));
                    total += n;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // A closed side ends the copy.
            }
            return total;
        }

        static async Task UpdateAsync(Stream s, Msg type)
        {
            // An update is DIR/manifest.txt, plus DIR/RaldeVia.exe to download; anything missing means none.
            string dir = _updates ?? "", exe = Path.Combine(dir, "RaldeVia.exe");
            string manifest = _updates != null && File.Exists(Path.Combine(dir, "manifest.txt")) ? File.ReadAllText(Path.Combine(dir, "manifest.txt")) : "";
            if (type == Msg.UpdateGet && manifest.Length > 0 && File.Exists(exe) && new FileInfo(exe).Length < Frame.MaxBody - 64 - manifest.Length * 3)
            {
                byte[] file = File.ReadAllBytes(exe);
                await s.WriteAsync(Frame.Make(Msg.UpdateData, w => { w.Write(manifest); w.Write(file.Length); w.Write(file); }));
                Log("update get: sent " + file.Length + " B");
                return;
            }
            if (type == Msg.UpdateGet) manifest = "";
            await s.WriteAsync(Frame.Make(Msg.UpdateInfo, w => w.Write(manifest)));
            Log((type == Msg.UpdateGet ? "update get: " : "update check: ") + (manifest.Length > 0 ? "manifest sent" : "none"));
        }
    }
}
