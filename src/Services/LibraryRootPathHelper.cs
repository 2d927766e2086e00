/*
 * Resolves and compares library root directories, saves a small root-path settings object as JSON
 * through DataContractJsonSerializer, and copies single files or whole directory trees to a new
 * location. ResolveEffectiveRoot prefers a caller-supplied custom root and falls back to the
 * default root, creating whichever directory it returns. Load and Save round-trip the settings
 * object: Load returns a fresh object when the file is missing or unreadable, and Save stamps the
 * schema version and normalizes RootPath before writing. The copy helpers do nothing when the
 * source is absent and overwrite targets that already exist.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal static class LibraryRootPathHelper
    {
        /// <summary>
        /// Any exception while trimming, creating or resolving the custom root (bad characters,
        /// denied access) is swallowed, and the default root is used instead. For example, "
        /// D:\Lib  " is trimmed to "D:\Lib", created and returned as a full path. The default
        /// branch has no try, so a failure there reaches the caller.
        /// </summary>
        public static string ResolveEffectiveRoot(string customRoot, string defaultRoot)
        {
            if (!string.IsNullOrWhiteSpace(customRoot))
            {
                try
                {
                    var custom = customRoot.Trim();
                    Directory.CreateDirectory(custom);
                    return Path.GetFullPath(custom);
                }
                catch
                {
                }
            }

            var baseDir = defaultRoot;
            Directory.CreateDirectory(baseDir);
            return Path.GetFullPath(baseDir);
        }

        /// <summary>
        /// Both paths are resolved to full paths and lose trailing separators before a
        /// case-insensitive compare, so "C:\Lib\" and "c:\lib" match. Blank input, or a path that
        /// GetFullPath rejects, gives false instead of an exception.
        /// </summary>
        public static bool IsSamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            try
            {
                var fa = Path.GetFullPath(a).TrimEnd('\\', '/');
                var fb = Path.GetFullPath(b).TrimEnd('\\', '/');
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static LibraryRootSettingsFile Load(string settingsPath)
        {
            if (string.IsNullOrEmpty(settingsPath) || !File.Exists(settingsPath))
            {
                return new LibraryRootSettingsFile();
            }

            try
            {
                var json = File.ReadAllText(settingsPath, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(LibraryRootSettingsFile));
                    // A null from ReadObject and any read or parse error both produce a default
                    // object, so callers never get null back.
                    return (LibraryRootSettingsFile)ser.ReadObject(ms) ?? new LibraryRootSettingsFile();
                }
            }
            catch
            {
                return new LibraryRootSettingsFile();
            }
        }

        public static void Save(string settingsPath, LibraryRootSettingsFile settings, int schemaVersion)
        {
            var dir = Path.GetDirectoryName(settingsPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var data = settings ?? new LibraryRootSettingsFile();
            // These writes change the caller's own settings instance, not a copy. A blank RootPath
            // is stored as null and any other value is trimmed.
            data.SchemaVersion = schemaVersion;
            if (string.IsNullOrWhiteSpace(data.RootPath))
            {
                data.RootPath = null;
            }
            else
            {
                data.RootPath = data.RootPath.Trim();
            }

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(LibraryRootSettingsFile));
                ser.WriteObject(ms, data);
                // The serializer writes UTF-8 bytes into the stream, and they are decoded back to
                // text for File.WriteAllText.
                File.WriteAllText(settingsPath, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        public static void CopyDirectoryIfExists(string src, string dst)
        {
            if (string.IsNullOrWhiteSpace(src) || !Directory.Exists(src))
            {
                return;
            }

            Directory.CreateDirectory(dst);
            // Directories are created before files so that empty subfolders are reproduced too.
            // The relative part comes from cutting src's length off each enumerated path: with src
            // "C:\a", the entry "C:\a\b\c" gives "b\c", which is rebuilt under dst.
            foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                var rel = dir.Substring(src.Length).TrimStart('\\', '/');
                Directory.CreateDirectory(Path.Combine(dst, rel));
            }

            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = file.Substring(src.Length).TrimStart('\\', '/');
                var target = Path.Combine(dst, rel);
                var parent = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Passing true overwrites files already at the target, so repeating the copy
                // refreshes dst.
                File.Copy(file, target, true);
            }
        }

        public static void CopyFileIfExists(string src, string dst)
        {
            if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
            {
                return;
            }

            var parent = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // An existing dst file is overwritten, and its parent folder is created first.
            File.Copy(src, dst, true);
        }
    }
}
