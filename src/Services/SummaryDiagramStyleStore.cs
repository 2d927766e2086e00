/*
 * Stores SummaryDiagramOptions as JSON in a fixed folder under the user's roaming application
 * data, inside a SummaryDiagramStyleFile that also records a schema version and a layout preset
 * version. LoadOrDefault reads the file and, if either version is older than current, resets the
 * layout to factory values, normalizes the layers and writes the file back. Save writes the whole
 * options object. The palette and scheme savers read the stored options without this migration,
 * change only the color fields and write them back. Every write goes through SaveInternal, which
 * always stamps the current version numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>
    /// This is the object written to disk; its two version numbers let LoadOrDefault decide whether
    /// the stored layout must be reset.
    /// </summary>
    [DataContract]
    internal sealed class SummaryDiagramStyleFile
    {
        /// <summary>
        /// DataContractJsonSerializer does not run constructors or initializers when reading, so a
        /// file without SchemaVersion loads it as 0 and is treated as outdated.
        /// </summary>
        [DataMember]
        public int SchemaVersion { get; set; } = 4;

        [DataMember]
        public int LayoutPresetVersion { get; set; }

        [DataMember]
        public SummaryDiagramOptions Options { get; set; } = new SummaryDiagramOptions();
    }

    internal static class SummaryDiagramStyleStore
    {
        /// <summary>
        /// Raising this resets the layers of every stored file once, even when its schema version
        /// is current.
        /// </summary>
        internal const int CurrentLayoutPresetVersion = 1;

        private const int CurrentVersion = 4;

        public static string GetPath()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(dir, "ALVOFEN-LORVARA", "summary-diagram-style.json");
        }

        public static SummaryDiagramOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var ser = new DataContractJsonSerializer(typeof(SummaryDiagramStyleFile));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var file = (SummaryDiagramStyleFile)ser.ReadObject(ms);
                    var opt = file?.Options ?? CreateDefault();
                    var needResave = false;
                    // A null file or a SchemaVersion below 4 (for example 3) triggers the reset.
                    // Otherwise a LayoutPresetVersion below 1 does, including the 0 read from a
                    // file that lacks that member.
                    if (file == null || file.SchemaVersion < CurrentVersion)
                    {
                        ApplyFactoryLayoutDefaults(opt);
                        needResave = true;
                    }
                    else if (file.LayoutPresetVersion < CurrentLayoutPresetVersion)
                    {
                        ApplyFactoryLayoutDefaults(opt);
                        needResave = true;
                    }

                    opt.NormalizeLayers();
                    // SaveInternal can throw here, and the catch below then returns defaults in
                    // place of the options just loaded.
                    if (needResave)
                        SaveInternal(opt, CurrentVersion, CurrentLayoutPresetVersion);
                    return opt;
                }
            }
            catch
            {
                // Any read, parse or write error yields defaults and leaves the file as it is.
                return CreateDefault();
            }
        }

        public static void Save(SummaryDiagramOptions options)
        {
            // Null options are saved as defaults.
            var opt = options?.Clone() ?? CreateDefault();
            opt.NormalizeLayers();
            SaveInternal(opt, CurrentVersion, CurrentLayoutPresetVersion);
        }

        /// <summary>只改持久化的展示源/自定义色。</summary>
        internal static void SavePaletteOnly(SummaryDiagramColorScheme scheme, IList<string> customHex)
        {
            SummaryDiagramOptions opt;
            // Layout values come from LoadOptionsFromDisk without migration, so they stay as
            // stored. An unreadable file is overwritten with defaults plus the new colors.
            if (!File.Exists(GetPath()))
                opt = CreateDefault();
            else
                opt = LoadOptionsFromDisk() ?? CreateDefault();
            opt.ColorScheme = scheme;
            // The caller's list is copied, so later changes to it do not reach the saved options;
            // null is stored as null.
            opt.CustomPaletteHex = customHex != null ? new List<string>(customHex) : null;
            opt.NormalizeLayers();
            SaveInternal(opt, CurrentVersion, CurrentLayoutPresetVersion);
        }

        /// <summary>仅持久化展示源。</summary>
        internal static void SaveColorSchemeOnly(SummaryDiagramColorScheme scheme)
        {
            SummaryDiagramOptions opt;
            if (!File.Exists(GetPath()))
                opt = CreateDefault();
            else
                opt = LoadOptionsFromDisk() ?? CreateDefault();
            // Works like SavePaletteOnly but keeps CustomPaletteHex as stored.
            opt.ColorScheme = scheme;
            opt.NormalizeLayers();
            SaveInternal(opt, CurrentVersion, CurrentLayoutPresetVersion);
        }

        /// <summary>
        /// Returns null for a missing file, invalid JSON or absent Options, and each caller then
        /// falls back to defaults.
        /// </summary>
        private static SummaryDiagramOptions LoadOptionsFromDisk()
        {
            try
            {
                var path = GetPath();
                var json = File.ReadAllText(path, Encoding.UTF8);
                var ser = new DataContractJsonSerializer(typeof(SummaryDiagramStyleFile));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var file = (SummaryDiagramStyleFile)ser.ReadObject(ms);
                    return file?.Options;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void SaveInternal(SummaryDiagramOptions opt, int schemaVersion, int layoutPresetVersion)
        {
            // Creates the folder on the first save. The JSON is built in memory first and then
            // written with a single WriteAllText call.
            var dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var file = new SummaryDiagramStyleFile { SchemaVersion = schemaVersion, LayoutPresetVersion = layoutPresetVersion, Options = opt };
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(SummaryDiagramStyleFile));
                ser.WriteObject(ms, file);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// Does nothing for null. Resets only the sector gap and each layer's divisions and
        /// thickness; layer count, hole size, rotation, diameter and colors keep their values.
        /// </summary>
        internal static void ApplyFactoryLayoutDefaults(SummaryDiagramOptions opt)
        {
            if (opt == null) return;
            opt.SectorGapPt = 1f;
            opt.NormalizeLayers();
            for (var i = 0; i < opt.Layers.Count; i++)
            {
                opt.Layers[i].Divisions = 6;
                opt.Layers[i].ThicknessPct = 50;
            }
            opt.NormalizeLayers();
        }

        private static SummaryDiagramOptions CreateDefault()
        {
            var opt = new SummaryDiagramOptions
            {
                LayerCount = 2,
                CenterHolePct = 15,
                SectorGapPt = 1f,
                OverallRotationDeg = 0,
                DiameterCm = 12f,
                ColorScheme = SummaryDiagramColorScheme.MorandiPairs,
                GroupAfterGenerate = true,
                Layers = new List<SummaryDiagramLayerOptions>()
            };
            // Adds two identical layers, each with 6 divisions, 50% thickness and no angle offset.
            for (var i = 0; i < opt.LayerCount; i++)
                opt.Layers.Add(new SummaryDiagramLayerOptions { Divisions = 6, ThicknessPct = 50, AngleOffsetDeg = 0 });
            opt.NormalizeLayers();
            return opt;
        }
    }
}
