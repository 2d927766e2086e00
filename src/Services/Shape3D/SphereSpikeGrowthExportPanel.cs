/*
 * Holds the settings for a sphere spike-growth export and keeps them between sessions as a JSON
 * file. SphereSpikeGrowthExportOptionsStore writes the options through a private Dto that stores
 * the mode as an int, and reading goes back through that Dto, which clamps every numeric value
 * into a fixed range. Any failure while loading yields a fresh set of defaults, and save errors
 * are swallowed. SphereSpikeGrowthExportResult carries the counts and output paths that an export
 * reports back.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// The property initializers are the defaults used whenever no stored settings can be read.
    /// </summary>
    internal sealed class SphereSpikeGrowthExportOptions
    {
        public SphereSpikeGrowthMode Mode { get; set; }
        /// <summary>
        /// Values read back from disk are clamped to 1–50.
        /// </summary>
        public int SpikesPerFrame { get; set; } = 1;
        public bool StartFromEmpty { get; set; } = true;
        /// <summary>
        /// On load, values below 2 become 24 and values above 360 are capped at 360.
        /// </summary>
        public int ElongateFrameCount { get; set; } = 24;
        /// <summary>初始长度百分比（相对满长度），0–100。</summary>
        public float StartLengthPercent { get; set; } = 5f;
        /// <summary>末尾长度百分比（相对满长度），100 为满长度，100–300 为超长。</summary>
        public float EndLengthPercent { get; set; } = 100f;

        public bool RestoreVisibility { get; set; } = true;

        public bool CreateSlides { get; set; } = true;
        public bool ExportPngSequence { get; set; }
        public bool ExportGif { get; set; }
        public bool ExportMp4 { get; set; }

        /// <summary>
        /// On load, values below 48 reset to 150 and values above 600 are capped at 600.
        /// </summary>
        public int PngDpi { get; set; } = 150;
        public bool PngTransparentBackground { get; set; }

        public bool ApplyAutoAdvance { get; set; } = true;
        /// <summary>
        /// On load, zero or negative values become 0.08 and values above 5 are capped at 5.
        /// </summary>
        public float AdvanceSeconds { get; set; } = 0.08f;
    }

    internal static class SphereSpikeGrowthExportOptionsStore
    {
        /// <summary>
        /// Recomputed on each access; the file sits in a fixed subfolder of the per-user local
        /// application data folder.
        /// </summary>
        private static string StorePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ALVOFEN-LORVARA",
                "sphere_spike_growth_export.json");

        /// <summary>
        /// A missing file, malformed JSON, a read error or a result that is not a Dto all yield new
        /// default options; a successful read still passes through ToOptions, so loaded values are
        /// always clamped.
        /// </summary>
        internal static SphereSpikeGrowthExportOptions LoadOrDefault()
        {
            try
            {
                if (!File.Exists(StorePath))
                    return new SphereSpikeGrowthExportOptions();
                using (var fs = File.OpenRead(StorePath))
                {
                    var ser = new DataContractJsonSerializer(typeof(Dto));
                    var dto = ser.ReadObject(fs) as Dto;
                    return dto?.ToOptions() ?? new SphereSpikeGrowthExportOptions();
                }
            }
            catch
            {
                return new SphereSpikeGrowthExportOptions();
            }
        }

        /// <summary>
        /// A null argument is ignored; File.Create replaces any existing file, and every exception
        /// is swallowed, so the caller gets no signal when the settings were not written.
        /// </summary>
        internal static void Save(SphereSpikeGrowthExportOptions options)
        {
            if (options == null)
                return;
            try
            {
                // The folder is created first, because File.Create fails when the directory does
                // not exist.
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                using (var fs = File.Create(StorePath))
                {
                    var ser = new DataContractJsonSerializer(typeof(Dto));
                    ser.WriteObject(fs, Dto.From(options));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The property names become the JSON keys. DataContractJsonSerializer leaves a missing key
        /// at 0 or false, so an older file without StartFromEmpty loads it as false rather than the
        /// true default, while numeric zeros are repaired by ToOptions.
        /// </summary>
        [DataContract]
        private sealed class Dto
        {
            [DataMember]
            public int Mode { get; set; }
            [DataMember]
            public int SpikesPerFrame { get; set; }
            [DataMember]
            public bool StartFromEmpty { get; set; }
            [DataMember]
            public int ElongateFrameCount { get; set; }
            [DataMember]
            public float StartLengthPercent { get; set; }
            [DataMember]
            public float EndLengthPercent { get; set; }
            [DataMember]
            public bool RestoreVisibility { get; set; }
            [DataMember]
            public bool CreateSlides { get; set; }
            [DataMember]
            public bool ExportPngSequence { get; set; }
            [DataMember]
            public bool ExportGif { get; set; }
            [DataMember]
            public bool ExportMp4 { get; set; }
            [DataMember]
            public int PngDpi { get; set; }
            [DataMember]
            public bool PngTransparentBackground { get; set; }
            [DataMember]
            public bool ApplyAutoAdvance { get; set; }
            [DataMember]
            public float AdvanceSeconds { get; set; }

            /// <summary>
            /// Values are copied as they are; all range checks happen only when reading back.
            /// </summary>
            internal static Dto From(SphereSpikeGrowthExportOptions o)
            {
                return new Dto
                {
                    Mode = (int)o.Mode,
                    SpikesPerFrame = o.SpikesPerFrame,
                    StartFromEmpty = o.StartFromEmpty,
                    ElongateFrameCount = o.ElongateFrameCount,
                    StartLengthPercent = o.StartLengthPercent,
                    EndLengthPercent = o.EndLengthPercent,
                    RestoreVisibility = o.RestoreVisibility,
                    CreateSlides = o.CreateSlides,
                    ExportPngSequence = o.ExportPngSequence,
                    ExportGif = o.ExportGif,
                    ExportMp4 = o.ExportMp4,
                    PngDpi = o.PngDpi,
                    PngTransparentBackground = o.PngTransparentBackground,
                    ApplyAutoAdvance = o.ApplyAutoAdvance,
                    AdvanceSeconds = o.AdvanceSeconds
                };
            }

            internal SphereSpikeGrowthExportOptions ToOptions()
            {
                // Any stored Mode other than Elongate or RadialFade, including unknown
                // numbers, becomes Appear.
                var mode = (SphereSpikeGrowthMode)(Mode == (int)SphereSpikeGrowthMode.Elongate
                    ? (int)SphereSpikeGrowthMode.Elongate
                    : Mode == (int)SphereSpikeGrowthMode.RadialFade
                        ? (int)SphereSpikeGrowthMode.RadialFade
                        : (int)SphereSpikeGrowthMode.Appear);
                // A zero or negative start becomes 5 and values above 100 are capped at 100.
                var start = StartLengthPercent <= 0f ? 5f : Math.Min(100f, StartLengthPercent);
                // A zero or negative end becomes 100 and values above 300 are capped at 300.
                var end = EndLengthPercent <= 0f ? 100f : Math.Min(300f, EndLengthPercent);
                // Keeps the end length at or above the start: a stored start of 150 and end of 80
                // gives a start of 100 and then an end raised to 100.
                if (end < start)
                    end = start;
                return new SphereSpikeGrowthExportOptions
                {
                    Mode = mode,
                    SpikesPerFrame = SpikesPerFrame < 1 ? 1 : Math.Min(50, SpikesPerFrame),
                    StartFromEmpty = StartFromEmpty,
                    ElongateFrameCount = ElongateFrameCount < 2 ? 24 : Math.Min(360, ElongateFrameCount),
                    StartLengthPercent = start,
                    EndLengthPercent = end,
                    RestoreVisibility = RestoreVisibility,
                    CreateSlides = CreateSlides,
                    ExportPngSequence = ExportPngSequence,
                    ExportGif = ExportGif,
                    ExportMp4 = ExportMp4,
                    PngDpi = PngDpi < 48 ? 150 : Math.Min(600, PngDpi),
                    PngTransparentBackground = PngTransparentBackground,
                    ApplyAutoAdvance = ApplyAutoAdvance,
                    AdvanceSeconds = AdvanceSeconds <= 0f ? 0.08f : Math.Min(5f, AdvanceSeconds)
                };
            }
        }
    }

    /// <summary>
    /// Filled by an export to report how many frames, spikes and slides it produced and where the
    /// PNG folder, GIF and MP4 were written.
    /// </summary>
    internal sealed class SphereSpikeGrowthExportResult
    {
        public int FrameCount { get; set; }
        public int SpikeCount { get; set; }
        public int SlideCount { get; set; }
        public string PngFolder { get; set; }
        public string GifPath { get; set; }
        public string Mp4Path { get; set; }
    }
}
