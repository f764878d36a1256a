/*
 * Updates the program itself over the relay. CheckAsync fetches a manifest and returns the server
 * version only when it is newer than the running executable. InstallAsync downloads through
 * ReplaceAsync and then starts the replaced file with --updated. The manifest has three lines:
 * version, hex SHA-256 of the file, and a base64 ECDSA P-256 signature. Verify checks that
 * signature against the embedded public key before the version or hash are used. ReplaceAsync
 * writes path.new, renames the current file to path.old and moves the new file in, and CleanupOld
 * later removes the .old file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RaldeVia.Protocol;

namespace RaldeVia
{
    internal static class Updater
    {
        private const string OldSuffix = ".old";
        public const string ArgUpdated = "--updated";

        /// <summary>
        /// Read from the executable file on every access, not cached.
        /// </summary>
        public static Version Current { get { return FileVersion(Application.ExecutablePath); } }

        /// Версия на сервере, если она новее этого клиента
        public static async Task<Version> CheckAsync(Config cfg)
        {
            string manifest;
            using (var reader = (await RequestAsync(cfg, Msg.UpdateCheck).ConfigureAwait(false)).Reader())
                manifest = reader.ReadString();
            // An empty manifest means the server has no update.
            if (manifest.Length == 0)
                return null;
            string sha;
            // The signature is checked even for a version query. For example, server 1.2.0 against
            // current 1.1.5 returns 1.2.0, and an equal version returns null.
            Version server = Verify(manifest, out sha);
            return server > Current ? server : null;
        }

        /// Заменяет запущенный файл и перезапускается из него
        public static async Task InstallAsync(Config cfg)
        {
            string exe = Application.ExecutablePath;
            await ReplaceAsync(cfg, exe).ConfigureAwait(false);
            // Only launches the new file; nothing here ends the current process.
            Process.Start(new ProcessStartInfo(exe, ArgUpdated) { UseShellExecute = false });
        }

        /// Заменяет файл по пути на версию с сервера
        internal static async Task ReplaceAsync(Config cfg, string path)
        {
            string manifest;
            byte[] data;
            // The reply holds the manifest string followed by the file blob, so the reads must
            // keep that order.
            using (var reader = (await RequestAsync(cfg, Msg.UpdateGet).ConfigureAwait(false)).Reader())
            {
                manifest = reader.ReadString();
                if (manifest.Length == 0)
                    throw new InvalidOperationException("на сервере нет обновления");
                data = reader.ReadBlob();
            }
            string sha;
            Version version = Verify(manifest, out sha);
            using (var hash = SHA256.Create())
            {
                // BitConverter gives uppercase pairs like "AB-CD"; removing dashes leaves plain
                // hex, compared ignoring case so a lowercase manifest hash also matches.
                string actual = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
                if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("файл обновления повреждён");
            }
            // Compares against the file at path, which need not be the running executable, and
            // refuses both downgrade and reinstall.
            if (version <= FileVersion(path))
                throw new InvalidOperationException("установлена последняя версия");
            string fresh = path + ".new";
            string old = path + OldSuffix;
            try
            {
                File.WriteAllBytes(fresh, data);
                // The version inside the downloaded file must equal the signed manifest version
                // exactly, not merely be newer.
                if (FileVersion(fresh) != version)
                    throw new InvalidOperationException("версия файла не совпадает с описанием");
                // File.Move fails if the target exists, so any earlier .old is cleared first.
                try { File.Delete(old); } catch { }
                // Windows allows renaming a running executable but not overwriting it, which is
                // why the current file is moved aside rather than replaced.
                File.Move(path, old);
                File.Move(fresh, path);
            }
            catch (Exception ex)
            {
                try { File.Delete(fresh); } catch { }
                // Rollback: if the original was already moved to .old but the new file never took
                // its place, it is moved back.
                if (!File.Exists(path) && File.Exists(old))
                {
                    try { File.Move(old, path); } catch { }
                }
                // Errors raised inside keep their message; any other exception is wrapped with its
                // message.
                if (ex is InvalidOperationException)
                    throw;
                throw new InvalidOperationException("не удалось заменить файл программы (" + ex.Message + ")");
            }
        }

        /// Файл, оставленный предыдущей версией
        public static void CleanupOld()
        {
            string old = Application.ExecutablePath + OldSuffix;
            // Up to 10 attempts one second apart, about 10 seconds in total, giving the previous
            // process time to release the file. Other exception types propagate.
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch (IOException) { Thread.Sleep(1000); }
                catch (UnauthorizedAccessException) { Thread.Sleep(1000); }
            }
        }

        /// Запрос обновления у сервера через релей
        private static async Task<Packet> RequestAsync(Config cfg, Msg type)
        {
            using (var ps = await RelayConnector.ConnectAsync(cfg).ConfigureAwait(false))
            {
                await ps.SendAsync(PacketWriter.Empty(type)).ConfigureAwait(false);
                // Waits up to 60 seconds for the server's single reply.
                Packet reply = await ps.ReceiveAsync(TimeSpan.FromSeconds(60)).ConfigureAwait(false);
                if (reply.Type != Msg.UpdateInfo && reply.Type != Msg.UpdateData)
                    throw new InvalidOperationException("сервер не поддерживает обновление");
                // Файла на загрузку быть не может, если обновления нет
                if (reply.Type == Msg.UpdateInfo && type == Msg.UpdateGet)
                {
                    // Separates "no update exists" from "update exists but no file was sent".
                    using (var reader = reply.Reader())
                        if (reader.ReadString().Length == 0)
                            throw new InvalidOperationException("на сервере нет обновления");
                    throw new InvalidOperationException("сервер не прислал файл обновления");
                }
                return reply;
            }
        }

        /// Разбирает манифест и проверяет подпись. sha выходит в hex.
        private static Version Verify(string manifest, out string sha)
        {
            // Removing CR lets CRLF and LF manifests split the same way; lines after the third are
            // ignored.
            string[] lines = manifest.Replace("\r", "").Split('\n');
            Version version;
            if (lines.Length < 3 || !Version.TryParse(lines[0].Trim(), out version))
                throw new InvalidOperationException("неверное описание обновления");
            sha = lines[1].Trim();
            byte[] signature;
            try { signature = Convert.FromBase64String(lines[2].Trim()); }
            catch (FormatException) { throw new InvalidOperationException("неверная подпись обновления"); }
            // Без проверки подписи подменённый файл запустился бы как программа
            byte[] message = Encoding.UTF8.GetBytes("RaldeVia update\n" + lines[0].Trim() + "\n" + sha);
            var key = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = KeyX, Y = KeyY }
            };
            using (var ecdsa = ECDsa.Create(key))
            {
                // VerifyData hashes the message with SHA-256 and expects r and s concatenated, not
                // DER; a mismatch returns false rather than throwing.
                if (!ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256))
                    throw new InvalidOperationException("подпись обновления не прошла проверку");
            }
            return version;
        }

        private static Version FileVersion(string path) { return UacService.FileVersion(path); }

        /// <summary>
        /// X and Y coordinates of the public key Verify uses; only the matching private key can
        /// produce a manifest that passes.
        /// </summary>
        private static readonly byte[] KeyX = Convert.FromBase64String("D5BGa83+188nFtOEskfmDdrjMa0ZQo5UcmIyTgdZBpw=");
        private static readonly byte[] KeyY = Convert.FromBase64String("MFKdSUZI1KgE9BzMP/Zu4jUtMnJAT5O76+6dqSfAfvM=");
    }
}
