using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RaldeVia
{
    /// <summary>
    /// service.log: служба, помощник и установка пишут сюда по строке. The service and the helper are
    /// two processes appending to one file, so it is opened per line with sharing, and a failed write
    /// is dropped rather than allowed to stop either of them.
    /// </summary>
    internal static class ServiceLog
    {
        private static readonly object Sync = new object();

        public static void Write(string who, string text)
        {
            try
            {
                lock (Sync)
                {
                    string path = SecureDesktop.LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    // UTF-8 with a BOM at the start of a new file, so notepad shows the Russian text right.
                    using (var writer = new StreamWriter(stream, Encoding.UTF8))
                        writer.Write("{0:yyyy-MM-dd HH:mm:ss} [{1} {2}] {3}\r\n",
                            DateTime.Now, who, Process.GetCurrentProcess().Id, text);
                }
            }
            catch { }
        }
    }
}
