/*
 * Captures PowerPoint shapes from the selection and tests each one against a volume (a sphere or
 * hollow sphere, an axis-aligned box, or a regular tetrahedron), a Z range or rotation-angle
 * ranges, then selects, inverts or deletes the matches. CaptureCandidates reads each shape's
 * visual center, Z and angles once into VolumeSelectionSample records, and every later test runs
 * on those stored values rather than on live shapes. FillDefaultsFromSamples seeds the options
 * from the samples' bounds; ApplySelection and DeleteFiltered then run IsMatch on each sample. The
 * static HighlightBackup dictionary holds original fill and line settings while
 * ApplyContrastHighlight dims or emphasizes shapes, and ClearContrastHighlight writes them back.
 * Preview helpers are shapes tagged with PreviewTag on the active slide, and the candidate,
 * selection and highlight loops skip them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using AppApplication = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 阵列体积筛选：按球体、立方体、正四面体、底边高度或旋转角度筛选候选对象，并支持预览、高亮与删除。
    /// </summary>
    internal static class Shape3DVolumeSelectionService
    {
        /// <summary>
        /// Tolerance added to boundary comparisons so points lying exactly on a limit count as
        /// inside despite float rounding; the same value also guards divisions in the tetrahedron
        /// code.
        /// </summary>
        private const float Epsilon = 0.0001f;
        /// <summary>
        /// Tag name that marks preview shapes; IsPreviewHelper checks only the tag's name, compared
        /// case-insensitively, and ignores its value.
        /// </summary>
        private const string PreviewTag = "EVNERIA_VOL_PREVIEW";

        /// <summary>
        /// Raw Office enum values passed through late-bound (dynamic) calls, where the typed enums
        /// cannot be used directly: autoshape types for AddShape and the msoTrue/msoFalse tri-state
        /// values.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Returns one sample per usable target, throwing when none remain after nulls and preview
        /// helpers are dropped. The values are a snapshot, so shapes moved afterwards are only seen
        /// after another capture.
        /// </summary>
        internal static List<VolumeSelectionSample> CaptureCandidates(AppApplication app)
        {
            var shapes = Shape3DSelectionHelper.CollectTargets(app);
            var list = new List<VolumeSelectionSample>(shapes.Count);
            foreach (PptShape shape in shapes)
            {
                if (shape == null || IsPreviewHelper(shape))
                    continue;
                // X and Y come from the slide visual center and Z from ReadZ; the same Z is also
                // stored as CenterHeightZ, which is the value the BottomZ mode in IsMatch
                // compares.
                TryGetVolumeBodyCenter(shape, out float x, out float y, out float z);
                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out float rx, out float ry, out float rz);
                list.Add(new VolumeSelectionSample
                {
                    Shape = shape,
                    X = x,
                    Y = y,
                    Z = z,
                    BottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(shape),
                    CenterHeightZ = z,
                    Rx = rx,
                    Ry = ry,
                    Rz = rz,
                });
            }
            if (list.Count == 0)
                throw new InvalidOperationException("选区中没有可筛选的对象。");
            return list;
        }

        /// <summary>
        /// Gives the point that every volume test treats as the shape's position. On a null shape
        /// all three outputs stay 0, so callers that average or test them see the origin.
        /// </summary>
        internal static void TryGetVolumeBodyCenter(PptShape shape, out float bodyX, out float bodyY, out float bodyZ)
        {
            bodyX = bodyY = bodyZ = 0f;
            if (shape == null)
                return;
            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out bodyX, out bodyY);
            bodyZ = Shape3DArrayPlacement.ReadZ(shape);
        }

        /// <summary>
        /// Seeds the options so that the first preview encloses the captured shapes: the center is
        /// the middle of their bounding box, box edges match its extent, and Z and rotation ranges
        /// span the observed values. Example: X in 0..200, Y in 0..100, all Z 0 gives center
        /// (100,50,0), half spans 100/50/0, diagonal about 111.8, Size about 61.5, SizeX 200, SizeY
        /// 100, SizeZ 1.
        /// </summary>
        internal static void FillDefaultsFromSamples(IReadOnlyList<VolumeSelectionSample> samples, VolumeSelectionOptions options)
        {
            if (samples == null || samples.Count == 0 || options == null)
                return;

            // Minimums start at MaxValue and maximums at MinValue so the first sample replaces
            // both; this is sound only because the guard above ensures at least one sample.
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            float minBottomZ = float.MaxValue, maxBottomZ = float.MinValue;
            float minCenterZ = float.MaxValue, maxCenterZ = float.MinValue;
            float minRx = float.MaxValue, maxRx = float.MinValue;
            float minRy = float.MaxValue, maxRy = float.MinValue;
            float minRz = float.MaxValue, maxRz = float.MinValue;

            foreach (VolumeSelectionSample s in samples)
            {
                minX = Math.Min(minX, s.X);
                minY = Math.Min(minY, s.Y);
                minZ = Math.Min(minZ, s.Z);
                maxX = Math.Max(maxX, s.X);
                maxY = Math.Max(maxY, s.Y);
                maxZ = Math.Max(maxZ, s.Z);
                minBottomZ = Math.Min(minBottomZ, s.BottomZ);
                maxBottomZ = Math.Max(maxBottomZ, s.BottomZ);
                minCenterZ = Math.Min(minCenterZ, s.CenterHeightZ);
                maxCenterZ = Math.Max(maxCenterZ, s.CenterHeightZ);
                minRx = Math.Min(minRx, s.Rx);
                maxRx = Math.Max(maxRx, s.Rx);
                minRy = Math.Min(minRy, s.Ry);
                maxRy = Math.Max(maxRy, s.Ry);
                minRz = Math.Min(minRz, s.Rz);
                maxRz = Math.Max(maxRz, s.Rz);
            }

            options.CenterX = 0.5f * (minX + maxX);
            options.CenterY = 0.5f * (minY + maxY);
            options.CenterZ = 0.5f * (minZ + maxZ);

            float halfSpanX = 0.5f * (maxX - minX);
            float halfSpanY = 0.5f * (maxY - minY);
            float halfSpanZ = 0.5f * (maxZ - minZ);
            // Half-diagonal of the bounding box, the distance from its center to a corner.
            float diag = (float)Math.Sqrt(halfSpanX * halfSpanX + halfSpanY * halfSpanY + halfSpanZ * halfSpanZ);
            // Very close shapes give a tiny diagonal; for a single sample every span is 0, so the
            // chain ends at 50 and Size becomes 27.5.
            if (diag < 1f)
                diag = Math.Max(Math.Max(halfSpanX, halfSpanY), halfSpanZ);
            if (diag < 1f)
                diag = 50f;
            // Size is 55% of the half-diagonal, floored at 1 pt, so it is never zero or negative.
            options.Size = Math.Max(1f, diag * 0.55f);
            // Box edges are full lengths, not halves; a flat layout where all Z are equal still
            // gets SizeZ 1 so IsInsideCube has a non-zero depth.
            options.SizeX = Math.Max(1f, maxX - minX);
            options.SizeY = Math.Max(1f, maxY - minY);
            options.SizeZ = Math.Max(1f, maxZ - minZ);

            // The Z range uses the center heights, which is what the BottomZ branch of IsMatch
            // tests.
            options.ZMin = minCenterZ;
            options.ZMax = maxCenterZ;

            // Rotation bounds are raw angles as read; AngleInRange normalizes them to 0..360 when
            // testing.
            options.RxMin = minRx;
            options.RxMax = maxRx;
            options.RyMin = minRy;
            options.RyMax = maxRy;
            options.RzMin = minRz;
            options.RzMax = maxRz;
        }

        /// <summary>
        /// Partitions the samples into hits and misses, selects one group in PowerPoint and returns
        /// its size. With invert set, the non-matching shapes are selected. When the chosen group
        /// is empty, 0 is returned and the current selection is left as it was.
        /// </summary>
        internal static int ApplySelection(
            AppApplication app,
            IReadOnlyList<VolumeSelectionSample> samples,
            VolumeSelectionOptions options,
            bool invert,
            out List<PptShape> applied)
        {
            // Assigned before any check so the out list is non-null even when an exception is
            // thrown below.
            applied = new List<PptShape>();
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            if (samples == null || samples.Count == 0)
                throw new InvalidOperationException("请先选中阵列对象后再打开体积选择。");
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Throws before any shape is touched if the options for the active mode are
            // inconsistent.
            ValidateOptions(options);

            var hits = new List<PptShape>();
            var complement = new List<PptShape>();
            foreach (VolumeSelectionSample s in samples)
            {
                if (s?.Shape == null || IsPreviewHelper(s.Shape))
                    continue;
                if (IsMatch(s, options))
                    hits.Add(s.Shape);
                else
                    complement.Add(s.Shape);
            }

            // The out list is the hits or complement list itself, so callers receive exactly the
            // shapes that were selected.
            applied = invert ? complement : hits;
            if (applied.Count == 0)
                return 0;
            SmartSelectionService.ApplySelectionToShapes(app, applied);
            return applied.Count;
        }

        internal static int ApplySelection(
            AppApplication app,
            IReadOnlyList<VolumeSelectionSample> samples,
            VolumeSelectionOptions options,
            bool invert)
        {
            // Convenience overload for callers that only need the count.
            return ApplySelection(app, samples, options, invert, out _);
        }

        /// <summary>
        /// Selects every candidate that is not currently selected. The current set comes from
        /// previouslySelected, or, when that yields no Ids, from the application's primary
        /// selection. Example: candidates A, B, C with A selected gives B and C; with nothing
        /// selected anywhere, all candidates are selected.
        /// </summary>
        internal static int InvertWithinCandidates(
            AppApplication app,
            IReadOnlyList<VolumeSelectionSample> samples,
            IReadOnlyList<PptShape> previouslySelected,
            out List<PptShape> applied)
        {
            applied = new List<PptShape>();
            if (samples == null || samples.Count == 0)
                throw new InvalidOperationException("请先刷新候选。");

            // Shapes are matched by Id, not by reference, because separate interop wrappers for
            // the same shape need not be the same object.
            var selectedIds = new HashSet<int>();
            if (previouslySelected != null)
            {
                foreach (PptShape sh in previouslySelected)
                {
                    if (sh == null)
                        continue;
                    try
                    {
                        // An Id read that throws just drops that shape from the set instead of
                        // aborting the inversion.
                        selectedIds.Add(sh.Id);
                    }
                    catch
                    {
                    }
                }
            }
            // Fallback to the live selection; any failure while reading it leaves the set empty,
            // which makes every candidate count as unselected.
            if (selectedIds.Count == 0)
            {
                try
                {
                    foreach (PptShape sh in ShapePictureHelper.CollectPrimarySelectedShapes(app))
                    {
                        if (sh == null)
                            continue;
                        try
                        {
                            selectedIds.Add(sh.Id);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            foreach (VolumeSelectionSample s in samples)
            {
                if (s?.Shape == null || IsPreviewHelper(s.Shape))
                    continue;
                int id;
                try
                {
                    // A candidate whose Id cannot be read is skipped, so it ends up neither
                    // selected nor part of the result.
                    id = s.Shape.Id;
                }
                catch
                {
                    continue;
                }
                if (!selectedIds.Contains(id))
                    applied.Add(s.Shape);
            }

            // As in ApplySelection, an empty result leaves the PowerPoint selection unchanged.
            if (applied.Count == 0)
                return 0;
            SmartSelectionService.ApplySelectionToShapes(app, applied);
            return applied.Count;
        }

        /// <summary>
        /// Always uses the live selection, because no explicit list is passed.
        /// </summary>
        internal static int InvertCurrentWithinCandidates(
            AppApplication app,
            IReadOnlyList<VolumeSelectionSample> samples,
            out List<PptShape> applied)
        {
            return InvertWithinCandidates(app, samples, null, out applied);
        }

        internal static int InvertCurrentWithinCandidates(
            AppApplication app,
            IReadOnlyList<VolumeSelectionSample> samples)
        {
            return InvertCurrentWithinCandidates(app, samples, out _);
        }

        /// <summary>
        /// Dispatches on the mode; a null argument or an unknown mode counts as no match. The
        /// BottomZ branch is an inclusive band on CenterHeightZ, widened by Epsilon at both ends.
        /// </summary>
        internal static bool IsMatch(VolumeSelectionSample sample, VolumeSelectionOptions options)
        {
            if (sample == null || options == null)
                return false;

            switch (options.Mode)
            {
                case VolumeSelectionMode.Sphere:
                    return IsInsideSphere(sample, options);
                case VolumeSelectionMode.Cube:
                    return IsInsideCube(sample, options);
                case VolumeSelectionMode.Tetrahedron:
                    return IsInsideTetrahedron(sample, options);
                case VolumeSelectionMode.BottomZ:
                    return sample.CenterHeightZ >= options.ZMin - Epsilon &&
                           sample.CenterHeightZ <= options.ZMax + Epsilon;
                case VolumeSelectionMode.Rotation:
                    return IsRotationMatch(sample, options);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks only the fields the active mode uses, so, for example, a negative SizeX is
        /// accepted in sphere mode. A throw here stops ApplySelection and DeleteFiltered before
        /// anything is selected or deleted.
        /// </summary>
        private static void ValidateOptions(VolumeSelectionOptions options)
        {
            if (options.Mode == VolumeSelectionMode.Sphere ||
                options.Mode == VolumeSelectionMode.Tetrahedron)
            {
                if (options.Size < 0f)
                    throw new InvalidOperationException("半径不能为负。");
            }
            if (options.Mode == VolumeSelectionMode.Sphere && options.InnerRadius < 0f)
                throw new InvalidOperationException("内半径不能为负。");
            // An inner radius equal to the outer one is allowed and leaves only a thin shell at
            // that distance.
            if (options.Mode == VolumeSelectionMode.Sphere && options.InnerRadius > options.Size)
                throw new InvalidOperationException("内半径不能大于外半径。");
            if (options.Mode == VolumeSelectionMode.Cube)
            {
                if (options.SizeX < 0f || options.SizeY < 0f || options.SizeZ < 0f)
                    throw new InvalidOperationException("立方体长宽高不能为负。");
            }
            if (options.Mode == VolumeSelectionMode.BottomZ && options.ZMin > options.ZMax)
                throw new InvalidOperationException("底边高度下限不能大于上限。");
            if (options.Mode == VolumeSelectionMode.Rotation)
            {
                // With no axis enabled, IsRotationMatch would accept every shape, so that case is
                // rejected here.
                if (!options.UseRotationX && !options.UseRotationY && !options.UseRotationZ)
                    throw new InvalidOperationException("请至少勾选一个旋转轴。");
            }
        }

        /// <summary>
        /// Shell test on squared distances, rIn² &lt;= d² &lt;= rOut², which avoids a square root.
        /// Example: center at origin, Size 100, InnerRadius 40, point (30,0,0): d² 900 is below
        /// 1600, so the point falls in the hollow and does not match; (50,0,0) with 2500 does.
        /// </summary>
        private static bool IsInsideSphere(VolumeSelectionSample s, VolumeSelectionOptions o)
        {
            float dx = s.X - o.CenterX;
            float dy = s.Y - o.CenterY;
            float dz = s.Z - o.CenterZ;
            float dist2 = dx * dx + dy * dy + dz * dz;
            float rOut = Math.Max(0f, o.Size);
            // The inner radius is clamped to 0..outer radius, so even unvalidated options give a
            // valid shell.
            float rInMax = Math.Max(0f, Math.Min(o.InnerRadius, rOut));
            // Epsilon is added to squared values here, so the tolerance is in square points rather
            // than points.
            if (dist2 > rOut * rOut + Epsilon)
                return false;
            return dist2 + Epsilon >= rInMax * rInMax;
        }

        /// <summary>
        /// Axis-aligned box centered on the options center; the Size fields are full edge lengths.
        /// Example: CenterX 0 and SizeX 200 accept X from -100 to 100 (plus Epsilon).
        /// </summary>
        private static bool IsInsideCube(VolumeSelectionSample s, VolumeSelectionOptions o)
        {
            float hx = Math.Max(0f, o.SizeX) * 0.5f;
            float hy = Math.Max(0f, o.SizeY) * 0.5f;
            float hz = Math.Max(0f, o.SizeZ) * 0.5f;
            return Math.Abs(s.X - o.CenterX) <= hx + Epsilon &&
                   Math.Abs(s.Y - o.CenterY) <= hy + Epsilon &&
                   Math.Abs(s.Z - o.CenterZ) <= hz + Epsilon;
        }

        /// <summary>
        /// Builds a regular tetrahedron whose four vertices lie on the sphere of radius Size around
        /// the center, along alternate cube-corner directions. Its faces are only r/3 from the
        /// center. Example: Size 100 puts vertices 57.7 pt out on each axis (100/√3). A point 40 pt
        /// from the center toward (-1,-1,-1) lies past the face at 33.3 and fails, while one 90 pt
        /// toward (1,1,1) passes.
        /// </summary>
        private static bool IsInsideTetrahedron(VolumeSelectionSample s, VolumeSelectionOptions o)
        {
            // Clamping to Epsilon means a zero Size gives a tiny tetrahedron that matches only
            // points at the center.
            float r = Math.Max(o.Size, Epsilon);
            var baseDirs = new[]
            {
                new Vec3(1f, 1f, 1f),
                new Vec3(1f, -1f, -1f),
                new Vec3(-1f, 1f, -1f),
                new Vec3(-1f, -1f, 1f),
            };
            var v = new Vec3[4];
            for (int i = 0; i < 4; i++)
            {
                float len = baseDirs[i].Length;
                if (len < Epsilon)
                    return false;
                // Scaling each direction by r/len places the vertex exactly r from the center,
                // whatever the direction's length.
                float scale = r / len;
                v[i] = new Vec3(
                    o.CenterX + baseDirs[i].X * scale,
                    o.CenterY + baseDirs[i].Y * scale,
                    o.CenterZ + baseDirs[i].Z * scale);
            }
            return PointInTetrahedron(new Vec3(s.X, s.Y, s.Z), v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// A point is inside when, for each face, it lies on the same side as the vertex opposite
        /// that face. Comparing against the opposite vertex makes the test independent of vertex
        /// winding order.
        /// </summary>
        private static bool PointInTetrahedron(Vec3 p, Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            return SameHalfSpace(a, b, c, d, p) &&
                   SameHalfSpace(b, c, d, a, p) &&
                   SameHalfSpace(c, d, a, b, p) &&
                   SameHalfSpace(d, a, b, c, p);
        }

        /// <summary>
        /// The cross product gives a normal of the face plane; the dot products give signed,
        /// unnormalized distances of the opposite vertex and of p. When the two signs agree or p is
        /// on the plane, the product is non-negative. The Epsilon applies to the product, which
        /// grows with the tetrahedron's size, so it is not a fixed distance.
        /// </summary>
        private static bool SameHalfSpace(Vec3 t0, Vec3 t1, Vec3 t2, Vec3 other, Vec3 p)
        {
            Vec3 u = t1 - t0;
            Vec3 w = t2 - t0;
            var n = new Vec3(u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X);
            Vec3 toOther = other - t0;
            Vec3 toP = p - t0;
            float sOther = n.X * toOther.X + n.Y * toOther.Y + n.Z * toOther.Z;
            float sP = n.X * toP.X + n.Y * toP.Y + n.Z * toP.Z;
            return sOther * sP >= -Epsilon;
        }

        /// <summary>
        /// All enabled axes must match (logical AND); disabled axes are ignored entirely.
        /// </summary>
        private static bool IsRotationMatch(VolumeSelectionSample s, VolumeSelectionOptions o)
        {
            if (o.UseRotationX && !AngleInRange(s.Rx, o.RxMin, o.RxMax))
                return false;
            if (o.UseRotationY && !AngleInRange(s.Ry, o.RyMin, o.RyMax))
                return false;
            if (o.UseRotationZ && !AngleInRange(s.Rz, o.RzMin, o.RzMax))
                return false;
            return true;
        }

        /// <summary>
        /// Range test on a circle of degrees. When lo &gt; hi after normalizing, the range wraps
        /// through 0. Example: min -10 and max 10 normalize to 350 and 10, so 355 and 5 match while
        /// 180 does not.
        /// </summary>
        private static bool AngleInRange(float angle, float min, float max)
        {
            float a = NormalizeAngle360(angle);
            float lo = NormalizeAngle360(min);
            float hi = NormalizeAngle360(max);
            // Equal bounds select a single angle with half a degree of slack on each side: lo = hi
            // = 90 matches angles strictly between 89.5 and 90.5. This difference is taken
            // directly, without wrapping around 360.
            if (Math.Abs(hi - lo) < Epsilon)
                return Math.Abs(a - lo) < 0.5f;
            if (lo <= hi)
                return a + Epsilon >= lo && a <= hi + Epsilon;
            return a + Epsilon >= lo || a <= hi + Epsilon;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -30 % 360 is -30 and is shifted to 330; 720
        /// becomes 0. The result is always in [0, 360).
        /// </summary>
        private static float NormalizeAngle360(float degrees)
        {
            float t = degrees % 360f;
            if (t < 0f)
                t += 360f;
            return t;
        }

        /// <summary>
        /// Adds the shape's Id, and for groups the Ids of all nested items recursively; errors on
        /// any level are swallowed.
        /// </summary>
        private static void CollectShapeIds(PptShape shape, HashSet<int> sink)
        {
            if (shape == null || sink == null)
                return;
            try
            {
                sink.Add(shape.Id);
            }
            catch
            {
            }
            try
            {
                if ((int)((dynamic)shape).Type == (int)Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (object item in shape.GroupItems)
                        CollectShapeIds((PptShape)item, sink);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the candidates chosen either by preferredTargets or, when none of those are
        /// candidates, by the live selection. The samples list is rewritten in place so the caller
        /// keeps only shapes that still exist. Returns the number of shapes actually deleted.
        /// </summary>
        internal static int DeleteCurrentSelection(AppApplication app, List<VolumeSelectionSample> samples, IReadOnlyList<PptShape> preferredTargets = null)
        {
            // Original appearances are written back before anything is deleted, which also empties
            // HighlightBackup so it holds no deleted shapes.
            ClearContrastHighlight(app);
            if (samples == null || samples.Count == 0)
                return 0;

            // Id lookup restricts deletion to shapes that are candidates; a duplicate Id keeps the
            // last sample.
            var byId = new Dictionary<int, VolumeSelectionSample>();
            foreach (VolumeSelectionSample s in samples)
            {
                if (s?.Shape == null)
                    continue;
                try
                {
                    byId[s.Shape.Id] = s;
                }
                catch
                {
                }
            }

            var deleteIds = new HashSet<int>();
            if (preferredTargets != null)
            {
                foreach (PptShape sh in preferredTargets)
                {
                    if (sh == null)
                        continue;
                    try
                    {
                        if (byId.ContainsKey(sh.Id))
                            deleteIds.Add(sh.Id);
                    }
                    catch
                    {
                    }
                }
            }
            if (deleteIds.Count == 0)
            {
                foreach (PptShape sh in ShapePictureHelper.CollectPrimarySelectedShapes(app))
                {
                    // The live-selection path skips preview helpers, so a selected preview shape
                    // is never deleted here.
                    if (sh == null || IsPreviewHelper(sh))
                        continue;
                    try
                    {
                        if (byId.ContainsKey(sh.Id))
                            deleteIds.Add(sh.Id);
                    }
                    catch
                    {
                    }
                }
            }

            // Nothing targeted means nothing deleted and the samples list is left untouched.
            if (deleteIds.Count == 0)
                return 0;

            int deleted = 0;
            // Collects the samples that survive: shapes not targeted and shapes whose Delete
            // threw. Samples with a null shape or an unreadable Id are dropped from the list.
            var barrier = new List<VolumeSelectionSample>();
            foreach (VolumeSelectionSample s in samples)
            {
                if (s?.Shape == null)
                    continue;
                int id;
                try
                {
                    id = s.Shape.Id;
                }
                catch
                {
                    continue;
                }
                if (!deleteIds.Contains(id))
                {
                    barrier.Add(s);
                    continue;
                }
                try
                {
                    s.Shape.Delete();
                    deleted++;
                }
                catch
                {
                    barrier.Add(s);
                }
            }
            // Clear and AddRange mutate the caller's list rather than returning a new one, which
            // is why the parameter is a List and not a read-only list.
            samples.Clear();
            samples.AddRange(barrier);
            return deleted;
        }

        /// <summary>
        /// OLE color integer for the emphasized outline, written to Line.ForeColor.RGB.
        /// </summary>
        private static readonly int HighlightLineOleRgb = 1089791;

        /// <summary>
        /// Original appearance of every shape changed by the current highlight, keyed by shape Id.
        /// It is static, so it lives across calls until ClearContrastHighlightCore restores and
        /// empties it.
        /// </summary>
        private static readonly Dictionary<int, AppearanceSnapshot> HighlightBackup = new Dictionary<int, AppearanceSnapshot>();

        /// <summary>
        /// Emphasizes selected candidates and dims the others, after first restoring any earlier
        /// highlight. When no selected Id can be read, the method returns after the restore, so
        /// every shape is back to its original look. Screen updating is turned off during the
        /// changes.
        /// </summary>
        internal static void ApplyContrastHighlight(AppApplication app, IReadOnlyList<VolumeSelectionSample> samples, IReadOnlyList<PptShape> selected)
        {
            if (samples == null || samples.Count == 0)
            {
                ClearContrastHighlight(app);
                return;
            }

            bool wasScreenUpdating = true;
            bool restoreScreenUpdating = false;
            try
            {
                if (app != null)
                {
                    dynamic dynApp = app;
                    // The prior value is read and restored later, so a caller that had already
                    // disabled updating does not find it re-enabled.
                    wasScreenUpdating = (bool)dynApp.ScreenUpdating;
                    dynApp.ScreenUpdating = false;
                    restoreScreenUpdating = true;
                }
            }
            catch
            {
            }

            try
            {
                // 先恢复上一轮备份，确保不会把上一次的高亮带入新备份
                ClearContrastHighlightCore();

                var selectedIds = new HashSet<int>();
                if (selected != null)
                {
                    foreach (PptShape sh in selected)
                    {
                        if (sh == null)
                            continue;
                        try { selectedIds.Add(sh.Id); } catch { }
                    }
                }
                if (selectedIds.Count == 0)
                    return;

                foreach (VolumeSelectionSample s in samples)
                {
                    if (s?.Shape == null || IsPreviewHelper(s.Shape))
                        continue;
                    int id;
                    try { id = s.Shape.Id; } catch { continue; }

                    // The snapshot is taken after the restore above, so it records the true
                    // original and not an earlier highlight. A shape whose snapshot fails is
                    // neither backed up nor modified.
                    AppearanceSnapshot snap = CaptureAppearance(s.Shape);
                    if (snap == null)
                        continue;
                    HighlightBackup[id] = snap;

                    if (selectedIds.Contains(id))
                    {
                        EmphasizeSelectedAppearance(s.Shape, snap);
                    }
                    else
                    {
                        DimAppearance(s.Shape, snap);
                    }
                }
            }
            finally
            {
                // Restored in finally so that an exception while highlighting does not leave
                // PowerPoint with screen updating off.
                if (restoreScreenUpdating)
                {
                    try
                    {
                        dynamic dynApp = app;
                        dynApp.ScreenUpdating = wasScreenUpdating;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Restores all highlighted shapes. The app parameter only serves to pause screen updating;
        /// with null, the restore still runs, just without that pause.
        /// </summary>
        internal static void ClearContrastHighlight(AppApplication app = null)
        {
            bool wasScreenUpdating = true;
            bool restoreScreenUpdating = false;
            try
            {
                if (app != null)
                {
                    dynamic dynApp = app;
                    wasScreenUpdating = (bool)dynApp.ScreenUpdating;
                    dynApp.ScreenUpdating = false;
                    restoreScreenUpdating = true;
                }
            }
            catch
            {
            }

            try
            {
                ClearContrastHighlightCore();
            }
            finally
            {
                if (restoreScreenUpdating)
                {
                    try
                    {
                        dynamic dynApp = app;
                        dynApp.ScreenUpdating = wasScreenUpdating;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Each restore swallows its own errors, so one bad shape does not stop the loop and the
        /// backup is always emptied afterwards.
        /// </summary>
        private static void ClearContrastHighlightCore()
        {
            if (HighlightBackup.Count == 0)
                return;
            foreach (AppearanceSnapshot snap in HighlightBackup.Values)
            {
                RestoreAppearance(snap);
            }
            HighlightBackup.Clear();
        }

        /// <summary>
        /// Records only what the highlight changes: fill transparency and line visibility, color,
        /// weight and transparency. Fill and line are read in separate try blocks so a failure in
        /// one keeps the other.
        /// </summary>
        private static AppearanceSnapshot CaptureAppearance(PptShape shape)
        {
            if (shape == null)
                return null;
            var snap = new AppearanceSnapshot { Shape = shape };
            try
            {
                dynamic dynShape = shape;
                try
                {
                    // Fill transparency is recorded only for visible fills; HasFill stays false
                    // otherwise, and no fill change is made or undone for that shape.
                    if ((int)dynShape.Fill.Visible == MsoTriStateTrue)
                    {
                        snap.HasFill = true;
                        snap.FillTransparency = (float)dynShape.Fill.Transparency;
                    }
                }
                catch { }
                try
                {
                    // CapturedLine is set before the reads and reset in the catch, so it is true
                    // only when every line read succeeded.
                    snap.CapturedLine = true;
                    snap.LineVisible = (int)dynShape.Line.Visible == MsoTriStateTrue;
                    if (snap.LineVisible)
                    {
                        snap.LineRgb = (int)dynShape.Line.ForeColor.RGB;
                        snap.LineWeight = (float)dynShape.Line.Weight;
                        snap.LineTransparency = (float)dynShape.Line.Transparency;
                    }
                    else
                    {
                        // For a hidden line these are placeholders. RestoreAppearance just hides
                        // the line again, and the weight of 1 makes the emphasized outline use the
                        // 2.25 pt minimum.
                        snap.LineRgb = 0;
                        snap.LineWeight = 1f;
                        snap.LineTransparency = 0f;
                    }
                }
                catch { snap.CapturedLine = false; }
            }
            catch { return null; }
            return snap;
        }

        // 当前选中项：填充略降透明度，轮廓改为高亮色并加粗
        private static void EmphasizeSelectedAppearance(PptShape shape, AppearanceSnapshot snap)
        {
            // Fill transparency drops by 0.12, floored at 0: 0.30 becomes 0.18 and 0.05 becomes 0.
            // The outline is shown even if it was hidden, which is safe to undo because
            // RestoreAppearance hides it again when LineVisible was false.
            if (shape == null || snap == null)
                return;
            try
            {
                dynamic dynShape = shape;
                if (snap.HasFill)
                {
                    float fillT = Math.Max(0f, snap.FillTransparency - 0.12f);
                    dynShape.Fill.Transparency = fillT;
                }
                if (snap.CapturedLine)
                {
                    dynShape.Line.Visible = MsoTriStateTrue;
                    dynShape.Line.ForeColor.RGB = HighlightLineOleRgb;
                    // The outline keeps its own weight when that is already thicker than the
                    // highlight weight.
                    dynShape.Line.Weight = Math.Max(snap.LineWeight, HighlightLineWeightPt);
                    dynShape.Line.Transparency = 0f;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Minimum outline weight in points for emphasized shapes.
        /// </summary>
        private const float HighlightLineWeightPt = 2.25f;
        /// <summary>
        /// Fraction of the remaining opacity removed from unselected shapes.
        /// </summary>
        private const float UnselectedDimBlend = 0.55f;

        /// <summary>
        /// Moves transparency 55% of the way toward fully transparent, capped at 0.88 so dimmed
        /// shapes stay visible. Example: 0 becomes 0.55, 0.5 becomes 0.775, and 0.8 would be 0.91
        /// but is capped to 0.88. Hidden lines and invisible fills are left alone.
        /// </summary>
        private static void DimAppearance(PptShape shape, AppearanceSnapshot snap)
        {
            if (shape == null || snap == null)
                return;
            try
            {
                dynamic dynShape = shape;
                if (snap.HasFill)
                {
                    float t = snap.FillTransparency + (1f - snap.FillTransparency) * UnselectedDimBlend;
                    if (t > 0.88f)
                        t = 0.88f;
                    dynShape.Fill.Transparency = t;
                }
                if (snap.CapturedLine && snap.LineVisible)
                {
                    float t = snap.LineTransparency + (1f - snap.LineTransparency) * UnselectedDimBlend;
                    if (t > 0.88f)
                        t = 0.88f;
                    dynShape.Line.Transparency = t;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes back only the properties that were captured, so values that could not be read are
        /// never overwritten with defaults. A line that was hidden is hidden again rather than
        /// reset.
        /// </summary>
        private static void RestoreAppearance(AppearanceSnapshot snap)
        {
            if (snap?.Shape == null)
                return;
            try
            {
                dynamic dynShape = snap.Shape;
                if (snap.HasFill)
                    dynShape.Fill.Transparency = snap.FillTransparency;
                if (snap.CapturedLine)
                {
                    if (snap.LineVisible)
                    {
                        dynShape.Line.Visible = MsoTriStateTrue;
                        dynShape.Line.ForeColor.RGB = snap.LineRgb;
                        dynShape.Line.Weight = snap.LineWeight;
                        dynShape.Line.Transparency = snap.LineTransparency;
                    }
                    else
                    {
                        dynShape.Line.Visible = MsoTriStateFalse;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the options center to the mean of the selected shapes' body centers and leaves all
        /// sizes unchanged. Example: shapes at (0,0,0) and (100,50,20) give (50,25,10). Returns
        /// false when there is no app, no options or no usable selection.
        /// </summary>
        internal static bool TryPickCenterFromSelection(AppApplication app, VolumeSelectionOptions options)
        {
            if (app == null || options == null)
                return false;
            List<PptShape> shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes == null || shapes.Count == 0)
                return false;

            float sx = 0f, sy = 0f, sz = 0f;
            int n = 0;
            foreach (PptShape sh in shapes)
            {
                if (sh == null)
                    continue;
                TryGetVolumeBodyCenter(sh, out float x, out float y, out float z);
                sx += x;
                sy += y;
                sz += z;
                n++;
            }
            if (n == 0)
                return false;
            options.CenterX = sx / n;
            options.CenterY = sy / n;
            options.CenterZ = sz / n;
            return true;
        }

        /// <summary>
        /// Replaces the preview on the active slide with one shape that shows the current volume,
        /// or removes it and returns null for non-volume modes. Sphere and tetrahedron are both
        /// drawn as a sphere of radius Size, which for the tetrahedron is the sphere through its
        /// vertices. Every step after creation is wrapped separately, so a styling failure still
        /// returns the helper.
        /// </summary>
        internal static PptShape UpsertPreviewHelper(AppApplication app, VolumeSelectionOptions options)
        {
            Slide slide = (app != null ? app.ActiveWindow?.View?.Slide : null) as Slide;
            if (slide == null || options == null)
                return null;

            // Old helpers are removed first, so switching to the BottomZ or Rotation mode also
            // clears the preview.
            RemovePreviewHelpers(slide);
            if (options.Mode != VolumeSelectionMode.Sphere &&
                options.Mode != VolumeSelectionMode.Cube &&
                options.Mode != VolumeSelectionMode.Tetrahedron)
            {
                return null;
            }

            float widthPt;
            float heightPt;
            float depthPt;
            int shapeType;
            if (options.Mode == VolumeSelectionMode.Cube)
            {
                // Each dimension is at least 2 pt so a zero size still produces a visible shape.
                widthPt = Math.Max(2f, options.SizeX);
                heightPt = Math.Max(2f, options.SizeY);
                depthPt = Math.Max(2f, options.SizeZ);
                shapeType = MsoShapeRectangle;
            }
            else
            {
                float d = Math.Max(2f, options.Size * 2f);
                widthPt = d;
                heightPt = d;
                depthPt = d;
                shapeType = MsoShapeOval;
            }

            // Left and top are offset by half the size so the shape's middle lands on CenterX and
            // CenterY.
            float slideX = options.CenterX - widthPt * 0.5f;
            float slideY = options.CenterY - heightPt * 0.5f;

            PptShape helper;
            try
            {
                dynamic dynSlide = slide;
                helper = (PptShape)dynSlide.Shapes.AddShape(shapeType, slideX, slideY, widthPt, heightPt);
            }
            catch
            {
                return null;
            }

            try
            {
                helper.Name = "FireLorvara 体积预览";
                // The tag is what lets IsPreviewHelper and RemovePreviewHelpers recognize this
                // shape later.
                helper.Tags.Add(PreviewTag, "1");
            }
            catch
            {
            }

            try
            {
                dynamic dynHelper = helper;
                dynHelper.Line.Visible = MsoTriStateTrue;
                dynHelper.Line.ForeColor.RGB = 3900150;
                dynHelper.Line.Weight = 1.25f;
                dynHelper.Fill.Visible = MsoTriStateTrue;
                dynHelper.Fill.ForeColor.RGB = 9684477;
                dynHelper.Fill.Transparency = 0.72f;
            }
            catch
            {
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(helper);
                dynamic dynThreeD = helper.ThreeD;
                dynThreeD.Visible = MsoTriStateTrue;
                if (options.Mode == VolumeSelectionMode.Cube)
                {
                    // The box gets an extrusion as deep as SizeZ, and Z is set to CenterZ minus
                    // half of it. Example: CenterZ 100 and SizeZ 40 give Z 60.
                    ShapeThreeDFormatHelper.ApplyCubeSolidExtrusion(helper, depthPt);
                    dynThreeD.Z = options.CenterZ - depthPt * 0.5f;
                }
                else
                {
                    // The sphere is a flat oval whose top and bottom circular bevels are each half
                    // its width deep and inset, which rounds it into a solid. Z is CenterZ minus
                    // one bevel depth.
                    dynThreeD.Depth = 0f;
                    float bevel = Math.Max(1f, widthPt * 0.5f);
                    dynThreeD.BevelTopType = (int)Microsoft.Office.Core.MsoBevelType.msoBevelCircle;
                    dynThreeD.BevelBottomType = (int)Microsoft.Office.Core.MsoBevelType.msoBevelCircle;
                    dynThreeD.BevelTopDepth = bevel;
                    dynThreeD.BevelBottomDepth = bevel;
                    dynThreeD.BevelTopInset = bevel;
                    dynThreeD.BevelBottomInset = bevel;
                    dynThreeD.Z = options.CenterZ - bevel;
                }
            }
            catch
            {
            }

            try
            {
                // Sent to the back so the translucent preview does not cover the candidates or
                // intercept clicks on them.
                helper.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoSendToBack);
            }
            catch
            {
            }

            return helper;
        }

        /// <summary>
        /// Resolves the slide from the active window; without an active slide view, nothing is
        /// removed.
        /// </summary>
        internal static void RemovePreviewHelpers(AppApplication app)
        {
            Slide slide = (app != null ? app.ActiveWindow?.View?.Slide : null) as Slide;
            if (slide != null)
            {
                RemovePreviewHelpers(slide);
            }
        }

        /// <summary>
        /// Helpers are collected first and deleted afterwards so that deleting does not disturb the
        /// enumeration of slide.Shapes. An error while scanning keeps whatever was found before it.
        /// </summary>
        internal static void RemovePreviewHelpers(Slide slide)
        {
            if (slide == null)
                return;
            var toRemove = new List<PptShape>();
            try
            {
                foreach (PptShape shape in slide.Shapes)
                {
                    if (IsPreviewHelper(shape))
                        toRemove.Add(shape);
                }
            }
            catch
            {
            }
            foreach (PptShape shape in toRemove)
            {
                try
                {
                    shape.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes the shapes that match the options, or those that do not when deleteOutside is
        /// true, and rewrites samples in place with the survivors. Shapes whose Delete throws stay
        /// in the list; preview-helper samples are dropped from it. Returns the number deleted.
        /// </summary>
        internal static int DeleteFiltered(List<VolumeSelectionSample> samples, VolumeSelectionOptions options, bool deleteOutside)
        {
            if (samples == null || samples.Count == 0 || options == null)
                return 0;
            ValidateOptions(options);

            var barrier = new List<VolumeSelectionSample>();
            int deleted = 0;
            foreach (VolumeSelectionSample s in samples)
            {
                if (s?.Shape == null || IsPreviewHelper(s.Shape))
                    continue;
                bool match = IsMatch(s, options);
                bool destroy = deleteOutside ? !match : match;
                if (!destroy)
                {
                    barrier.Add(s);
                    continue;
                }
                try
                {
                    s.Shape.Delete();
                    deleted++;
                }
                catch
                {
                    barrier.Add(s);
                }
            }
            samples.Clear();
            samples.AddRange(barrier);
            return deleted;
        }

        /// <summary>
        /// Looks for the tag by name; the Tags collection is 1-based, hence the loop from 1 to
        /// Count. Any interop error counts as not a helper.
        /// </summary>
        private static bool IsPreviewHelper(PptShape shape)
        {
            if (shape == null)
                return false;
            try
            {
                Tags tags = shape.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), PreviewTag, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The candidate count as text in the current culture, or "0" for a null or empty list.
        /// </summary>
        internal static string FormatCandidateSummary(IReadOnlyList<VolumeSelectionSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return "0";
            return samples.Count.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Minimal immutable vector for the tetrahedron test: only subtraction and length are
        /// needed.
        /// </summary>
        private readonly struct Vec3
        {
            public readonly float X, Y, Z;
            public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
            public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
            public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Saved appearance of one highlighted shape, with the live shape reference used to write
        /// it back. HasFill and CapturedLine say which of the other values are valid.
        /// </summary>
        private sealed class AppearanceSnapshot
        {
            public PptShape Shape { get; set; }
            public bool HasFill { get; set; }
            public float FillTransparency { get; set; }
            public bool LineVisible { get; set; }
            public int LineRgb { get; set; }
            public float LineWeight { get; set; }
            public float LineTransparency { get; set; }
            public bool CapturedLine { get; set; }
        }
    }
}
