/*
 * Holds settings for three-dimensional arrays, spherical distribution and a distribution field,
 * with defaults from property initializers, and keeps them as one JSON file in the per-user
 * roaming application-data folder. LoadOrDefault returns a new default instance when the file is
 * missing or cannot be read or parsed. Save writes the file, creating its folder first. The field
 * members convert to and from ShapeFieldDomainOptions, and Clone copies every serialized member.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>三维阵列与球面分布预设，以 JSON 文件持久化。</summary>
    [DataContract]
    internal sealed class Shape3DArrayOptions
    {
        [DataMember]
        public int Scale { get; set; } = 2;

        [DataMember]
        public int CountX { get; set; } = 2;

        [DataMember]
        public int CountY { get; set; } = 2;

        [DataMember]
        public int CountZ { get; set; } = 2;

        [DataMember]
        public double SpacingXScale { get; set; } = 1;

        [DataMember]
        public double SpacingYScale { get; set; } = 1;

        [DataMember]
        public float DepthPt { get; set; } = 10;

        [DataMember]
        public float VerticalShiftPt { get; set; }

        [DataMember]
        public bool GroupAfter { get; set; } = true;

        [DataMember]
        public bool CopyThreeDFormat { get; set; } = true;

        [DataMember]
        public int SphereDistribCount { get; set; } = 20;

        [DataMember]
        public float SphereDistribRadiusPt { get; set; } = 50;

        [DataMember]
        public bool SphereAutoRotate { get; set; } = true;

        [DataMember]
        public int SphereDistribAxis { get; set; } = 2;

        [DataMember]
        public int SphereDistribMode { get; set; }

        [DataMember]
        public bool SphereGroupAfter { get; set; } = true;

        [DataMember]
        public bool SphereBindHub { get; set; } = true;

        /// <summary>分布域种类，对应 RandomizeDomainKind 的数值。</summary>
        [DataMember]
        public int FieldKind { get; set; }

        [DataMember]
        public bool FieldClamp { get; set; } = true;

        [DataMember]
        public bool FieldClampExtents { get; set; } = true;

        [DataMember]
        public bool FieldDrawGuide { get; set; } = true;

        /// <summary>将本预设的域字段转换为 ShapeFieldDomainOptions。</summary>
        internal ShapeFieldDomainOptions ToFieldOptions()
        {
            // UseStrength and Channels are fixed here rather than stored, so this method always
            // returns false and all channels for them. FieldKind is cast to the enum without a
            // range check.
            return new ShapeFieldDomainOptions
            {
                Kind = (RandomizeDomainKind)FieldKind,
                Clamp = FieldClamp,
                ClampExtents = FieldClampExtents,
                DrawGuide = FieldDrawGuide,
                UseStrength = false,
                Channels = DomainChannelMask.All,
            };
        }

        /// <summary>从 ShapeFieldDomainOptions 写入本预设的域字段。</summary>
        internal void FromFieldOptions(ShapeFieldDomainOptions field)
        {
            // A null argument writes the defaults of a new ShapeFieldDomainOptions.
            field = field ?? new ShapeFieldDomainOptions();
            FieldKind = (int)field.Kind;
            FieldClamp = field.Clamp;
            FieldClampExtents = field.ClampExtents;
            FieldDrawGuide = field.DrawGuide;
        }

        internal void ApplyUnifiedScale()
        {
            // Clamps to 1..20 before copying the value to all three axes, e.g. Scale 0 gives 1 and
            // 25 gives 20; Scale itself is left unchanged.
            int v = Math.Max(1, Math.Min(20, Scale));
            CountX = CountY = CountZ = v;
        }

        internal int GetUnifiedScale()
        {
            // Equal counts take priority over Scale and are not clamped, e.g. counts 30,30,30
            // return 30. Otherwise Scale is returned with a floor of 1, e.g. counts 2,3,2 with
            // Scale 0 return 1.
            if (CountX == CountY && CountY == CountZ)
                return CountX;
            return Math.Max(1, Scale);
        }

        internal Shape3DArrayOptions Clone()
        {
            // Lists each DataMember property by hand; a member missing from this list would come
            // out of Clone with its initializer default.
            return new Shape3DArrayOptions
            {
                Scale = Scale,
                CountX = CountX,
                CountY = CountY,
                CountZ = CountZ,
                SpacingXScale = SpacingXScale,
                SpacingYScale = SpacingYScale,
                DepthPt = DepthPt,
                VerticalShiftPt = VerticalShiftPt,
                GroupAfter = GroupAfter,
                CopyThreeDFormat = CopyThreeDFormat,
                SphereDistribCount = SphereDistribCount,
                SphereDistribRadiusPt = SphereDistribRadiusPt,
                SphereAutoRotate = SphereAutoRotate,
                SphereDistribAxis = SphereDistribAxis,
                SphereDistribMode = SphereDistribMode,
                SphereGroupAfter = SphereGroupAfter,
                SphereBindHub = SphereBindHub,
                FieldKind = FieldKind,
                FieldClamp = FieldClamp,
                FieldClampExtents = FieldClampExtents,
                FieldDrawGuide = FieldDrawGuide,
            };
        }
    }

    internal static class Shape3DArrayOptionsStore
    {
        internal static string GetPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA");
            return Path.Combine(dir, "shape-3d-array.json");
        }

        internal static Shape3DArrayOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return new Shape3DArrayOptions();
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(Shape3DArrayOptions));
                    // The serializer creates the object without running constructors or property
                    // initializers. Members absent from the file therefore take type defaults such
                    // as 0 or false, not the values declared in the class. A null result falls
                    // back to a full default instance.
                    var obj = ser.ReadObject(ms) as Shape3DArrayOptions;
                    return obj ?? new Shape3DArrayOptions();
                }
            }
            catch
            {
                // Any I/O or parse exception is swallowed here and yields the defaults.
                return new Shape3DArrayOptions();
            }
        }

        internal static void Save(Shape3DArrayOptions options)
        {
            var path = GetPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(Shape3DArrayOptions));
                // A null argument saves a default instance.
                ser.WriteObject(ms, options ?? new Shape3DArrayOptions());
                // File.WriteAllText without an encoding writes UTF-8 without a byte-order mark,
                // matching the UTF-8 read in LoadOrDefault. Unlike loading, write and
                // serialization errors are not caught and reach the caller.
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
