/*
 * Resolves the geometry frame for placing shapes on a sphere from a selection. Resolve picks a
 * primary template and reads its effective bottom Z; only if the template shows 3D content does it
 * fill in a pivot center, an orbit radius of bottom Z plus the dialog radius, a radial axis, and a
 * seed direction from the pivot toward the template. BuildPlacementSamples consumes that Frame: it
 * samples a Fibonacci sphere at the orbit radius and rotates the samples so the first one lands on
 * the seed. A frame that Resolve left unfilled makes it fall back to a caller-supplied radius. The
 * remaining private methods are small vector helpers for that rotation.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 从选区解析球面分布几何帧：枢轴中心、bottomZ 轨道半径、径向轴、首对象方向。
    /// </summary>
    internal static class SphereDistributionFrameResolver
    {
        /// <summary>
        /// Floor for the orbit radius, and the shortest pivot-to-template vector still treated as a
        /// direction.
        /// </summary>
        private const float MinOrbitRadiusPt = 0.5f;
        /// <summary>
        /// Bottom Z must exceed this value to count as a real 3D height.
        /// </summary>
        private const float MinOffsetEpsilon = 0.01f;
        /// <summary>
        /// Compared with the shape's Type, read through dynamic dispatch, when the selection helper
        /// did not already report a group.
        /// </summary>
        private const int GroupShapeType = 6;

        /// <summary>
        /// A new Frame is what failure returns: no template or a template only, center (0,0),
        /// UsesBottomHeightRadius false, axis Z and no seed.
        /// </summary>
        internal sealed class Frame
        {
            internal Shape PrimaryTemplate { get; set; }
            internal float CenterX { get; set; }
            internal float CenterY { get; set; }
            internal float OrbitRadiusPt { get; set; }
            internal bool UsesBottomHeightRadius { get; set; }
            internal SphereDistributionAxis DetectedRadialAxis { get; set; } = SphereDistributionAxis.Z;
            internal bool HasSeedDirection { get; set; }
            internal float SeedDx { get; set; }
            internal float SeedDy { get; set; }
            internal float SeedDz { get; set; }
        }

        /// <summary>
        /// Example: bottom Z 30 and dialog radius 20 give an orbit radius of 50. A negative dialog
        /// radius is first raised to 0, and the result never drops below 0.5.
        /// </summary>
        internal static Frame Resolve(IList<Shape> selected, float dialogRadiusPt)
        {
            var frame = new Frame();
            if (selected == null || selected.Count == 0)
            {
                return frame;
            }

            dialogRadiusPt = Math.Max(0f, dialogRadiusPt);
            // If the template filter returns null, the first selected shape is used.
            var template = SphereDistributionTemplateFilter.PickPrimaryTemplate(selected) ?? selected[0];
            frame.PrimaryTemplate = template;

            float bottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(template);
            // Returning here keeps PrimaryTemplate set but UsesBottomHeightRadius false, so
            // BuildPlacementSamples uses its fallback radius.
            if (!TryHasEffectiveThreeD(template, bottomZ))
            {
                return frame;
            }

            // The pivot comes from the whole selection, not only from the template.
            ComputePivotCenter(selected, out float centerX, out float centerY);
            frame.CenterX = centerX;
            frame.CenterY = centerY;
            frame.OrbitRadiusPt = Math.Max(MinOrbitRadiusPt, bottomZ + dialogRadiusPt);
            frame.UsesBottomHeightRadius = true;
            frame.DetectedRadialAxis = SphereDistributionPlacement.DetectThreeDRadialAxis(template);

            // Past the checks above, the template is non-null and the radius is at least 0.5, so
            // this call returns true and a seed is set whenever UsesBottomHeightRadius is.
            if (TryComputeSeedDirection(
                    template,
                    centerX,
                    centerY,
                    frame.OrbitRadiusPt,
                    out float sx,
                    out float sy,
                    out float sz))
            {
                frame.HasSeedDirection = true;
                frame.SeedDx = sx;
                frame.SeedDy = sy;
                frame.SeedDz = sz;
            }

            return frame;
        }

        /// <summary>
        /// Checks in this order: a positive bottom Z, a visible 3D format, a group recognized by
        /// the helper, then a group found through the raw Type value.
        /// </summary>
        private static bool TryHasEffectiveThreeD(Shape shape, float bottomZ)
        {
            if (shape == null)
            {
                return false;
            }
            if (bottomZ > MinOffsetEpsilon)
            {
                return true;
            }
            if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
            {
                return true;
            }
            // A group the helper recognizes counts as 3D as soon as it has at least one leaf; the
            // leaves themselves are not inspected.
            if (Shape3DSelectionHelper.TryIsGroupShape(shape))
            {
                var leaves = new List<Shape>();
                Shape3DSelectionHelper.CollectLeafShapesFromRoot(shape, leaves);
                return leaves.Count > 0;
            }

            // The dynamic Type read and the leaf scan can throw. Any exception is swallowed and
            // the shape counts as not 3D.
            try
            {
                if ((int)((dynamic)shape).Type != GroupShapeType)
                {
                    return false;
                }

                var leaves = new List<Shape>();
                Shape3DSelectionHelper.CollectLeafShapesFromRoot(shape, leaves);
                foreach (var leaf in leaves)
                {
                    if (leaf == null)
                    {
                        continue;
                    }
                    if (Shape3DSelectionHelper.TryIsThreeDVisible(leaf))
                    {
                        return true;
                    }
                    if (Shape3DArrayPlacement.ReadEffectiveBottomZ(leaf) > MinOffsetEpsilon)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The count is raised to at least 2. With a null or unresolved frame, the sphere uses the
        /// fallback radius, raised to at least 5 pt, and no seed rotation is applied.
        /// </summary>
        internal static List<MeshVector3> BuildPlacementSamples(Frame frame, int count, float fallbackRadiusPt)
        {
            count = Math.Max(2, count);
            if (frame == null || !frame.UsesBottomHeightRadius)
            {
                return MeshDistributionSampler.SampleSurfaceFibonacci(Math.Max(5f, fallbackRadiusPt), count);
            }

            var samples = MeshDistributionSampler.SampleSurfaceFibonacci(
                Math.Max(MinOrbitRadiusPt, frame.OrbitRadiusPt),
                count);
            if (frame.HasSeedDirection)
            {
                var seed = new MeshVector3(frame.SeedDx, frame.SeedDy, frame.SeedDz);
                RotateSamplesToSeed(samples, seed);
            }

            return samples;
        }

        /// <summary>
        /// A single shape uses its own scene center. Several shapes use the midpoint of the
        /// bounding box of their scene centers.
        /// </summary>
        private static void ComputePivotCenter(IList<Shape> selected, out float centerX, out float centerY)
        {
            centerX = 0f;
            centerY = 0f;
            if (selected == null || selected.Count == 0)
            {
                return;
            }
            if (selected.Count == 1 && selected[0] != null)
            {
                // The success flag is ignored, so whatever the out values hold becomes the center.
                Shape3DCenterAlignService.TryGetSceneCenter(selected[0], out centerX, out centerY, out _);
                return;
            }
            ComputeScenePivot(selected, out centerX, out centerY);
        }

        /// <summary>
        /// Example: centers (0,0), (100,40) and (20,80) give the box x 0..100 and y 0..80, so the
        /// pivot is (50,40).
        /// </summary>
        private static void ComputeScenePivot(IList<Shape> selected, out float pivotX, out float pivotY)
        {
            pivotX = 0f;
            pivotY = 0f;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (var shape in selected)
            {
                if (shape == null)
                {
                    continue;
                }
                Shape3DCenterAlignService.TryGetSceneCenter(shape, out float cx, out float cy, out _);
                minX = Math.Min(minX, cx);
                minY = Math.Min(minY, cy);
                maxX = Math.Max(maxX, cx);
                maxY = Math.Max(maxY, cy);
            }

            // If every shape is null, the min/max values never change, so min stays above max and
            // the pivot stays (0,0).
            if (minX > maxX || minY > maxY)
            {
                return;
            }
            pivotX = (minX + maxX) * 0.5f;
            pivotY = (minY + maxY) * 0.5f;
        }

        /// <summary>
        /// Forms the vector from the pivot to the template center, using bottom Z as its z
        /// component, and scales it to the orbit radius. Example: dx 30, dy 0, dz 40 has length 50,
        /// so an orbit of 100 gives (60,0,80).
        /// </summary>
        private static bool TryComputeSeedDirection(
            Shape template,
            float pivotX,
            float pivotY,
            float orbitRadius,
            out float sx,
            out float sy,
            out float sz)
        {
            sx = sy = sz = 0f;
            if (template == null || orbitRadius < MinOrbitRadiusPt)
            {
                return false;
            }

            Shape3DCenterAlignService.TryGetSceneCenter(template, out float templateCx, out float templateCy, out _);
            float dx = templateCx - pivotX;
            float dy = templateCy - pivotY;
            float bottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(template);
            float dz = bottomZ;

            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A template sitting on the pivot with no height has no usable direction, so the seed
            // points straight up along +Z at the orbit radius.
            if (length < MinOrbitRadiusPt)
            {
                sx = 0f;
                sy = 0f;
                sz = orbitRadius;
                return true;
            }

            float scale = orbitRadius / length;
            sx = dx * scale;
            sy = dy * scale;
            sz = dz * scale;
            return true;
        }

        /// <summary>
        /// Finds the rotation that turns sample 0 onto the seed direction and applies that same
        /// rotation to every sample. Every sample is then scaled by seedLen / |sample 0|, so the
        /// sphere's radius becomes the seed length.
        /// </summary>
        private static void RotateSamplesToSeed(IList<MeshVector3> samples, MeshVector3 seedVector)
        {
            if (samples == null || samples.Count == 0)
            {
                return;
            }
            float seedLen = seedVector.Length();
            // A near-zero seed leaves all samples unchanged.
            if (seedLen < 0.001f)
            {
                return;
            }

            var sample0 = samples[0];
            float sampleLen = sample0.Length();
            // A zero-length sample 0 gives no rotation. Only that sample is replaced; the others
            // stay unrotated and unscaled.
            if (sampleLen < 0.001f)
            {
                samples[0] = seedVector;
                return;
            }

            MeshVector3 s0 = sample0.Normalized();
            MeshVector3 target = seedVector.Normalized();
            // Rounding can push the dot product just past ±1, which would make Acos return NaN.
            float dot = ClampDot(Dot(s0, target));

            MeshVector3 rotated;
            MeshVector3 rotAxis = new MeshVector3(0f, 0f, 0f);
            float rotAngle = 0f;
            // Nearly parallel: no rotation, so the axis stays zero and the loop below only
            // rescales.
            if (dot > 0.9999f)
            {
                rotated = Scale(sample0, seedLen / sampleLen);
            }
            else if (dot < -0.9999f)
            {
                var perp = PerpendicularUnit(s0);
                rotAxis = perp;
                rotAngle = (float)Math.PI;
                rotated = RodriguesRotate(sample0, perp, (float)Math.PI);
                rotated = Scale(rotated, seedLen / Math.Max(0.001f, rotated.Length()));
            }
            else
            {
                var axis = Cross(s0, target).Normalized();
                float angle = (float)Math.Acos(dot);
                rotAxis = axis;
                rotAngle = angle;
                rotated = RodriguesRotate(sample0, axis, angle);
                rotated = Scale(rotated, seedLen / Math.Max(0.001f, rotated.Length()));
            }

            samples[0] = rotated;
            // The shared rotation reuses the axis and angle chosen for sample 0, so all three
            // branches above use one path.
            var axis2 = rotAxis;
            // Reached from the parallel branch, whose axis was left at zero.
            if (axis2.Length() < 0.0001f)
            {
                for (int i = 1; i < samples.Count; i++)
                {
                    samples[i] = Scale(samples[i], seedLen / sampleLen);
                }
                return;
            }

            axis2 = axis2.Normalized();
            float angle2 = rotAngle;
            for (int i = 1; i < samples.Count; i++)
            {
                var v = samples[i];
                var r = RodriguesRotate(v, axis2, angle2);
                samples[i] = Scale(r, seedLen / sampleLen);
            }
        }

        private static float ClampDot(float dot)
        {
            return Math.Max(-1f, Math.Min(1f, dot));
        }

        private static float Dot(MeshVector3 a, MeshVector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static MeshVector3 Cross(MeshVector3 a, MeshVector3 b)
        {
            return new MeshVector3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        private static MeshVector3 Scale(MeshVector3 v, float scale)
        {
            return new MeshVector3(v.X * scale, v.Y * scale, v.Z * scale);
        }

        /// <summary>
        /// Crosses with the X axis unless n lies mostly along X, and then uses Y so the cross
        /// product cannot vanish. Example: n (1,0,0) crosses with Y to give (0,0,1).
        /// </summary>
        private static MeshVector3 PerpendicularUnit(MeshVector3 v)
        {
            var n = v.Normalized();
            if (Math.Abs(n.X) < 0.9f)
            {
                return Cross(n, new MeshVector3(1f, 0f, 0f)).Normalized();
            }
            return Cross(n, new MeshVector3(0f, 1f, 0f)).Normalized();
        }

        /// <summary>
        /// Rodrigues' formula, v·cos + (k×v)·sin + k(k·v)(1−cos). The axis must be unit length for
        /// the length of v to be kept.
        /// </summary>
        private static MeshVector3 RodriguesRotate(MeshVector3 v, MeshVector3 axisUnit, float angleRad)
        {
            var k = axisUnit;
            float cos = (float)Math.Cos(angleRad);
            float sin = (float)Math.Sin(angleRad);
            var cross = Cross(k, v);
            float dot = Dot(k, v);
            return new MeshVector3(
                v.X * cos + cross.X * sin + k.X * dot * (1f - cos),
                v.Y * cos + cross.Y * sin + k.Y * dot * (1f - cos),
                v.Z * cos + cross.Z * sin + k.Z * dot * (1f - cos));
        }
    }
}
