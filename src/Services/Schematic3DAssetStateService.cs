/*
 * Stores and restores the 3D formatting of PowerPoint shapes, including nested group members, in a
 * JSON file per category, keyed by an asset id written into each shape's tags. Capture walks a
 * shape into a SnapshotNode tree and saves it under that id, and restore reads the tree back and
 * applies it to a pasted shape by matching group items by position. All reads and writes of a
 * category file go through LoadRoot and SaveRoot under one shared lock. A shape's tag only points
 * at stored state, so copying the tag shares one stored tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static class Schematic3DAssetStateService
    {
        /// <summary>
        /// Tag name on each shape whose value is the key into the category file's "states" object.
        /// </summary>
        private const string AssetIdTag = "EVNERIA_ASSET_3D_ID";
        private const int SchemaVersion = 1;
        /// <summary>
        /// Office tri-state and shape/fill type values, compared as ints because the COM properties
        /// are read through dynamic.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;
        private const int MsoFillSolid = 1;
        private const int MsoShapeGroup = 6;
        /// <summary>
        /// Guards each load-modify-save of a category file so two callers in this process cannot
        /// interleave and drop each other's update.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Reuses the source's existing asset id, or makes a new 32-hex-digit id, so repeated
        /// captures of one tagged shape overwrite a single entry. Any failure is swallowed and
        /// leaves the library shape untagged or with stale state.
        /// </summary>
        internal static void CaptureForLibrary(string categoryId, PowerPointShape source, PowerPointShape libraryShape)
        {
            if (source == null || libraryShape == null || string.IsNullOrEmpty(categoryId)) return;
            try
            {
                string id = TryReadTag(source, AssetIdTag);
                if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
                var tree = CaptureNode(source);
                // A shape with no visible 3D anywhere in its tree is neither tagged nor stored, so
                // HasState stays false for it.
                if (tree == null || !tree.ContainsThreeD) return;
                // The tag is written before the state is saved, so a failed save can leave a
                // tagged shape whose id has no entry.
                TryWriteTag(libraryShape, AssetIdTag, id);
                Upsert(categoryId, id, tree);
            }
            catch { }
        }

        /// <summary>
        /// When the source already has an id, only the tag is copied and both shapes point at the
        /// same stored tree, with no new capture. Otherwise it captures, and CaptureForLibrary does
        /// the category check that this method skips.
        /// </summary>
        internal static void CopyLibraryState(string categoryId, PowerPointShape source, PowerPointShape destination)
        {
            if (source == null || destination == null) return;
            string id = TryReadTag(source, AssetIdTag);
            if (!string.IsNullOrEmpty(id))
            {
                TryWriteTag(destination, AssetIdTag, id);
                return;
            }
            CaptureForLibrary(categoryId, source, destination);
        }

        /// <summary>
        /// Returns true only when the library shape's id has a stored tree. The pasted shape then
        /// gets the formatting and the same id, so later restores or removals see it as the same
        /// asset.
        /// </summary>
        internal static bool TryRestore(string categoryId, PowerPointShape librarySource, PowerPointShape pasted)
        {
            if (librarySource == null || pasted == null || string.IsNullOrEmpty(categoryId)) return false;
            try
            {
                string id = TryReadTag(librarySource, AssetIdTag);
                if (string.IsNullOrEmpty(id)) return false;
                var tree = Read(categoryId, id);
                if (tree == null) return false;
                ApplyNode(pasted, tree);
                TryWriteTag(pasted, AssetIdTag, id);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the stored tree only when no top-level shape on remainingSlide still carries
        /// assetId, compared case-insensitively. A null slide skips the scan and always removes.
        /// </summary>
        internal static void RemoveIfUnreferenced(string categoryId, string assetId, PowerPointSlide remainingSlide)
        {
            if (string.IsNullOrEmpty(categoryId) || string.IsNullOrEmpty(assetId)) return;
            try
            {
                if (remainingSlide != null)
                {
                    int count = remainingSlide.Shapes.Count;
                    // Shapes is a 1-based COM collection. Members inside groups are not scanned
                    // here.
                    for (int i = 1; i <= count; i++)
                    {
                        if (string.Equals(TryReadTag(remainingSlide.Shapes[i], AssetIdTag), assetId, StringComparison.OrdinalIgnoreCase))
                            return;
                    }
                }
                lock (Sync)
                {
                    var root = LoadRoot(categoryId);
                    var states = root["states"] as JObject;
                    // Nothing is written when the entry is already absent, so the file is not
                    // rewritten for a no-op.
                    if (states == null || states.Property(assetId) == null) return;
                    states.Property(assetId).Remove();
                    SaveRoot(categoryId, root);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string, not null, for an untagged shape or a failed tag read.
        /// </summary>
        internal static string ReadAssetId(PowerPointShape shape)
        {
            return TryReadTag(shape, AssetIdTag);
        }

        /// <summary>
        /// One node per shape. ThreeD is set only when that shape's own 3D is visible, while
        /// ContainsThreeD is also true when any descendant has it. Children keep GroupItems order
        /// because ApplyNode pairs them by index.
        /// </summary>
        private sealed class SnapshotNode
        {
            public int ShapeType { get; set; }
            public string Name { get; set; }
            public bool ContainsThreeD { get; set; }
            public SnapshotDto ThreeD { get; set; }
            public List<SnapshotNode> Children { get; set; } = new List<SnapshotNode>();
        }
        /// <summary>
        /// JSON-serializable mirror of Shape3DFormatSnapshot. A field added to the snapshot must be
        /// added here and in both From and ToSnapshot, or it is silently lost on the round trip.
        /// </summary>
        private sealed class SnapshotDto
        {
            public bool Visible { get; set; }
            public float RotationX { get; set; }
            public float RotationY { get; set; }
            public float RotationZ { get; set; }
            public float Depth { get; set; }
            public float Z { get; set; }
            public float Perspective { get; set; }
            public int PresetCamera { get; set; }
            public int BevelTopType { get; set; }
            public int BevelBottomType { get; set; }
            public float BevelTopDepth { get; set; }
            public float BevelBottomDepth { get; set; }
            public float BevelTopInset { get; set; }
            public float BevelBottomInset { get; set; }
            public float ContourWidth { get; set; }
            public int PresetMaterial { get; set; }
            public int PresetLighting { get; set; }
            public float LightAngle { get; set; }
            public float AmbientIntensity { get; set; }
            public float ShapeRotation { get; set; }
            public int FillOleRgb { get; set; }
            public float FillTransparency { get; set; }
            public int LineOleRgb { get; set; }
            public float LineWeightPt { get; set; }
            public static SnapshotDto From(Shape3DFormatSnapshot s)
            {
                return new SnapshotDto
                {
                    Visible = s.Visible,
                    RotationX = s.RotationX,
                    RotationY = s.RotationY,
                    RotationZ = s.RotationZ,
                    Depth = s.Depth,
                    Z = s.Z,
                    Perspective = s.Perspective,
                    PresetCamera = s.PresetCamera,
                    BevelTopType = s.BevelTopType,
                    BevelBottomType = s.BevelBottomType,
                    BevelTopDepth = s.BevelTopDepth,
                    BevelBottomDepth = s.BevelBottomDepth,
                    BevelTopInset = s.BevelTopInset,
                    BevelBottomInset = s.BevelBottomInset,
                    ContourWidth = s.ContourWidth,
                    PresetMaterial = s.PresetMaterial,
                    PresetLighting = s.PresetLighting,
                    LightAngle = s.LightAngle,
                    AmbientIntensity = s.AmbientIntensity,
                    ShapeRotation = s.ShapeRotation,
                    FillOleRgb = s.FillOleRgb,
                    FillTransparency = s.FillTransparency,
                    LineOleRgb = s.LineOleRgb,
                    LineWeightPt = s.LineWeightPt
                };
            }
            public Shape3DFormatSnapshot ToSnapshot()
            {
                return new Shape3DFormatSnapshot
                {
                    Visible = Visible,
                    RotationX = RotationX,
                    RotationY = RotationY,
                    RotationZ = RotationZ,
                    Depth = Depth,
                    Z = Z,
                    Perspective = Perspective,
                    PresetCamera = PresetCamera,
                    BevelTopType = BevelTopType,
                    BevelBottomType = BevelBottomType,
                    BevelTopDepth = BevelTopDepth,
                    BevelBottomDepth = BevelBottomDepth,
                    BevelTopInset = BevelTopInset,
                    BevelBottomInset = BevelBottomInset,
                    ContourWidth = ContourWidth,
                    PresetMaterial = PresetMaterial,
                    PresetLighting = PresetLighting,
                    LightAngle = LightAngle,
                    AmbientIntensity = AmbientIntensity,
                    ShapeRotation = ShapeRotation,
                    FillOleRgb = FillOleRgb,
                    FillTransparency = FillTransparency,
                    LineOleRgb = LineOleRgb,
                    LineWeightPt = LineWeightPt
                };
            }
        }

        /// <summary>
        /// Type and Name are read in their own try, so a failure leaves them at 0 and null without
        /// stopping the 3D capture or the group walk.
        /// </summary>
        private static SnapshotNode CaptureNode(PowerPointShape shape)
        {
            if (shape == null) return null;
            var node = new SnapshotNode();
            try { dynamic com = shape; node.ShapeType = (int)com.Type; node.Name = (string)com.Name; } catch { }
            var snapshot = Shape3DFormatSnapshot.TryCapture(shape);
            // Snapshots whose Visible flag is off are dropped, so a shape with 3D switched off
            // stores no ThreeD.
            if (snapshot != null && snapshot.Visible)
            {
                node.ThreeD = SnapshotDto.From(snapshot);
                node.ContainsThreeD = true;
            }
            try
            {
                dynamic com = shape;
                // Example: a group of two shapes where only the second has 3D yields a root with
                // ThreeD null, two children, and ContainsThreeD true through the OR below.
                if ((int)com.Type == MsoShapeGroup)
                {
                    int count = (int)com.GroupItems.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        SnapshotNode child = CaptureNode((PowerPointShape)com.GroupItems[i]);
                        if (child == null) continue;
                        node.Children.Add(child);
                        node.ContainsThreeD |= child.ContainsThreeD;
                    }
                }
            }
            catch { }
            return node;
        }

        /// <summary>
        /// Applies 3D first and then the stored fill and line, and then recurses into group items.
        /// It stops at the first level where the shape is not a group, even if the node has
        /// children.
        /// </summary>
        private static void ApplyNode(PowerPointShape shape, SnapshotNode node)
        {
            if (shape == null || node == null) return;
            if (node.ThreeD != null)
            {
                var snapshot = node.ThreeD.ToSnapshot();
                snapshot.TryApplyTo(shape);
                TryRestoreAbsoluteAppearance(shape, snapshot);
            }
            if (node.Children == null || node.Children.Count == 0) return;
            try
            {
                dynamic com = shape;
                if ((int)com.Type != MsoShapeGroup) return;
                // Pairs items by position and stops at the shorter list. Example: 3 stored
                // children and a pasted group of 2 items apply only children 0 and 1, and the
                // third is ignored.
                int count = Math.Min((int)com.GroupItems.Count, node.Children.Count);
                for (int i = 1; i <= count; i++) ApplyNode((PowerPointShape)com.GroupItems[i], node.Children[i - 1]);
            }
            catch { }
        }

        /// <summary>
        /// Writes the recorded absolute colours back after TryApplyTo. The two blocks are separate
        /// so a fill failure does not skip the line.
        /// </summary>
        private static void TryRestoreAbsoluteAppearance(PowerPointShape shape, Shape3DFormatSnapshot snapshot)
        {
            if (shape == null || snapshot == null) return;
            try
            {
                dynamic com = shape;
                // Only a visible solid fill is overwritten. Gradient, picture or hidden fills keep
                // whatever the pasted shape has.
                if ((int)com.Fill.Visible != MsoFalse && (int)com.Fill.Type == MsoFillSolid)
                {
                    com.Fill.ForeColor.RGB = snapshot.FillOleRgb;
                    com.Fill.Transparency = snapshot.FillTransparency;
                }
            }
            catch { }
            try
            {
                dynamic com = shape;
                // A stored weight of 0.01 pt or less leaves the line untouched instead of hiding
                // it. A larger weight forces the line visible.
                if (snapshot.LineWeightPt > 0.01f)
                {
                    com.Line.Visible = MsoTrue;
                    com.Line.ForeColor.RGB = snapshot.LineOleRgb;
                    com.Line.Weight = snapshot.LineWeightPt;
                }
            }
            catch { }
        }

        /// <summary>
        /// Produces indented JSON in the same SnapshotNode shape that TryImportStateJson reads.
        /// Returns null for a missing entry or any failure.
        /// </summary>
        internal static string TryExportStateJson(string categoryId, string id)
        {
            if (string.IsNullOrEmpty(categoryId) || string.IsNullOrEmpty(id)) return null;
            try
            {
                var tree = Read(categoryId, id);
                if (tree == null) return null;
                return JsonConvert.SerializeObject(tree, Formatting.Indented);
            }
            catch { return null; }
        }

        /// <summary>
        /// If the tag exists but has no stored entry, the capture reuses that id. Passing the shape
        /// as both source and library shape tags it in place. The tag is read again afterwards
        /// because CaptureForLibrary reports nothing, and a shape without 3D still returns false.
        /// </summary>
        internal static bool EnsureCaptured(string categoryId, PowerPointShape shape)
        {
            if (shape == null || string.IsNullOrEmpty(categoryId)) return false;
            try
            {
                string id = TryReadTag(shape, AssetIdTag);
                if (!string.IsNullOrEmpty(id) && HasState(categoryId, id)) return true;
                CaptureForLibrary(categoryId, shape, shape);
                id = TryReadTag(shape, AssetIdTag);
                return !string.IsNullOrEmpty(id) && HasState(categoryId, id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Stores the file's tree under the target's existing id, or a new id, replacing any
        /// earlier state for that id, and then applies it to the target. A tree whose root
        /// ContainsThreeD is false or missing is rejected.
        /// </summary>
        internal static bool TryImportStateJson(string categoryId, PowerPointShape target, string jsonPath)
        {
            if (target == null || string.IsNullOrEmpty(categoryId) || string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath)) return false;
            try
            {
                var tree = JsonConvert.DeserializeObject<SnapshotNode>(File.ReadAllText(jsonPath, Encoding.UTF8));
                if (tree == null || !tree.ContainsThreeD) return false;
                string id = TryReadTag(target, AssetIdTag);
                if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
                TryWriteTag(target, AssetIdTag, id);
                Upsert(categoryId, id, tree);
                ApplyNode(target, tree);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks only at the root node's own 3D. A group whose 3D lives only in its children
        /// returns false with all three angles at 0.
        /// </summary>
        internal static bool TryPeekRootAngles(string categoryId, string assetId, out float rx, out float ry, out float rz)
        {
            rx = ry = rz = 0f;
            if (string.IsNullOrEmpty(categoryId) || string.IsNullOrEmpty(assetId)) return false;
            try
            {
                var tree = Read(categoryId, assetId);
                if (tree?.ThreeD == null) return false;
                rx = tree.ThreeD.RotationX;
                ry = tree.ThreeD.RotationY;
                rz = tree.ThreeD.RotationZ;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deserializes the whole entry just to test for it, so a corrupt entry that throws also
        /// counts as absent.
        /// </summary>
        internal static bool HasState(string categoryId, string assetId)
        {
            if (string.IsNullOrEmpty(categoryId) || string.IsNullOrEmpty(assetId)) return false;
            try { return Read(categoryId, assetId) != null; } catch { return false; }
        }

        private static void Upsert(string categoryId, string id, SnapshotNode tree)
        {
            lock (Sync)
            {
                var root = LoadRoot(categoryId);
                var states = root["states"] as JObject;
                if (states == null)
                {
                    states = new JObject();
                    root["states"] = states;
                }
                // Replaces the whole entry for id, so no part of an older tree survives.
                states[id] = JObject.FromObject(tree);
                SaveRoot(categoryId, root);
            }
        }

        private static SnapshotNode Read(string categoryId, string id)
        {
            // Reads take the same lock as writes, so a read in this process never lands between
            // SaveRoot's delete and move.
            lock (Sync)
            {
                var root = LoadRoot(categoryId);
                // The null-conditional covers a root without a "states" object as well as a
                // missing id.
                var node = root["states"]?[id];
                return node == null ? null : node.ToObject<SnapshotNode>();
            }
        }

        private static JObject LoadRoot(string categoryId)
        {
            string path = ResolvePath(categoryId);
            try
            {
                if (File.Exists(path))
                {
                    var parsed = JObject.Parse(File.ReadAllText(path));
                    // A file with a missing or different "version" is treated as empty, and the
                    // next Upsert writes a fresh root over it, dropping its old entries.
                    if (parsed.Value<int?>("version") == SchemaVersion) return parsed;
                }
            }
            catch { throw; }
            // Unreadable or malformed JSON throws instead of ending here, so a later save cannot
            // replace stored states that could not be read; callers reaching this line get a root
            // with "version" and an empty "states" object and never see null.
            return new JObject { ["version"] = SchemaVersion, ["states"] = new JObject() };
        }

        /// <summary>
        /// Writes compact JSON to a sibling ".tmp" file, then deletes the old file and renames the
        /// temporary one into place. A leftover ".tmp" from an earlier failed save is overwritten
        /// by the next WriteAllText.
        /// </summary>
        private static void SaveRoot(string categoryId, JObject root)
        {
            string path = ResolvePath(categoryId);
            string tmp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            File.WriteAllText(tmp, root.ToString(Formatting.None));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static string ResolvePath(string categoryId)
        {
            // One file per category, so categoryId must be usable as a file name.
            return Path.Combine(SchematicArrowLibrary.ResolveUserLibraryRoot(), categoryId + ".3d-state-v1.json");
        }

        private static string TryReadTag(PowerPointShape shape, string name)
        {
            // A null tag value and any COM failure both become an empty string, so callers only
            // need IsNullOrEmpty checks.
            try { return shape != null ? (shape.Tags[name] ?? string.Empty) : string.Empty; } catch { return string.Empty; }
        }

        private static void TryWriteTag(PowerPointShape shape, string name, string value)
        {
            // Null is stored as an empty string, which TryReadTag then reports as untagged.
            // Failures are swallowed, so callers cannot tell whether the tag was written.
            try { shape.Tags.Add(name, value ?? string.Empty); } catch { }
        }
    }
}
