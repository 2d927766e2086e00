/*
 * Saves and loads the mesh distribution options as a UTF-8 JSON file in the user's roaming
 * application-data folder, using DataContractJsonSerializer. GetPath gives the one location that
 * both LoadOrDefault and Save use. Loading never throws: a missing file, a null result or any read
 * or parse failure yields a fresh default options object. Saving creates the folder if needed and
 * replaces the whole file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>Mesh 分布选项持久化（JSON）。</summary>
    internal static class MeshDistributionOptionsStore
    {
        internal static string GetPath()
        {
            // The roaming application-data folder differs per user, so each user has a separate
            // options file.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "ALVOFEN-LORVARA", "mesh-distribution.json");
        }

        internal static MeshDistributionOptions LoadOrDefault()
        {
            string path = GetPath();
            // No saved file yet gives defaults without touching the serializer.
            if (!File.Exists(path))
                return new MeshDistributionOptions();
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // The text is turned back into bytes because DataContractJsonSerializer reads from
                // a stream, not from a string.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    MeshDistributionOptions loaded = (MeshDistributionOptions)new DataContractJsonSerializer(typeof(MeshDistributionOptions)).ReadObject(stream);
                    return loaded ?? new MeshDistributionOptions();
                }
            }
            catch
            {
                // Any exception, such as malformed JSON or a locked file, falls back to defaults
                // so callers always get a usable object.
                return new MeshDistributionOptions();
            }
        }

        internal static void Save(MeshDistributionOptions options)
        {
            string path = GetPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (MemoryStream stream = new MemoryStream())
            {
                // A null argument is stored as default options, so the file always holds a
                // complete object.
                new DataContractJsonSerializer(typeof(MeshDistributionOptions)).WriteObject(stream, options ?? new MeshDistributionOptions());
                File.WriteAllText(path, Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }
}
