/*
 * Stores a password hash per remote ID in one file under the user's application data folder. The
 * file holds tab-separated lines of ID and 64 hex characters, encrypted with per-user DPAPI and a
 * fixed entropy value. Every call reads and decrypts the whole file again. Save and Forget rewrite
 * the whole file. All errors are swallowed: an unreadable file reads as empty, and a failed write
 * is lost silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RaldeVia
{
    // Хеши паролей удалённых ПК, сохранённые на этом ПК.
    // Файл зашифрован DPAPI текущего пользователя.
    internal static class SavedPasswords
    {
        public const string WrongPassword = "Неверный пароль";

        private static readonly string FilePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia", "passwords.dat");

        /// <summary>
        /// The same entropy must be passed to Protect and Unprotect. With a different value,
        /// existing files fail to decrypt and load as empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RaldeVia saved passwords");

        public static byte[] Get(string id)
        {
            string hex;
            if (!Load().TryGetValue(id, out hex)) return null;
            return FromHex(hex);
        }

        public static bool Has(string id) { return Load().ContainsKey(id); }

        public static void Save(string id, byte[] passwordHash)
        {
            Dictionary<string, string> all = Load();
            // Uppercase hex with no dashes. A 32-byte hash gives the 64 characters Load requires;
            // any other length is dropped on the next Load.
            all[id] = BitConverter.ToString(passwordHash).Replace("-", "");
            Write(all);
        }

        public static void Forget(string id)
        {
            Dictionary<string, string> all = Load();
            // The file is not rewritten when the ID is not stored.
            if (!all.Remove(id)) return;
            Write(all);
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> all = new Dictionary<string, string>();
            // A missing file or a decryption failure, such as a file written by another user,
            // yields an empty map.
            try
            {
                if (!File.Exists(FilePath)) return all;
                string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                    DataProtectionScope.CurrentUser));
                foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = line.Trim().Split('\t');
                    // Lines of any other shape are skipped. For a duplicate ID, the last line
                    // wins.
                    if (parts.Length != 2 || !Protocol.Wire.IsValidId(parts[0]) || parts[1].Length != 64) continue;
                    all[parts[0]] = parts[1];
                }
            }
            catch { }
            return all;
        }

        private static void Write(Dictionary<string, string> all)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in all) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), Entropy,
                    DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        private static byte[] FromHex(string hex)
        {
            // Expects an even-length string, which the length check in Load guarantees: 64
            // characters give 32 bytes.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
