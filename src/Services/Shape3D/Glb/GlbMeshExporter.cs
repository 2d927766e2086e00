/*
 * Flattens a WPF 3D model tree into one binary glTF 2.0 (.glb) file and returns the number of mesh
 * primitives it wrote. Export first walks the tree with Collect, which folds each group and model
 * transform into one matrix per mesh and picks a diffuse color. For each collected part, it then
 * reuses or creates a material keyed by ARGB color. It appends position, normal and index data to
 * one shared in-memory binary buffer and adds JSON fragments for buffer views, accessors and
 * primitives. The fragment lists must grow in step with the buffer, because each fragment records
 * indices and byte offsets taken from the lists' current counts and the stream's current length.
 * Finally the fragments are joined into one glTF document with a single mesh, node and scene, and
 * written with the buffer as the two GLB chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace EVNERIA.Services.Shape3D.Glb
{
  /// <summary>
  /// 导出 PPT 3D 模型树为 glTF 2.0 二进制格式（.glb），便于查看器载入。
  /// </summary>
  internal static class GlbMeshExporter
  {
    /// <summary>
    /// BinaryWriter writes these header and chunk-type values as little-endian uint32s, which is
    /// the byte order the GLB container expects.
    /// </summary>
    private const uint GlbMagic = 0x46546C67u; // "glTF"
    private const uint GlbVersion = 2u;
    private const uint ChunkJson = 0x4E4F534Au; // "JSON"
    private const uint ChunkBin = 0x004E4942u;  // "BIN\0"

    /// <summary>
    /// Throws on a null root, a blank path, or a tree with no usable triangle meshes. Otherwise it
    /// returns the number of primitives written, which equals the number of collected parts because
    /// each part yields exactly one primitive.
    /// </summary>
    internal static int Export(Model3D root, string path)
    {
      if (root == null)
        throw new ArgumentNullException("root");
      if (string.IsNullOrWhiteSpace(path))
        throw new ArgumentException("输出路径无效。", "path");

      var parts = new List<MeshPart>();
      Collect(root, Matrix3D.Identity, parts);
      if (parts.Count == 0)
        throw new InvalidOperationException("场景中没有可导出的三角网格。");

      var bin = new MemoryStream();
      var bufferViews = new List<string>();
      var accessors = new List<string>();
      var materials = new List<string>();
      var primitives = new List<string>();
      // Maps an ARGB hex key to a material index so that parts with the same color share one
      // material; for example, two parts that are both opaque red (FFFF0000) both get index 0, and
      // only one material entry is emitted.
      var materialMap = new Dictionary<string, int>();
      int materialIndex;

      foreach (var part in parts)
      {
        var colorKey = ColorKey(part.Color);
        if (!materialMap.TryGetValue(colorKey, out materialIndex))
        {
          materialIndex = materials.Count;
          materialMap[colorKey] = materialIndex;
          materials.Add(BuildMaterialJson(part.Color));
        }

        // Runs after the material lookup, so the primitive refers to a material index that already
        // exists in the materials list.
        AppendMeshPrimitive(bin, bufferViews, accessors, primitives, part, materialIndex);
      }

      // The buffer length is read only after every part has been appended, so
      // buffers[0].byteLength covers all views, including the alignment padding between them.
      string json = BuildGltfJson(bufferViews, accessors, materials, primitives, (int)bin.Length);
      WriteGlb(path, json, bin.ToArray());
      return primitives.Count;
    }

    /// <summary>
    /// Recursive depth-first walk in which transform is the accumulated parent matrix. Groups
    /// recurse into their children, and each geometry model that passes the checks becomes one
    /// MeshPart. Any other Model3D kind, such as a light, adds nothing.
    /// </summary>
    private static void Collect(Model3D model, Matrix3D transform, List<MeshPart> sink)
    {
      if (model == null)
        return;

      var group = model as Model3DGroup;
      if (group != null)
      {
        // WPF Matrix3D uses row vectors, so Multiply(local, parent) applies the node's own
        // transform first and then the inherited one; a missing Transform counts as identity.
        var combined = Matrix3D.Multiply(group.Transform?.Value ?? Matrix3D.Identity, transform);
        foreach (var child in group.Children)
          Collect(child, combined, sink);
        return;
      }

      var geomModel = model as GeometryModel3D;
      if (geomModel != null)
      {
        // A model with no material, no MeshGeometry3D, no positions or fewer than three indices is
        // dropped silently, and the export does not fail.
        if (geomModel.Material == null || !(geomModel.Geometry is MeshGeometry3D mesh) ||
            mesh.Positions == null || mesh.Positions.Count == 0 ||
            mesh.TriangleIndices == null || mesh.TriangleIndices.Count < 3)
          return;

        var combined = Matrix3D.Multiply(geomModel.Transform?.Value ?? Matrix3D.Identity, transform);
        // Falls back to a mid gray (160,160,160) when no solid diffuse color is found.
        var color = TryGetDiffuseColor(geomModel.Material, out Color c) ? c : Color.FromRgb(160, 160, 160);
        sink.Add(new MeshPart { Mesh = mesh, Transform = combined, Color = color });
      }
    }

    /// <summary>
    /// Looks for a solid brush on a DiffuseMaterial: either the material itself or, inside a
    /// MaterialGroup, the first direct diffuse child that has one. Nested groups and non-diffuse
    /// children are not searched. Otherwise it returns false and leaves the color as Colors.Gray.
    /// </summary>
    private static bool TryGetDiffuseColor(Material material, out Color color)
    {
      color = Colors.Gray;
      var diffuse = material as DiffuseMaterial;
      if (diffuse != null)
        return TryBrushColor(diffuse.Brush, out color);

      var group = material as MaterialGroup;
      if (group != null)
      {
        foreach (var child in group.Children)
        {
          var d = child as DiffuseMaterial;
          if (d != null && TryBrushColor(d.Brush, out color))
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Only solid brushes give a color; any other brush type returns false.
    /// </summary>
    private static bool TryBrushColor(System.Windows.Media.Brush brush, out Color color)
    {
      color = Colors.Gray;
      var solid = brush as System.Windows.Media.SolidColorBrush;
      if (solid != null)
      {
        color = solid.Color;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Writes one part's data into the shared buffer and adds three buffer views, three accessors
    /// and one primitive, each indexed by the list's count before the add.
    /// </summary>
    private static void AppendMeshPrimitive(
        MemoryStream bin,
        List<string> bufferViews,
        List<string> accessors,
        List<string> primitives,
        MeshPart part,
        int materialIndex)
    {
      var mesh = part.Mesh;
      var m = part.Transform;
      int vertexCount = mesh.Positions.Count;
      // Normals are used only when there is exactly one per position; otherwise every vertex gets
      // the +Y fallback.
      bool hasNormals = mesh.Normals != null && mesh.Normals.Count == vertexCount;

      // The bounds start inverted so that the first vertex sets them. The position accessor's min
      // and max come from these values, taken after the transform.
      float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
      float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

      var posBytes = new byte[vertexCount * 12];
      var normBytes = new byte[vertexCount * 12];

      for (int i = 0; i < vertexCount; i++)
      {
        // Positions are baked into world space with the combined matrix, so the single emitted
        // node carries no transform of its own.
        var p = m.Transform(mesh.Positions[i]);
        WriteFloat3(posBytes, i * 12, (float)p.X, (float)p.Y, (float)p.Z);
        minX = Math.Min(minX, (float)p.X);
        minY = Math.Min(minY, (float)p.Y);
        minZ = Math.Min(minZ, (float)p.Z);
        maxX = Math.Max(maxX, (float)p.X);
        maxY = Math.Max(maxY, (float)p.Y);
        maxZ = Math.Max(maxZ, (float)p.Z);

        Vector3D n;
        if (hasNormals)
        {
          // Transforming a Vector3D applies the matrix without its translation. The result is
          // renormalized, and a vector whose length squared is at most 1e-12 is replaced by +Y, so
          // it is never divided by zero.
          n = m.Transform(mesh.Normals[i]);
          if (n.LengthSquared > 1e-12)
            n.Normalize();
          else
            n = new Vector3D(0, 1, 0);
        }
        else
          n = new Vector3D(0, 1, 0);

        WriteFloat3(normBytes, i * 12, (float)n.X, (float)n.Y, (float)n.Z);
      }

      var indices = mesh.TriangleIndices;
      int indexCount = indices.Count;
      // Indices switch to 32-bit once there are more vertices than a 16-bit index can address; for
      // example, 70000 vertices use 4 bytes per index and 1000 vertices use 2.
      bool useUInt32 = vertexCount > 65535;
      var indexBytes = useUInt32 ? new byte[indexCount * 4] : new byte[indexCount * 2];
      for (int i = 0; i < indexCount; i++)
      {
        int idx = indices[i];
        if (useUInt32)
          WriteUInt32(indexBytes, i * 4, (uint)idx);
        else
          WriteUInt16(indexBytes, i * 2, (ushort)idx);
      }

      // Each view starts on a 4-byte boundary. Position and normal data are multiples of 12 bytes,
      // so the padding matters after 16-bit index data of odd count: 3 indices are 6 bytes and are
      // padded to 8 before the next part's positions.
      Align4(bin);
      int posView = bufferViews.Count;
      int posOffset = (int)bin.Length;
      bin.Write(posBytes, 0, posBytes.Length);
      // 34962 is the glTF ARRAY_BUFFER target for vertex attributes; the index view below uses
      // 34963, ELEMENT_ARRAY_BUFFER.
      bufferViews.Add(BuildBufferViewJson(posOffset, posBytes.Length, 34962));

      Align4(bin);
      int normView = bufferViews.Count;
      int normOffset = (int)bin.Length;
      bin.Write(normBytes, 0, normBytes.Length);
      bufferViews.Add(BuildBufferViewJson(normOffset, normBytes.Length, 34962));

      Align4(bin);
      int indexView = bufferViews.Count;
      int indexOffset = (int)bin.Length;
      bin.Write(indexBytes, 0, indexBytes.Length);
      bufferViews.Add(BuildBufferViewJson(indexOffset, indexBytes.Length, 34963));

      int posAccessor = accessors.Count;
      // 5126 is the glTF FLOAT component type. Only the POSITION accessor here carries min and
      // max.
      accessors.Add(BuildAccessorJson(
          posView, 0, 5126, "VEC3", vertexCount,
          minX, minY, minZ, maxX, maxY, maxZ));

      int normAccessor = accessors.Count;
      accessors.Add(string.Format(CultureInfo.InvariantCulture,
          "{{\"bufferView\":{0},\"byteOffset\":0,\"componentType\":5126,\"count\":{1},\"type\":\"VEC3\"}}",
          normView, vertexCount));

      int indexAccessor = accessors.Count;
      // 5125 and 5123 are the glTF UNSIGNED_INT and UNSIGNED_SHORT types, chosen to match the byte
      // width used to fill indexBytes.
      accessors.Add(string.Format(CultureInfo.InvariantCulture,
          "{{\"bufferView\":{0},\"byteOffset\":0,\"componentType\":{1},\"count\":{2},\"type\":\"SCALAR\"}}",
          indexView, useUInt32 ? 5125 : 5123, indexCount));

      primitives.Add(string.Format(CultureInfo.InvariantCulture,
          "{{\"attributes\":{{\"POSITION\":{0},\"NORMAL\":{1}}},\"indices\":{2},\"material\":{3}}}",
          posAccessor, normAccessor, indexAccessor, materialIndex));
    }

    /// <summary>
    /// Builds the top-level glTF JSON with one buffer, one mesh holding every primitive, one node
    /// and one scene. The buffer has no uri, so it refers to the GLB binary chunk. The joined
    /// fragments stay in the order in which their indices were assigned.
    /// </summary>
    private static string BuildGltfJson(
        List<string> bufferViews,
        List<string> accessors,
        List<string> materials,
        List<string> primitives,
        int binLength)
    {
      var sb = new StringBuilder(4096);
      sb.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"ALVOFEN-LORVARA\"},");
      sb.AppendFormat(CultureInfo.InvariantCulture,
          "\"buffers\":[{{\"byteLength\":{0}}}],", binLength);
      sb.Append("\"bufferViews\":[");
      sb.Append(string.Join(",", bufferViews));
      sb.Append("],\"accessors\":[");
      sb.Append(string.Join(",", accessors));
      sb.Append("],\"materials\":[");
      sb.Append(string.Join(",", materials));
      sb.Append("],\"meshes\":[{\"primitives\":[");
      sb.Append(string.Join(",", primitives));
      sb.Append("]}],\"nodes\":[{\"mesh\":0}],\"scenes\":[{\"nodes\":[0]}],\"scene\":0}");
      return sb.ToString();
    }

    /// <summary>
    /// Converts 0–255 channels to 0–1 factors written with up to three decimals; for example, R=128
    /// becomes 0.502. Metallic and roughness are fixed values, and doubleSided turns off back-face
    /// culling.
    /// </summary>
    private static string BuildMaterialJson(Color color)
    {
      double r = color.R / 255.0;
      double g = color.G / 255.0;
      double b = color.B / 255.0;
      double a = color.A / 255.0;
      return string.Format(CultureInfo.InvariantCulture,
          "{{\"pbrMetallicRoughness\":{{\"baseColorFactor\":[{0:0.###},{1:0.###},{2:0.###},{3:0.###}],\"metallicFactor\":0.05,\"roughnessFactor\":0.45}},\"doubleSided\":true}}",
          r, g, b, a);
    }

    private static string BuildBufferViewJson(int offset, int length, int target)
    {
      return string.Format(CultureInfo.InvariantCulture,
          "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":{2}}}",
          offset, length, target);
    }

    private static string BuildAccessorJson(
        int bufferView,
        int byteOffset,
        int componentType,
        string type,
        int count,
        float minX,
        float minY,
        float minZ,
        float maxX,
        float maxY,
        float maxZ)
    {
      return string.Format(CultureInfo.InvariantCulture,
          "{{\"bufferView\":{0},\"byteOffset\":{1},\"componentType\":{2},\"count\":{3},\"type\":\"{4}\",\"min\":[{5:0.######},{6:0.######},{7:0.######}],\"max\":[{8:0.######},{9:0.######},{10:0.######}]}}",
          bufferView, byteOffset, componentType, count, type,
          minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// Writes the GLB layout: a 12-byte header (magic, version, total length), then each chunk as
    /// its length, its type and its data. Both chunk lengths are padded to a multiple of four, the
    /// JSON with spaces and the binary with zeros. For example, 1001 JSON bytes get 3 spaces,
    /// making a 1004-byte chunk. totalLen adds 12 bytes for the header and 8 for each chunk header.
    /// </summary>
    private static void WriteGlb(string path, string json, byte[] bin)
    {
      byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
      int jsonPad = (4 - jsonBytes.Length % 4) % 4;
      int binPad = (4 - bin.Length % 4) % 4;

      int jsonChunkLen = jsonBytes.Length + jsonPad;
      int binChunkLen = bin.Length + binPad;
      int totalLen = 12 + 8 + jsonChunkLen + 8 + binChunkLen;

      using (var fs = File.Create(path))
      using (var bw = new BinaryWriter(fs))
      {
        bw.Write(GlbMagic);
        bw.Write(GlbVersion);
        bw.Write((uint)totalLen);
        bw.Write((uint)jsonChunkLen);
        bw.Write(ChunkJson);
        bw.Write(jsonBytes);
        for (int i = 0; i < jsonPad; i++)
          bw.Write((byte)0x20);

        bw.Write((uint)binChunkLen);
        bw.Write(ChunkBin);
        bw.Write(bin);
        for (int i = 0; i < binPad; i++)
          bw.Write((byte)0);
      }
    }

    private static void Align4(MemoryStream stream)
    {
      // Pads with zeros up to the next multiple of four: a length of 10 gets 2 bytes, and a length
      // of 12 gets none because of the outer % 4.
      int pad = (4 - (int)(stream.Length % 4)) % 4;
      for (int i = 0; i < pad; i++)
        stream.WriteByte(0);
    }

    private static void WriteFloat3(byte[] buffer, int offset, float x, float y, float z)
    {
      WriteFloat(buffer, offset, x);
      WriteFloat(buffer, offset + 4, y);
      WriteFloat(buffer, offset + 8, z);
    }

    /// <summary>
    /// BitConverter writes the bytes in the machine's byte order, whereas WriteUInt16 and
    /// WriteUInt32 shift out little-endian bytes explicitly.
    /// </summary>
    private static void WriteFloat(byte[] buffer, int offset, float value)
    {
      var bytes = BitConverter.GetBytes(value);
      Buffer.BlockCopy(bytes, 0, buffer, offset, 4);
    }

    /// <summary>
    /// Little-endian, low byte first: 0x1234 is written as 0x34, 0x12.
    /// </summary>
    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
      buffer[offset] = (byte)(value & 0xFF);
      buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
      buffer[offset] = (byte)(value & 0xFF);
      buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
      buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
      buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    /// <summary>
    /// Eight hex digits in A, R, G, B order; for example, opaque white gives FFFFFFFF. Colors that
    /// differ only in alpha get different keys and therefore different materials.
    /// </summary>
    private static string ColorKey(Color c)
    {
      return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
    }

    /// <summary>
    /// One exportable mesh, held as a reference to the tree's geometry, together with its
    /// accumulated transform and resolved color.
    /// </summary>
    private sealed class MeshPart
    {
      internal MeshGeometry3D Mesh { get; set; }
      internal Matrix3D Transform { get; set; }
      internal Color Color { get; set; }
    }
  }
}
