/*
 * Decides once per process whether a development bypass is on and caches the answer in a nullable
 * field. It first checks the assembly's directory for a bin or obj folder under the named folder,
 * then looks for a marker file under roaming application data. Errors in either check are
 * swallowed.
 */
using System;
using System.IO;

namespace EVNERIA.Services
{
    /// <summary>开发期绕过联网/本地激活校验。从 ALVOFEN-LORVARA\bin 或 ALVOFEN-LORVARA\obj 目录运行，或存在 AppData\ALVOFEN-LORVARA\dev.license-bypass 标记文件时启用。</summary>
    internal static class DevLicenseBypass
    {
        /// <summary>
        /// Null means not yet evaluated.
        /// </summary>
        private static bool? _cached;

        internal static bool IsEnabled
        {
            get
            {
                if (_cached.HasValue)
                    return _cached.Value;
                // Evaluated on first read only, so a marker file added or removed later is not
                // seen until restart.
                _cached = Evaluate();
                return _cached.Value;
            }
        }

        private static bool Evaluate()
        {
            try
            {
                // The null-coalescing keeps the substring checks below from receiving null.
                string dir = Path.GetDirectoryName(typeof(DevLicenseBypass).Assembly.Location) ?? string.Empty;
                // Case-insensitive substring match with a backslash separator, so a path such as
                // C:\src\alvofen-lorvara\bin\Debug matches.
                if (dir.IndexOf(@"ALVOFEN-LORVARA\bin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dir.IndexOf(@"ALVOFEN-LORVARA\obj", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            try
            {
                string flag = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ALVOFEN-LORVARA", "dev.license-bypass");
                // Only the file's existence counts; its contents are never read.
                return File.Exists(flag);
            }
            catch
            {
                return false;
            }
        }
    }
}
