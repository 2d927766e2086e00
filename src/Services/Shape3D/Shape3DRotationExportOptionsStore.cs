/*
 * Persists rotation export settings as JSON in a fixed folder under the user's local application
 * data. Saving copies the options into a private data-contract object and writes it. Loading reads
 * that object back and converts it, clamping every numeric field into a usable range. Failures
 * never reach the caller: a missing, unreadable or malformed file yields fresh defaults, and a
 * failed save is silently dropped.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DRotationExportOptionsStore
    {
        /// <summary>
        /// This is the serialized form of the options. The axis is stored as its integer value
        /// rather than as the enum.
        /// </summary>
        [DataContract]
        private sealed class Dto
        {
            [DataMember] public int Axis { get; set; }
            [DataMember] public float TotalAngleDeg { get; set; }
            [DataMember] public int FrameCount { get; set; }
            [DataMember] public bool CreateSlides { get; set; }
            [DataMember] public bool ExportPngSequence { get; set; }
            [DataMember] public bool ExportGif { get; set; }
            [DataMember] public bool ExportMp4 { get; set; }
            [DataMember] public int PngDpi { get; set; }
            [DataMember] public bool PngTransparentBackground { get; set; }
            [DataMember] public bool ApplyAutoAdvance { get; set; }
            [DataMember] public float AdvanceSeconds { get; set; }

            internal static Dto From(Shape3DRotationExportOptions o)
            {
                return new Dto
                {
                    Axis = (int)o.Axis,
                    TotalAngleDeg = o.TotalAngleDeg,
                    FrameCount = o.FrameCount,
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

            /// <summary>
            /// Turns stored values back into options and replaces out-of-range ones. An axis
            /// outside 0 to 2 becomes 1. A zero angle becomes 360, while negative angles stay. A
            /// frame count below 2 becomes 36, and one above 360 becomes 360. A DPI below 48
            /// becomes 150 and is capped at 600. A non-positive advance becomes 0.08 and is capped
            /// at 5 seconds. For example, FrameCount 500 loads as 360.
            /// </summary>
            internal Shape3DRotationExportOptions ToOptions()
            {
                int axis = Axis;
                if (axis < 0 || axis > 2)
                    axis = 1;
                return new Shape3DRotationExportOptions
                {
                    Axis = (RotationAxis)axis,
                    TotalAngleDeg = TotalAngleDeg == 0f ? 360f : TotalAngleDeg,
                    FrameCount = FrameCount < 2 ? 36 : Math.Min(360, FrameCount),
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

        /// <summary>
        /// The path is rebuilt on every access; Save reads it twice, once for the directory and
        /// once for the file.
        /// </summary>
        private static string StorePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALVOFEN-LORVARA");
                return Path.Combine(dir, "shape3d_rotation_export.json");
            }
        }

        internal static Shape3DRotationExportOptions LoadOrDefault()
        {
            try
            {
                var path = StorePath;
                if (!File.Exists(path))
                    return CreateDefault();

                using (var fs = File.OpenRead(path))
                {
                    // A root object that does not cast to Dto gives null, which also ends in the
                    // defaults.
                    var dto = new DataContractJsonSerializer(typeof(Dto))
                        .ReadObject(fs) as Dto;
                    var loaded = dto?.ToOptions();
                    return loaded ?? CreateDefault();
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        /// <summary>
        /// Null options are ignored. The folder is created when needed, and any existing file is
        /// overwritten because File.Create truncates it.
        /// </summary>
        internal static void Save(Shape3DRotationExportOptions options)
        {
            if (options == null)
                return;
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                using (var fs = File.Create(StorePath))
                {
                    new DataContractJsonSerializer(typeof(Dto))
                        .WriteObject(fs, Dto.From(options));
                }
            }
            catch
            {
            }
        }

        private static Shape3DRotationExportOptions CreateDefault()
        {
            return new Shape3DRotationExportOptions();
        }
    }
}
