/*
 * Holds the helix, render and colour settings, clamps them, derives counts and Office colours from
 * them, and stores them as JSON. Normalize clamps each number into a fixed range, resets an
 * undefined output mode, and rewrites the colour strings through ElementPalette.
 * BackboneSegmentCount and RungStep derive sample counts from turns and densities. The OleRgb
 * properties pack colours as red in the low byte. DnaHelixStyleStore wraps the options in
 * DnaHelixStyleFile under the user's application-data folder. It normalizes what it loads and
 * saves a normalized clone, so options it returns or writes are within range.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Dna
{
    /// <summary>
    /// DataContractJsonSerializer does not run property initializers, so a member missing from a
    /// file loads as 0, false or null. Normalize then raises such numbers to their minimums.
    /// </summary>
    [DataContract]
    internal sealed class DnaHelixOptions
    {
        [DataMember]
        public DnaHelixOutputMode OutputMode { get; set; } = DnaHelixOutputMode.EditablePlusOfflineRender;

        [DataMember]
        public float RenderWidthCm { get; set; } = 14f;

        /// <summary>仅「离线渲染」路径；可编辑模型侧忽略。</summary>
        [DataMember]
        public bool UsePathTrace { get; set; }

        [DataMember]
        public float Turns { get; set; } = 2f;

        [DataMember]
        public float PitchPerTurnPt { get; set; } = 80f;

        [DataMember]
        public float HelixRadiusPt { get; set; } = 30f;

        [DataMember]
        public float BackboneDensity { get; set; } = 1f;

        [DataMember]
        public float RungDensity { get; set; } = 0.05f;

        [DataMember]
        public float BackboneRodPt { get; set; } = 3f;

        [DataMember]
        public float RungRodPt { get; set; } = 2f;

        [DataMember]
        public bool Clockwise { get; set; } = true;

        [DataMember]
        public bool GroupAfter { get; set; } = true;

        [DataMember]
        public bool ApplyIsometricView { get; set; } = true;

        [DataMember]
        public bool ReorderLayers { get; set; } = true;

        [DataMember]
        public string Strand1ColorHex { get; set; } = "#9333EA";

        [DataMember]
        public string Strand2ColorHex { get; set; } = "#EAB308";

        [DataMember]
        public string RungColorHex { get; set; } = "#94A3B8";

        internal void Normalize()
        {
            // Enum.IsDefined catches integers read into the enum that match no member.
            if (!Enum.IsDefined(typeof(DnaHelixOutputMode), OutputMode))
            {
                OutputMode = DnaHelixOutputMode.EditablePlusOfflineRender;
            }

            // Each Max/Min pair clamps into [min, max]; for example, a width of 40 cm becomes 28.
            RenderWidthCm = Math.Max(4f, Math.Min(28f, RenderWidthCm));
            Turns = Math.Max(0.5f, Math.Min(12f, Turns));
            PitchPerTurnPt = Math.Max(12f, Math.Min(400f, PitchPerTurnPt));
            HelixRadiusPt = Math.Max(4f, Math.Min(200f, HelixRadiusPt));
            BackboneDensity = Math.Max(0.25f, Math.Min(4f, BackboneDensity));
            RungDensity = Math.Max(0.02f, Math.Min(1f, RungDensity));
            BackboneRodPt = Math.Max(0.8f, Math.Min(20f, BackboneRodPt));
            RungRodPt = Math.Max(0.6f, Math.Min(16f, RungRodPt));
            Strand1ColorHex = NormalizeHex(Strand1ColorHex, "#9333EA");
            Strand2ColorHex = NormalizeHex(Strand2ColorHex, "#EAB308");
            RungColorHex = NormalizeHex(RungColorHex, "#94A3B8");
        }

        /// <summary>
        /// For 2 turns at density 1, the count is round(72) = 72. For 0.5 turns at density 0.25, it
        /// is round(4.5) = 4 under banker's rounding, which is raised to the floor of 24.
        /// </summary>
        internal int BackboneSegmentCount =>
            Math.Max(24, (int)Math.Round(Turns * 36f * BackboneDensity));

        /// <summary>
        /// For 72 segments at density 0.05, the step is round(3.6) = 4. Very low densities are
        /// raised to a step of 2.
        /// </summary>
        internal int RungStep =>
            Math.Max(2, (int)Math.Round(BackboneSegmentCount * RungDensity));

        internal int Strand1OleRgb => HexToOle(Strand1ColorHex, 0xEA3393);

        internal int Strand2OleRgb => HexToOle(Strand2ColorHex, 0x08B3EA);

        internal int RungOleRgb => HexToOle(RungColorHex, 0xB8A394);

        /// <summary>
        /// Copies every DataMember property by hand. A property not listed here falls back to its
        /// initializer in the clone, which affects both Save and GenerateOnSlide, since both work
        /// on clones.
        /// </summary>
        internal DnaHelixOptions Clone()
        {
            return new DnaHelixOptions
            {
                OutputMode = OutputMode,
                RenderWidthCm = RenderWidthCm,
                UsePathTrace = UsePathTrace,
                Turns = Turns,
                PitchPerTurnPt = PitchPerTurnPt,
                HelixRadiusPt = HelixRadiusPt,
                BackboneDensity = BackboneDensity,
                RungDensity = RungDensity,
                BackboneRodPt = BackboneRodPt,
                RungRodPt = RungRodPt,
                Clockwise = Clockwise,
                GroupAfter = GroupAfter,
                ApplyIsometricView = ApplyIsometricView,
                ReorderLayers = ReorderLayers,
                Strand1ColorHex = Strand1ColorHex,
                Strand2ColorHex = Strand2ColorHex,
                RungColorHex = RungColorHex,
            };
        }

        private static string NormalizeHex(string hex, string fallback)
        {
            // The string is parsed and formatted again, so the stored value takes ColorToHex's
            // form.
            return ElementPalette.ColorToHex(ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray));
        }

        private static int HexToOle(string hex, int fallbackOle)
        {
            try
            {
                var c = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                // Packs as 0x00BBGGRR, the layout Office colour properties use. For example, R =
                // 0x12, G = 0x34, B = 0x56 gives 0x563412.
                return c.R | (c.G << 8) | (c.B << 16);
            }
            catch
            {
                return fallbackOle;
            }
        }
    }

    [DataContract]
    internal sealed class DnaHelixStyleFile
    {
        /// <summary>
        /// Written as CurrentVersion on save; LoadOrDefault does not check it.
        /// </summary>
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public DnaHelixOptions Options { get; set; } = new DnaHelixOptions();
    }

    internal static class DnaHelixStyleStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            // Environment.SpecialFolder.ApplicationData resolves to the per-user roaming
            // application-data folder.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "ALVOFEN-LORVARA", "dna-helix-style.json");
        }

        public static DnaHelixOptions LoadOrDefault()
        {
            string path = GetPath();
            // A missing file, and any read or parse error below, both yield normalized defaults,
            // so loading never throws.
            if (!File.Exists(path))
            {
                return CreateDefault();
            }

            try
            {
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DnaHelixStyleFile));
                    var file = (DnaHelixStyleFile)ser.ReadObject(ms);
                    // An empty or null `Options` in the file also falls back to defaults.
                    DnaHelixOptions opt = file?.Options ?? CreateDefault();
                    opt.Normalize();
                    return opt;
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        public static void Save(DnaHelixOptions options)
        {
            string path = GetPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(dir);
            }

            DnaHelixOptions opt = options?.Clone() ?? CreateDefault();
            opt.Normalize();
            var file = new DnaHelixStyleFile { SchemaVersion = CurrentVersion, Options = opt };
            using (var ms = new MemoryStream())
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DnaHelixStyleFile));
                ser.WriteObject(ms, file);
                // The serializer writes UTF-8 JSON, which is decoded and written as text,
                // overwriting any previous file. Save has no catch, so I/O errors reach the
                // caller.
                File.WriteAllText(path, System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private static DnaHelixOptions CreateDefault()
        {
            var o = new DnaHelixOptions();
            o.Normalize();
            return o;
        }
    }
}
