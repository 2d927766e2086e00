/*
 * Holds per-axis rotation steps and random-step bounds, in degrees, for the shape-to-3D rotation
 * commands, and stores them as a JSON file under the user's roaming application-data folder.
 * LoadOrDefault reads the file and falls back to a new default instance on any problem, while Save
 * creates the folder and writes the instance. Clone gives callers a separate copy to edit.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>도형→3D 3D 회전 명령의 축별 스텝(°) — JSON 파일로 저장·로드.</summary>
    [DataContract]
    internal sealed class Shape3DRotationStepSettings
    {
        /// <summary>랜덤 스텝 시 각 축 최소 절대값(°).</summary>
        [DataMember]
        public float RandomMinDeg { get; set; }

        [DataMember]
        public float StepXDeg { get; set; } = 15f;

        [DataMember]
        public float StepYDeg { get; set; } = 15f;

        [DataMember]
        public float StepZDeg { get; set; } = 15f;

        /// <summary>랜덤 스텝 시 각 축 최대 절대값(°).</summary>
        [DataMember]
        public float RandomMaxDeg { get; set; } = 360f;

        internal Shape3DRotationStepSettings Clone()
        {
            return new Shape3DRotationStepSettings
            {
                StepXDeg = StepXDeg,
                StepYDeg = StepYDeg,
                StepZDeg = StepZDeg,
                RandomMinDeg = RandomMinDeg,
                RandomMaxDeg = RandomMaxDeg
            };
        }

        /// <summary>
        /// Only Y and Z select their own step, and any other axis value falls back to StepXDeg; for
        /// example, after SetStep(RotationAxis.Z, 30), GetStep(RotationAxis.Z) returns 30.
        /// </summary>
        internal float GetStep(RotationAxis axis) =>
            axis == RotationAxis.Y ? StepYDeg :
            axis == RotationAxis.Z ? StepZDeg :
            StepXDeg;

        internal void SetStep(RotationAxis axis, float degrees)
        {
            // Uses the same mapping as GetStep, so the value set for an axis is the one read back.
            if (axis == RotationAxis.Y)
                StepYDeg = degrees;
            else if (axis == RotationAxis.Z)
                StepZDeg = degrees;
            else
                StepXDeg = degrees;
        }
    }

    internal static class Shape3DRotationStepSettingsStore
    {
        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "shape3d-rotation-steps.json");
        }

        internal static Shape3DRotationStepSettings LoadOrDefault()
        {
            string path = GetPath();
            // A missing file yields the initializer defaults: 15° per axis and a random range of
            // 0–360°.
            if (!File.Exists(path))
                return new Shape3DRotationStepSettings();

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Shape3DRotationStepSettings));
                    // The serializer does not run the property initializers, so a member absent
                    // from the JSON loads as 0 rather than its default.
                    Shape3DRotationStepSettings loaded = (Shape3DRotationStepSettings)serializer.ReadObject(ms);
                    return loaded ?? new Shape3DRotationStepSettings();
                }
            }
            catch
            {
                // Unreadable or malformed files are replaced by defaults instead of stopping the
                // load.
                return new Shape3DRotationStepSettings();
            }
        }

        internal static void Save(Shape3DRotationStepSettings settings)
        {
            string dir = Path.GetDirectoryName(GetPath());
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Shape3DRotationStepSettings));
                // A null argument writes a default instance rather than a JSON null.
                serializer.WriteObject(ms, settings ?? new Shape3DRotationStepSettings());
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
