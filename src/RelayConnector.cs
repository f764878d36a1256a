/*
 * Opens a TLS 1.2 connection to a relay server and wraps it in a PacketStream, trying each
 * candidate address in turn and storing the first that answers back into the config. The server
 * certificate is accepted by a SHA-256 fingerprint from the settings or, when none is set, by the
 * usual chain check. Result and ReadResult write and read a reply holding a success flag and an
 * error text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using RaldeVia.Protocol;

namespace RaldeVia {
  internal static class RelayConnector {
    static RelayConnector() {
      // Adds TLS 1.2 to the process-wide protocol set with |= so protocols already enabled stay
      // on; a static constructor runs once, before the class is first used.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    // Открывает защищённое (TLS) соединение с сервером.
    // На сервере стоит самоподписанный сертификат — проверяем его отпечаток из настроек, а не цепочку.
    public static async Task<PacketStream> ConnectAsync(Config cfg) {
      if (!cfg.HasServer) throw new InvalidOperationException("Не задан адрес сервера");
      // Перебираем серверы-кандидаты по порядку, пока один не ответит.
      Exception last = null;
      foreach (string address in cfg.ServerCandidates()) {
        try {
          var ps = await ConnectToAsync(address, cfg.ServerPin).ConfigureAwait(false);
          // This line is reached only after the TCP connect and the TLS handshake have both
          // succeeded.
          cfg.Server = address; // запомнили рабочий
          return ps;
        } catch (Exception ex) { last = ex; }
      }
      throw last; // ни один не ответил — показываем ошибку последнего
    }

    private static async Task<PacketStream> ConnectToAsync(string address, string serverPin) {
      string host; int port;
      Config.ParseAddress(address, out host, out port);
      var tcp = new TcpClient(AddressFamily.InterNetworkV6) { NoDelay = true };
      tcp.Client.DualMode = true; // адрес (A-запись или IPv4-литерал) достигается и по v4
      try {
        var connect = tcp.ConnectAsync(host, port);
        // Races the connect against a 10 second delay; the await on the next line rethrows any
        // connect failure, which WhenAny alone would not surface.
        if (await Task.WhenAny(connect, Task.Delay(10000)).ConfigureAwait(false) != connect)
          throw new TimeoutException("Сервер не отвечает");
        await connect.ConfigureAwait(false);
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

        // Normalises the pin so separators and case do not matter: "ab:cd ef" becomes "ABCDEF",
        // the same form as the hex built in CheckPin.
        string pin = (serverPin ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        var ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) => CheckPin(cert, errors, pin));
        var auth = ssl.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false);
        if (await Task.WhenAny(auth, Task.Delay(10000)).ConfigureAwait(false) != auth)
          throw new TimeoutException("Нет ответа при установке защищённого соединения");
        await auth.ConfigureAwait(false);
        return new PacketStream(ssl);
      } catch {
        // Any failure, including either timeout, closes the socket, so a failed candidate leaves
        // nothing open before the next one is tried.
        tcp.Close();
        throw;
      }
    }

    private static bool CheckPin(X509Certificate cert, SslPolicyErrors errors, string pin) {
      if (cert == null) return false;
      // Если отпечаток в настройках не задан — сертификат проверяется обычной цепочкой доверия.
      if (pin.Length == 0) return errors == SslPolicyErrors.None;
      using (var sha = SHA256.Create()) {
        // BitConverter yields dash-separated hex pairs of the 32-byte hash; without the dashes
        // that is 64 hex digits, compared to the pin ignoring case, and chain errors are not
        // consulted on this path.
        string fp = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "");
        return string.Equals(fp, pin, StringComparison.OrdinalIgnoreCase);
      }
    }

    // Объяснение сетевого сбоя понятным языком — числа вроде 10051 из SocketException пользователю не нужны.
    public static string Describe(Exception ex) {
      // Checks run in this order, so a timeout is named before any other type; an
      // InvalidOperationException keeps its own text, such as the missing-server message from
      // ConnectAsync.
      if (ex is TimeoutException) return "сервер не отвечает";
      if (ex is SocketException || ex.InnerException is SocketException) return "сервер недоступен";
      if (ex is AuthenticationException) return "не удалось проверить подлинность сервера";
      if (ex is IOException || ex is ObjectDisposedException) return "соединение прервано";
      if (ex is InvalidOperationException || ex is UnauthorizedAccessException) return ex.Message;
      return "ошибка сети";
    }

    public static byte[] Result(Msg type, bool ok, string error) {
      using (var w = new PacketWriter(type, 64)) {
        w.Write(ok);
        w.Write(error ?? "");
        return w.ToPacket();
      }
    }

    /// <summary>
    /// Throws when the packet type is not the expected reply; otherwise reads the flag and the text
    /// in the order Result writes them.
    /// </summary>
    public static void ReadResult(Packet p, Msg expected, out bool ok, out string error) {
      if (p.Type != expected) throw new InvalidOperationException("Неожиданный ответ сервера");
      using (var r = p.Reader()) {
        ok = r.ReadBoolean();
        error = r.ReadString();
      }
    }
  }
}
