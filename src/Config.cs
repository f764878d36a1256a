using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RaldeVia.Protocol;

namespace RaldeVia
{
    /// <summary>
    /// Настройки этого ПК: ID, адреса сервера и его отпечаток, постоянный пароль.
    /// Plain "key=value" lines in %AppData%\RaldeVia\config.txt, so the relay address and pin can be
    /// changed by hand without a rebuild; the uninstaller removes the folder.
    /// </summary>
    internal sealed class Config
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia", "config.txt");

        private readonly object _sync = new object();
        private string _server = Defaults.Server;
        private List<string> _servers = new List<string>();   // присланные сервером (ServerList)

        public string Id { get; private set; }
        public string ServerPin { get; private set; } = Defaults.ServerPin;
        /// <summary>Ключ постоянного пароля (Crypto.PasswordKey); null — не задан.</summary>
        public byte[] PermanentKey { get; private set; }

        public static Config Load()
        {
            var cfg = new Config();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                        if (key == "id" && Wire.IsValidId(value)) cfg.Id = value;
                        else if (key == "server") cfg._server = value;
                        else if (key == "servers") cfg._servers = Split(value);
                        else if (key == "pin") cfg.ServerPin = value;
                        else if (key == "permanent" && value.Length == 64) cfg.PermanentKey = FromHex(value);
                    }
            }
            catch { }
            // ID создаётся один раз и дальше не меняется.
            if (cfg.Id == null)
            {
                cfg.Id = NewId();
                cfg.Save();
            }
            return cfg;
        }

        /// <summary>The working address; RelayConnector sets it off the UI thread after a good connect.</summary>
        public string Server
        {
            get { lock (_sync) return _server; }
            set
            {
                lock (_sync)
                {
                    if (_server == value) return;
                    _server = value;
                }
                Save();
            }
        }

        public bool HasServer { get { return ServerCandidates().Any(); } }

        /// <summary>Сначала последний рабочий адрес, затем присланные сервером, без повторов.</summary>
        public IEnumerable<string> ServerCandidates()
        {
            lock (_sync)
                return new[] { _server }.Concat(_servers).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        }

        /// <summary>Адреса из ServerList.</summary>
        public void SetServers(IEnumerable<string> servers)
        {
            lock (_sync) _servers = servers.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            Save();
        }

        /// <summary>"host:port", "[v6]:port" or "host" (then the default port).</summary>
        public static void ParseAddress(string address, out string host, out int port)
        {
            address = (address ?? "").Trim();
            port = Wire.DefaultPort;
            int colon = address.LastIndexOf(':');
            // A bare IPv6 literal has several colons and no brackets: it carries no port.
            if (colon > 0 && (address.StartsWith("[") ? address.LastIndexOf(']') < colon : address.IndexOf(':') == colon))
            {
                if (!int.TryParse(address.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                    throw new FormatException("Неверный порт в адресе сервера: " + address);
                address = address.Substring(0, colon);
            }
            host = address.Trim('[', ']');
        }

        public void SetPermanentPassword(string password)
        {
            PermanentKey = password == null ? null : Crypto.PasswordKey(password);
            Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            lock (_sync)
            {
                sb.Append("id=").Append(Id).AppendLine();
                sb.Append("server=").Append(_server).AppendLine();
                sb.Append("servers=").Append(string.Join(",", _servers)).AppendLine();
                sb.Append("pin=").Append(ServerPin).AppendLine();
                if (PermanentKey != null) sb.Append("permanent=").Append(BitConverter.ToString(PermanentKey).Replace("-", "")).AppendLine();
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private static string NewId()
        {
            var bytes = new byte[9];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            // The first digit is never 0, so the ID always reads as nine digits.
            for (int i = 0; i < 9; i++) sb.Append(i == 0 ? 1 + bytes[i] % 9 : bytes[i] % 10);
            return sb.ToString();
        }

        private static List<string> Split(string value)
        {
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        private static byte[] FromHex(string hex)
        {
            try
            {
                var b = new byte[hex.Length / 2];
                for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return b;
            }
            catch (FormatException) { return null; }
        }
    }
}
