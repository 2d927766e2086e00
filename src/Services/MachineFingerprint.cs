/*
 * Builds a short hardware-bound machine ID and a readable hardware summary from registry values
 * and WMI. Collection fills one HardwareParts object, letting WMI fill or add fields and using the
 * registry as a GPU fallback. For the ID, the six parts are normalized, joined with "|", prefixed
 * with a constant salt, hashed with SHA-256 and cut to 16 hex digits. Both public methods share
 * one cached HardwareParts guarded by CacheSync, so hardware is queried once per process,
 * whichever method runs first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>
    /// 机器识别码（绑定用）：基于 MachineGuid、CPU 标识与名称、显卡、主板、BIOS 序列号拼接后 SHA256，取前 16 个十六进制字符（大写）。
    /// 仅用于授权绑定与展示，不上传服务器。
    /// </summary>
    internal static class MachineFingerprint
    {
        /// <summary>
        /// Prepended before hashing, so changing it changes every computed machine ID.
        /// </summary>
        private const string FingerprintSalt = "EVNERIA-HW-v2|";

        private static readonly object CacheSync = new object();
        private static string _cachedDisplayMachineId;
        private static HardwareParts _cachedParts;

        /// <summary>
        /// After the first call the cached ID is returned. The hash always gives 16 characters, so
        /// the emptiness check only fails before the first computation. Collection runs inside the
        /// lock, so a concurrent caller waits until the registry and WMI queries finish.
        /// </summary>
        internal static string GetDisplayMachineId()
        {
            lock (CacheSync)
            {
                if (!string.IsNullOrEmpty(_cachedDisplayMachineId))
                    return _cachedDisplayMachineId;

                var parts = _cachedParts ?? CollectHardwareParts();
                _cachedParts = parts;
                _cachedDisplayMachineId = ToShortHexFingerprint(FingerprintSalt + BuildBindingRaw(parts));
                return _cachedDisplayMachineId;
            }
        }

        /// <summary>与绑定用原始串同源的 CPU / GPU / 主板展示行。</summary>
        internal static string GetHardwareSummaryForDisplay()
        {
            // Only the cache lookup is locked. Truncation and formatting then read the shared
            // parts, which nothing changes after collection.
            HardwareParts parts;
            lock (CacheSync)
            {
                parts = _cachedParts ?? CollectHardwareParts();
                _cachedParts = parts;
            }

            // A 50-character CPU name becomes its first 47 characters plus "…", 48 in all. Empty
            // values are shown as "—".
            string c = Truncate(parts.Cpu, 48);
            string g = Truncate(parts.Gpu, 48);
            string b = Truncate(parts.Board, 36);
            // Uses the same parts that were hashed for the ID, so the GPU line may show a PNP
            // device id rather than a name.
            return string.Format(
                CultureInfo.CurrentCulture,
                "CPU: {0}\nGPU: {1}\n主板: {2}",
                string.IsNullOrWhiteSpace(c) ? "—" : c,
                string.IsNullOrWhiteSpace(g) ? "—" : g,
                string.IsNullOrWhiteSpace(b) ? "—" : b);
        }

        /// <summary>
        /// The chunk order and count are part of the ID, and an empty value keeps its slot. For
        /// example, with only MachineGuid "ab" and Cpu "x" present, the raw string is "AB||X|||".
        /// </summary>
        private static string BuildBindingRaw(HardwareParts p)
        {
            string[] chunks =
            {
                Normalize(p.MachineGuid),
                Normalize(p.CpuId),
                Normalize(p.Cpu),
                Normalize(p.Gpu),
                Normalize(p.Board),
                Normalize(p.Bios)
            };
            return string.Join("|", chunks);
        }

        private static HardwareParts CollectHardwareParts()
        {
            var parts = new HardwareParts
            {
                MachineGuid = ReadMachineGuid(),
                Cpu = ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
                CpuId = ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier"),
            };

            // Registry CPU values win when present, because they are passed first to
            // FirstNonEmpty. GPU, board and BIOS are set here only from WMI.
            TryFillFromWmi(parts);
            // Empty strings also count as missing here. This covers the cases where no usable
            // adapter was found or WMI threw before the GPU query.
            if (string.IsNullOrWhiteSpace(parts.Gpu))
                parts.Gpu = ReadPrimaryGpuFromRegistry();

            return parts;
        }

        /// <summary>
        /// Each query uses only its first returned object. An exception in any query skips the
        /// remaining queries but keeps the fields already set.
        /// </summary>
        private static void TryFillFromWmi(HardwareParts parts)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ProcessorId, Name FROM Win32_Processor"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        parts.CpuId = FirstNonEmpty(parts.CpuId, o["ProcessorId"] as string);
                        parts.Cpu = FirstNonEmpty(parts.Cpu, o["Name"] as string);
                        break;
                    }
                }

                using (var s = new ManagementObjectSearcher("SELECT PNPDeviceID, Name FROM Win32_VideoController"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = o["Name"] as string;
                        // Skips adapters with no name or a "Microsoft Basic" name and takes the
                        // first remaining one, preferring its PNP device id over its name.
                        if (string.IsNullOrWhiteSpace(n) || n.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                        parts.Gpu = FirstNonEmpty(o["PNPDeviceID"] as string, n);
                        break;
                    }
                }

                using (var s = new ManagementObjectSearcher("SELECT SerialNumber, Product FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        parts.Board = FirstNonEmpty(o["Product"] as string, o["SerialNumber"] as string);
                        break;
                    }
                }

                using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        parts.Bios = FirstNonEmpty(parts.Bios, o["SerialNumber"] as string);
                        break;
                    }
                }
            }
            catch
            {
                // WMI 不可用时退化到注册表
            }
        }

        /// <summary>遍历显示类子键，跳过 Microsoft Basic 显示驱动。</summary>
        private static string ReadPrimaryGpuFromRegistry()
        {
            // Visits subkeys in ordinal name order and skips keys starting with "Properties". The
            // first key with a non-empty, non-basic DriverDesc decides the result, preferring its
            // MatchingDeviceId. Any error returns null.
            try
            {
                using (var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (display == null)
                        return null;

                    foreach (string key in display.GetSubKeyNames()
                                 .OrderBy(n => n, StringComparer.Ordinal))
                    {
                        if (key.StartsWith("Properties", StringComparison.OrdinalIgnoreCase))
                            continue;

                        using (var sub = display.OpenSubKey(key))
                        {
                            string desc = ReadRegistryValue(sub, "DriverDesc");
                            if (string.IsNullOrWhiteSpace(desc)
                                || desc.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;

                            return FirstNonEmpty(ReadRegistryValue(sub, "MatchingDeviceId"), desc);
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private static string ReadMachineGuid()
        {
            return ReadRegistryString(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        }

        /// <summary>
        /// A missing key, a non-string value or an exception all give null.
        /// </summary>
        private static string ReadRegistryString(string subKey, string valueName)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey))
                    return k?.GetValue(valueName) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string ReadRegistryValue(Microsoft.Win32.RegistryKey key, string valueName)
        {
            try
            {
                return key?.GetValue(valueName) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed; if there is none, it
        /// returns an empty string rather than null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }

            return string.Empty;
        }

        private static string Normalize(string raw)
        {
            // Trimming and invariant upper-casing keep the hash independent of case, padding and
            // the current culture.
            return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().ToUpperInvariant();
        }

        private static string Truncate(string raw, int max)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            raw = raw.Trim();
            return raw.Length <= max ? raw : raw.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Hex-encodes only the first 8 of the 32 hash bytes, giving 16 characters. For example,
        /// leading bytes 0x3A 0x0F give "3A0F" after upper-casing.
        /// </summary>
        private static string ToShortHexFingerprint(string raw)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? string.Empty));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8 && i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Filled once by CollectHardwareParts and then only read. Any property may stay null when
        /// its source returned nothing.
        /// </summary>
        private sealed class HardwareParts
        {
            internal string MachineGuid { get; set; }
            internal string CpuId { get; set; }
            internal string Cpu { get; set; }
            internal string Gpu { get; set; }
            internal string Board { get; set; }
            internal string Bios { get; set; }
        }
    }
}
