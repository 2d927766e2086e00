/*
 * Finds the Tesseract deployment files under a plugin directory, checks that they are usable, and
 * builds diagnostic text for failed OCR. Every path is first turned into a full path. The tessdata
 * folder is found by checking the given folder itself and then a short ordered list of candidate
 * folders. Engine creation sets the process-wide TESSDATA_PREFIX variable to the resolved folder,
 * tries LstmOnly and then Default, and retries once with the variable cleared. The self-test wraps
 * engine creation in a scope that points the process DLL search directory at the x64 or x86
 * subfolder, then restores TESSDATA_PREFIX to its earlier value.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Tesseract;

namespace EVNERIA.Services
{
    /// <summary>Tesseract path normalization, resource existence checks, and troubleshooting text used when OCR fails.</summary>
    internal static class SemTesseractDeploymentHelper
    {
        /// <summary>
        /// File names looked for by AreNativeRuntimeDllsPresent inside the x64 or x86 subfolder of
        /// the plugin root.
        /// </summary>
        private const string NativeTessDll = "tesseract50.dll";
        private const string NativeLeptDll = "leptonica-1.82.0.dll";

        /// <summary>Returns x64 or x86 based on the current process bitness.</summary>
        public static string NativeBitnessSubfolder =>
            Environment.Is64BitProcess ? "x64" : "x86";

        /// <summary>
        /// Both DLLs must exist under root\x64 or root\x86, chosen by process bitness. For example,
        /// a 64-bit process with root C:\P checks C:\P\x64\tesseract50.dll. Returns false for null
        /// or whitespace input.
        /// </summary>
        public static bool AreNativeRuntimeDllsPresent(string pluginDirectory)
        {
            var root = NormalizeDirectory(pluginDirectory);
            if (string.IsNullOrEmpty(root)) return false;
            var folder = NativeBitnessSubfolder;
            var tess = System.IO.Path.Combine(root, folder, NativeTessDll);
            var lept = System.IO.Path.Combine(root, folder, NativeLeptDll);
            return System.IO.File.Exists(tess) && System.IO.File.Exists(lept);
        }

        /// <summary>
        /// Returns the tessdata folder that contains eng.traineddata.
        /// Accepts either the plugin root or tessdata folder itself.
        /// If neither is found, returns the direct tessdata path for downstream messaging.
        /// </summary>
        public static string ResolveTessDataDirectory(string path)
        {
            // Blank input gives null, which callers treat as a path that cannot be normalized.
            var normalized = NormalizeDirectory(path);
            if (string.IsNullOrEmpty(normalized)) return null;
            // A direct hit covers a caller that passes the tessdata folder itself.
            if (System.IO.File.Exists(System.IO.Path.Combine(normalized, "eng.traineddata")))
                return normalized;

            foreach (var candidate in EnumerateTessDataCandidates(normalized))
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(candidate, "eng.traineddata")))
                    return candidate;
            }

            // This fallback may not exist on disk. The result is therefore non-null for any
            // non-blank input, and callers must check that the file exists themselves.
            return System.IO.Path.Combine(normalized, "tessdata");
        }

        /// <summary>Full expected path to eng.traineddata. Returns null only when path cannot be normalized.</summary>
        public static string GetExpectedEngTrainedDataPath(string pluginDirectory)
        {
            // Null only for blank input, because ResolveTessDataDirectory returns a non-null
            // fallback otherwise.
            var td = ResolveTessDataDirectory(pluginDirectory);
            return string.IsNullOrEmpty(td) ? null : System.IO.Path.Combine(td, "eng.traineddata");
        }

        /// <summary>True when the language data file exists and both native runtime DLLs are present.</summary>
        public static bool IsTesseractDeploymentReady(string pluginDirectory)
        {
            var root = NormalizeDirectory(pluginDirectory);
            if (string.IsNullOrEmpty(root))
                return false;
            var expected = GetExpectedEngTrainedDataPath(root);
            return !string.IsNullOrEmpty(expected)
                   && System.IO.File.Exists(expected)
                   && AreNativeRuntimeDllsPresent(root);
        }

        /// <summary>Text shown in the UI and failure logs.</summary>
        public static string BuildPathDiagnosticsBlock(string pluginDirectory)
        {
            // For blank input this is null, and so are resolvedTd and pathEng. The branch below
            // then builds the relative path tessdata\eng.traineddata.
            var tab = NormalizeDirectory(pluginDirectory);
            var resolvedTd = ResolveTessDataDirectory(tab);
            var pathEng = GetExpectedEngTrainedDataPath(tab);
            if (pathEng == null)
            {
                pathEng = System.IO.Path.Combine(tab ?? string.Empty, "tessdata", "eng.traineddata");
            }

            var sb = new StringBuilder(768);
            sb.Append("PowerPoint actual plugin directory:").AppendLine();
            sb.Append(tab ?? "(unknown)").AppendLine();
            sb.Append("Native DLL lookup directory:").AppendLine();
            sb.Append(tab ?? "(unknown)").AppendLine();
            sb.Append("Resolved tessdata directory:").AppendLine();
            sb.Append(resolvedTd ?? "(unknown)").AppendLine();
            sb.Append("Expected eng.traineddata path:").AppendLine();
            sb.Append(pathEng).AppendLine();
            sb.Append("Tessdata candidate directories checked:").AppendLine();
            // Lists the same ordered candidates that resolution checks. For blank input the list
            // is empty.
            foreach (var candidate in EnumerateTessDataCandidates(tab))
            {
                sb.Append(" - ").Append(candidate).AppendLine();
            }
            sb.Append("Windows OCR is still used as a fallback when Tesseract cannot initialize.").AppendLine();
            sb.AppendLine();
            // The self-test really creates an engine, so building this text can load native DLLs
            // and briefly change process-wide state.
            sb.Append(BuildTesseractSelfTestReport(tab));
            return sb.ToString();
        }

        private static string BuildTesseractSelfTestReport(string pluginDirectory)
        {
            var root = NormalizeDirectory(pluginDirectory);
            if (string.IsNullOrEmpty(root))
                return "[Tesseract self-test] Plugin directory is unknown.";

            var tessDataDir = ResolveTessDataDirectory(root);
            var engPath = GetExpectedEngTrainedDataPath(root);
            // Checks run in this order: language file, native DLLs, file size, engine creation.
            // The first check that fails returns its message.
            if (string.IsNullOrEmpty(engPath) || !File.Exists(engPath))
                return "[Tesseract self-test] eng.traineddata was not found in the candidate directories.";
            if (!AreNativeRuntimeDllsPresent(root))
                return "[Tesseract self-test] Native runtime DLLs were not found under " + NativeBitnessSubfolder + ".";

            var engInfo = new FileInfo(engPath);
            if (engInfo.Length < 1_000_000) // eng.traineddata is normally much larger than 1 MB
                return "[Tesseract self-test] eng.traineddata looks incomplete (smaller than 1 MB).";

            // Saved because engine creation leaves TESSDATA_PREFIX changed when it succeeds. The
            // finally block restores it, so the self-test does not alter the process environment.
            var previousPrefix = Environment.GetEnvironmentVariable("TESSDATA_PREFIX", EnvironmentVariableTarget.Process);
            try
            {
                // The nested using blocks dispose the engine before the DLL search directory is
                // reset.
                using (SemTesseractNativeLoader.WithNativeDllSearchPath(root))
                {
                    using (var engine = CreateTesseractEngineWithEnvironmentFallbacks(tessDataDir))
                    {
                        // Engine can be created successfully.
                    }
                }

                return "[Tesseract self-test] Native DLLs and eng.traineddata can initialize successfully in the current environment.";
            }
            catch (Exception ex)
            {
                var message = ex.Message ?? string.Empty;
                // Keeps at most 240 characters and adds "...". For example, a 300-character
                // message becomes 243 characters.
                if (message.Length > 240)
                    message = message.Substring(0, 240) + "...";
                return "[Tesseract self-test] Engine initialization failed: " + message;
            }
            finally
            {
                RestoreTessDataPrefixForThisProcess(previousPrefix);
            }
        }

        /// <summary>
        /// Any exception from the LstmOnly attempt is swallowed. If Default also throws, that
        /// exception reaches the caller.
        /// </summary>
        private static TesseractEngine NewTesseractEngineLstmOrDefault(string tessDataDirectory)
        {
            try
            {
                return new TesseractEngine(tessDataDirectory, "eng", Tesseract.EngineMode.LstmOnly);
            }
            catch
            {
                return new TesseractEngine(tessDataDirectory, "eng", Tesseract.EngineMode.Default);
            }
        }

        /// <summary>
        /// Initializes Tesseract (tries LstmOnly, then Default if that fails).
        /// If the first attempt fails, retries once with TESSDATA_PREFIX cleared.
        /// </summary>
        public static TesseractEngine CreateTesseractEngineWithEnvironmentFallbacks(string tessDataDirectory)
        {
            // Resolving again lets callers pass either the plugin root or the tessdata folder. The
            // result is non-null for non-blank input, so this check only catches blank input. A
            // missing language file is caught by the next check, which reports its path.
            var resolved = ResolveTessDataDirectory(tessDataDirectory);
            if (string.IsNullOrEmpty(resolved))
                throw new DirectoryNotFoundException("No valid tessdata directory could be resolved.");

            var engFile = System.IO.Path.Combine(resolved, "eng.traineddata");
            if (!System.IO.File.Exists(engFile))
                throw new FileNotFoundException("eng.traineddata was not found.", engFile);

            // The backup is restored only when both attempts fail. On success the variable stays
            // set to the resolved folder after the first attempt, or stays cleared after the
            // retry.
            var processTessPrefixBackup = Environment.GetEnvironmentVariable("TESSDATA_PREFIX", EnvironmentVariableTarget.Process);
            try
            {
                ApplyTessDataPrefixForThisProcess(resolved);
                return NewTesseractEngineLstmOrDefault(resolved);
            }
            catch
            {
                try
                {
                    // The retry differs only in the missing variable. The resolved folder is still
                    // passed to the engine explicitly.
                    Environment.SetEnvironmentVariable("TESSDATA_PREFIX", null, EnvironmentVariableTarget.Process);
                    return NewTesseractEngineLstmOrDefault(resolved);
                }
                catch
                {
                    RestoreTessDataPrefixForThisProcess(processTessPrefixBackup);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when there is nothing to report, for example when the file exists and the
        /// message is blank. When both parts are present they are separated by a blank line.
        /// </summary>
        public static string BuildErrorHints(bool engDataExists, string tesseractEngineExceptionMessage)
        {
            var sb = new StringBuilder();
            if (!engDataExists)
            {
                sb.Append("eng.traineddata was not found in the resolved tessdata directory. " +
                          "Tesseract OCR fallback is unavailable, but Windows OCR can still work.").AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(tesseractEngineExceptionMessage))
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.Append(tesseractEngineExceptionMessage.Trim());
            }

            // Trim removes the trailing newline left after the first part when no message follows.
            var text = sb.ToString().Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Stores the resolved folder, which may be a non-existent fallback path. Blank input
        /// resolves to null, and setting null removes the variable.
        /// </summary>
        public static void ApplyTessDataPrefixForThisProcess(string tessDataDirectory)
        {
            var resolved = ResolveTessDataDirectory(tessDataDirectory);
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", resolved, EnvironmentVariableTarget.Process);
        }

        /// <summary>
        /// Passing null deletes the variable, which matches a previous state in which it was unset.
        /// </summary>
        public static void RestoreTessDataPrefixForThisProcess(string previousProcessValue)
        {
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", previousProcessValue, EnvironmentVariableTarget.Process);
        }

        private static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // Relative paths are resolved against the current working directory.
            return System.IO.Path.GetFullPath(path);
        }

        /// <summary>
        /// A lazy iterator. Order matters because ResolveTessDataDirectory returns the first
        /// candidate that holds eng.traineddata.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> EnumerateTessDataCandidates(string root)
        {
            string normalized = NormalizeDirectory(root);
            if (string.IsNullOrEmpty(normalized))
                yield break;

            // A root already named tessdata, compared case-insensitively, is the only candidate.
            // For example, C:\P\TessData yields just that folder.
            if (string.Equals(System.IO.Path.GetFileName(normalized), "tessdata", StringComparison.OrdinalIgnoreCase))
            {
                yield return normalized;
                yield break;
            }

            // Yielded whether or not the folder exists. Data\tessdata below is offered only when
            // Data exists.
            yield return System.IO.Path.Combine(normalized, "tessdata");

            var dataDir = System.IO.Path.Combine(normalized, "Data");
            if (System.IO.Directory.Exists(dataDir))
                yield return System.IO.Path.Combine(dataDir, "tessdata");
        }
    }

    /// <summary>
    /// Changes the process-wide DLL search directory so that native libraries and their
    /// dependencies can be found in the bitness subfolder.
    /// </summary>
    internal static class SemTesseractNativeLoader
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Returns a do-nothing scope, not an exception, when the root is blank or the x64 or x86
        /// folder is missing.
        /// </summary>
        public static IDisposable WithNativeDllSearchPath(string pluginRootDirectory)
        {
            if (string.IsNullOrEmpty(pluginRootDirectory))
                return NoopScope.Instance;

            var bitness = Environment.Is64BitProcess ? "x64" : "x86";
            var nativeFolder = System.IO.Path.Combine(System.IO.Path.GetFullPath(pluginRootDirectory), bitness);
            if (!System.IO.Directory.Exists(nativeFolder))
                return NoopScope.Instance;

            return new DllPathScope(nativeFolder);
        }

        private sealed class DllPathScope : IDisposable
        {
            private bool _disposed;

            public DllPathScope(string path)
            {
                // The return value of SetDllDirectory is ignored, so a failed call goes
                // unreported.
                SetDllDirectory(path);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                // Null returns the search order to the system default rather than to any earlier
                // custom directory. The _disposed flag makes repeated Dispose calls harmless.
                SetDllDirectory(null);
                _disposed = true;
            }
        }

        private sealed class NoopScope : IDisposable
        {
            /// <summary>
            /// One shared instance is enough because the scope holds no state.
            /// </summary>
            public static readonly NoopScope Instance = new NoopScope();

            public void Dispose()
            {
            }
        }
    }
}
