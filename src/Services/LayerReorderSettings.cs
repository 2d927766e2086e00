/*
 * Stores the chosen quick reorder mode as a single integer in a JSON file under roaming
 * application data. LayerReorderSettings maps that integer to a mode. LayerReorderSettingsStore
 * loads it, returning defaults on any failure, and saves it while ignoring write errors.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace EVNERIA.Services
{
    [System.Runtime.Serialization.DataContract]
    internal sealed class LayerReorderSettings
    {
        [System.Runtime.Serialization.DataMember]
        public int QuickModeIndex { get; set; }

        internal LayerReorderQuickMode QuickMode
        {
            get
            {
                // Only index 1 reads as DepthCoordinate; 0 and any other value, including one
                // edited into the file by hand, read as LayerOrder.
                return QuickModeIndex == 1
                    ? LayerReorderQuickMode.DepthCoordinate
                    : LayerReorderQuickMode.LayerOrder;
            }
            set
            {
                // Every mode other than DepthCoordinate is stored as 0 and so reads back as
                // LayerOrder.
                QuickModeIndex = value == LayerReorderQuickMode.DepthCoordinate ? 1 : 0;
            }
        }
    }

    internal static class LayerReorderSettingsStore
    {
        /// <summary>
        /// The path is computed once, when the class is first used.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "layer-reorder.json");

        internal static LayerReorderSettings LoadOrDefault()
        {
            try
            {
                // A missing file returns defaults directly; read, parse and type errors fall
                // through to the catch and also give defaults.
                if (!File.Exists(SettingsPath))
                {
                    return new LayerReorderSettings();
                }

                using (var stream = File.OpenRead(SettingsPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LayerReorderSettings));
                    return serializer.ReadObject(stream) as LayerReorderSettings
                        ?? new LayerReorderSettings();
                }
            }
            catch
            {
                return new LayerReorderSettings();
            }
        }

        internal static void Save(LayerReorderSettings settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // File.Create truncates an existing file, so each save replaces its whole content.
                using (var stream = File.Create(SettingsPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LayerReorderSettings));
                    serializer.WriteObject(stream, settings ?? new LayerReorderSettings());
                }
            }
            catch
            {
                // 静默跳过，不影响主流程。
            }
        }
    }
}
