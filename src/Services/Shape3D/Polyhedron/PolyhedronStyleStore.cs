/*
 * Persists the polyhedron dialog options as JSON in a per-user application data folder, using
 * DataContractJsonSerializer and the PolyhedronStyleFile wrapper. Loading returns normalized
 * defaults when the file is missing or unreadable, and the wrapper's top-level DisplayMode
 * overrides the mode stored inside Dialog. Saving normalizes the options and writes the display
 * mode both at the top level and inside Dialog. SaveMode is a read-modify-write, so the other
 * saved options survive a mode change.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    [DataContract]
    internal sealed class PolyhedronStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 2;

        [DataMember]
        public PolyhedronDisplayMode DisplayMode { get; set; }

        [DataMember]
        public PolyhedronDialogOptions Dialog { get; set; } = new PolyhedronDialogOptions();
    }

    internal static class PolyhedronStyleStore
    {
        private const int CurrentVersion = 2;

        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "polyhedron-style.json");
        }

        public static PolyhedronDialogOptions LoadOrDefault()
        {
            return LoadDialogOrDefault();
        }

        public static PolyhedronDialogOptions LoadDialogOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                return CreateDefaultDialog();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PolyhedronStyleFile));
                    var file = (PolyhedronStyleFile)serializer.ReadObject(ms);
                    // A file whose Dialog is null yields defaults, but its top-level DisplayMode
                    // is still applied afterwards.
                    var dialog = file?.Dialog ?? CreateDefaultDialog();
                    if (file != null)
                    {
                        dialog.DisplayMode = file.DisplayMode;
                    }

                    dialog.Normalize();
                    return dialog;
                }
            }
            catch
            {
                // Any read or parse error, such as a corrupt file, silently gives normalized
                // defaults.
                return CreateDefaultDialog();
            }
        }

        public static void SaveMode(PolyhedronDisplayMode mode)
        {
            // Loading first keeps every saved option except the display mode.
            var dialog = LoadDialogOrDefault();
            dialog.DisplayMode = mode;
            SaveDialog(dialog);
        }

        public static void SaveDialog(PolyhedronDialogOptions options)
        {
            var dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Null options are saved as defaults, and normalization runs on the Clone result
            // rather than on the argument itself.
            var dialog = options?.Clone() ?? CreateDefaultDialog();
            dialog.Normalize();
            var file = new PolyhedronStyleFile
            {
                SchemaVersion = CurrentVersion,
                DisplayMode = dialog.DisplayMode,
                Dialog = dialog
            };

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(PolyhedronStyleFile));
                serializer.WriteObject(ms, file);
                var json = Encoding.UTF8.GetString(ms.ToArray());
                // Unlike loading, directory creation and write failures are not caught and reach
                // the caller.
                File.WriteAllText(GetPath(), json);
            }
        }

        private static PolyhedronDialogOptions CreateDefaultDialog()
        {
            // Defaults are normalized so they match what a successful load returns.
            var dialog = new PolyhedronDialogOptions();
            dialog.Normalize();
            return dialog;
        }
    }
}
