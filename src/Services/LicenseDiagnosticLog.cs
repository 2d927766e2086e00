/*
 * Appends timestamped lines to license.log in an ALVOFEN-LORVARA folder under the roaming
 * application-data directory. A lock serializes writers, and every IO error is swallowed so that
 * logging cannot interrupt licensing. WriteException turns an exception into a context prefix
 * followed by its type name and message.
 */
using System;
using System.IO;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>
    /// %APPDATA%\ALVOFEN-LORVARA\license.log
    /// </summary>
    internal static class LicenseDiagnosticLog
    {
        private static readonly object Sync = new object();

        internal static void Write(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                lock (Sync)
                {
                    var dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ALVOFEN-LORVARA");
                    var path = Path.Combine(dir, "license.log");
                    var parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // Times are UTC with a trailing "Z". The BOM-less UTF-8 encoding keeps the log
                    // free of a byte-order mark.
                    var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z ";
                    File.AppendAllText(path, stamp + message.Trim() + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // 日志失败不得影响授权流程
            }
        }

        internal static void WriteException(string context, Exception ex)
        {
            // A null exception logs only the context. The stack trace is never written.
            Write(ex == null ? context : context + ": " + ex.GetType().Name + " " + ex.Message);
        }
    }
}
