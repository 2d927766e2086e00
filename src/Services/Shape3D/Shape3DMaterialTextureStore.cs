using System;
using System.IO;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>材质纹理 PNG：按条目 Id 存到库根目录的 material-textures 下，条目只记文件名。</summary>
    internal static class Shape3DMaterialTextureStore
    {
        /// <summary>The entry's stored texture file, or null when it has none or the file is gone.</summary>
        internal static string TryResolvePath(Shape3DSceneMaterialEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.FillTextureFileName))
                return null;
            try
            {
                string path = Path.Combine(MaterialLibrarySettingsStore.GetTexturesDirectory(), Path.GetFileName(entry.FillTextureFileName));
                return File.Exists(path) ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Copies the picture in under the entry's Id and returns the stored file name (null on failure).</summary>
        internal static string Import(string entryId, string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(entryId) || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return null;
            try
            {
                string ext = Path.GetExtension(sourcePath);
                string name = Sanitize(entryId) + (string.IsNullOrEmpty(ext) ? ".png" : ext.ToLowerInvariant());
                File.Copy(sourcePath, Path.Combine(MaterialLibrarySettingsStore.GetTexturesDirectory(), name), true);
                return name;
            }
            catch
            {
                return null;
            }
        }

        private static string Sanitize(string id)
        {
            char[] chars = id.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(Path.GetInvalidFileNameChars(), chars[i]) >= 0)
                    chars[i] = '_';
            }

            return new string(chars);
        }
    }
}
