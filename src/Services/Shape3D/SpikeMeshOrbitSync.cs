/*
 * Binds "spike" shapes to a hub shape on the same slide and keeps them oriented and placed as the
 * hub is turned. All state lives in PowerPoint shape tags: WriteStackSpikeTags stores the spike's
 * normal, seed vector, bottom Z, stacking rectangle and the hub's Id, and the later reads need the
 * flag and normal tags it writes. When the hub's view or rotation changes, CollectSelectionContext
 * gathers hubs and their spikes from the selection plus the slide. TryRelockSpike then rebuilds
 * each spike's orientation from the hub's angles and recentres it on the hub.
 * TryReorderBoundAssemblies finally restacks each hub with its spikes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;

namespace EVNERIA.Services.Shape3D
{
    internal static class SpikeMeshOrbitSync
    {
        /// <summary>
        /// Set to "1" on bound spikes, and IsTaggedSpike accepts only that exact text.
        /// TryReadSpikeBottomZ, TryReadSpikeNormal and TryRelockSpike return false without it,
        /// while TryReadUnboundLayerDepthNormal requires it to be absent.
        /// </summary>
        private const string TagFlag = "EVNERIA_SpikeMeshNrm";
        private const string TagMode = "EVNERIA_SpikeMode";
        /// <summary>
        /// Normal and seed are stored by Format3 as three comma-separated invariant floats and read
        /// back by TryParse3. The stack tag holds four such floats (left, top, width, height), and
        /// the ref-id tag holds the hub's integer Id.
        /// </summary>
        private const string TagNormal = "EVNERIA_SpikeN";
        private const string TagSeed = "EVNERIA_SpikeSeed";
        private const string TagBottomZ = "EVNERIA_SpikeBottomZ";
        private const string TagRefId = "EVNERIA_SpikeRefId";
        private const string TagStack = "EVNERIA_SpikeStack";
        /// <summary>
        /// Written already normalized by WriteLayerDepthNormal, and read back only from shapes that
        /// lack the spike flag.
        /// </summary>
        private const string TagLayerDepth = "EVNERIA_SpikeLayerN";
        /// <summary>
        /// Stored on the hub rather than the spike, either as "1" or removed entirely.
        /// </summary>
        private const string TagLayerInvert = "EVNERIA_SpikeLayerInvert";

        /// <summary>
        /// TryRelockSpike only positions spikes in ModeStack. Any other mode value makes it return
        /// false after the orientation has already been applied.
        /// </summary>
        internal const string ModeStack = "stack";
        internal const string ModeSurface = "surface";

        /// <summary>
        /// A missing tag or any text other than "1" gives false. The result is passed as the invert
        /// argument to the layer reorder helper.
        /// </summary>
        internal static bool IsHubLayerInvert(Shape? hub)
        {
            string raw;
            return hub != null &&
                TryGet(hub, TagLayerInvert, out raw) &&
                raw == "1";
        }

        /// <summary>
        /// Clearing deletes the tag instead of writing "0", so an absent tag and IsHubLayerInvert's
        /// "1" test stay the only two states.
        /// </summary>
        internal static void SetHubLayerInvert(Shape? hub, bool invert)
        {
            if (hub == null)
            {
                return;
            }

            if (invert)
            {
                TrySet(hub, TagLayerInvert, "1");
            }
            else
            {
                TryDeleteTag(hub, TagLayerInvert);
            }
        }

        /// <summary>
        /// Three independent tests, and the first that passes returns true. The boolean results of
        /// both TryGetSceneCenter calls are ignored, so only the out coordinates are used. The
        /// first test is scene-center Y more than half a unit below the hub's.
        /// </summary>
        internal static bool LooksLikeTemplateBelowHub(Shape? template, Shape? hub)
        {
            if (template == null || hub == null)
            {
                return false;
            }

            try
            {
                Shape3DCenterAlignService.TryGetSceneCenter(template, out _, out float tx, out float ty);
                Shape3DCenterAlignService.TryGetSceneCenter(hub, out _, out float hx, out float hy);
                if (ty < hy - 0.5f)
                {
                    return true;
                }

                // Slide-frame centers are compared with a tolerance of at least 8 points or 12% of
                // the hub height. For example, with a hub height of 100 the tolerance is 12, so
                // the template center must lie more than 12 below the hub center. Scene X is also
                // compared with this same tolerance.
                float templateCy = template.Top + template.Height * 0.5f;
                float hubCy = hub.Top + hub.Height * 0.5f;
                float topEpsilon = Math.Max(8f, hub.Height * 0.12f);
                if (templateCy > hubCy + topEpsilon || tx > hx + topEpsilon)
                {
                    return true;
                }

                // Passes when the template's local Z axis points mostly down world Z: the z
                // component is below -0.35 and has the largest magnitude. For example, zw = (0.2,
                // -0.3, -0.9) passes.
                if (Shape3DLocalRotationHelper.TryReadOrientationMatrix(template, out Shape3DLocalAxisMath.Matrix3 rm))
                {
                    Shape3DLocalAxisMath.ExtractLocalAxes(rm, out Shape3DLocalAxisMath.Axis3 _, out Shape3DLocalAxisMath.Axis3 _, out Shape3DLocalAxisMath.Axis3 zw);
                    if (zw.Z < -0.35f && Math.Abs(zw.Z) >= Math.Abs(zw.X) && Math.Abs(zw.Z) >= Math.Abs(zw.Y))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when all tests fail or when any COM or helper call throws.
            return false;
        }
        /// <summary>
        /// Does nothing if either shape is null, and always sets the mode to stack. Floats use the
        /// "R" format so that TryParse3 and TryParse4 recover the same values. The ref id is the
        /// hub's Id, which is later resolved with FindShapeById on the spike's slide.
        /// </summary>
        internal static void WriteStackSpikeTags(
            Shape spike,
            Shape hubSphere,
            float nx,
            float ny,
            float nz,
            float seedNx,
            float seedNy,
            float seedNz,
            float stackLeft,
            float stackTop,
            float stackWidth,
            float stackHeight,
            float bottomZ)
        {
            if (spike == null || hubSphere == null)
            {
                return;
            }

            TrySet(spike, TagFlag, "1");
            TrySet(spike, TagMode, ModeStack);
            TrySet(spike, TagNormal, Format3(nx, ny, nz));
            TrySet(spike, TagSeed, Format3(seedNx, seedNy, seedNz));
            TrySet(spike, TagBottomZ, bottomZ.ToString("R", CultureInfo.InvariantCulture));
            TrySet(spike, TagRefId, hubSphere.Id.ToString(CultureInfo.InvariantCulture));
            TrySet(
                spike,
                TagStack,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:R},{1:R},{2:R},{3:R}",
                    stackLeft,
                    stackTop,
                    stackWidth,
                    stackHeight));
        }

        /// <summary>
        /// Spikes come from CollectSelectionContext, so tagged spikes that are not selected can be
        /// included. The hub is the first collected hub, or otherwise the shape named by the first
        /// spike's ref id. Spikes bound to any other hub are dropped.
        /// </summary>
        internal static bool TryCollectOrderedSpikes(
            Application? app,
            out Shape? hub,
            out List<Shape> spikes)
        {
            hub = null;
            spikes = new List<Shape>();
            var slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                return false;

            CollectSelectionContext(app, slide, out List<Shape> hubs, out List<Shape> selectedSpikes);
            if (selectedSpikes.Count == 0)
                return false;

            if (hubs.Count > 0)
            {
                hub = hubs[0];
            }
            else if (TryGetRefId(selectedSpikes[0], out int hubRefId))
            {
                hub = ShapePictureHelper.FindShapeById(slide, hubRefId);
            }

            if (hub == null)
                return false;

            int hubId = hub.Id;
            var ordered = new List<(Shape Spike, float Span, float Azimuth)>();
            foreach (var s in selectedSpikes)
            {
                if (!TryGetRefId(s, out int refId) || refId != hubId)
                    continue;

                // Span is the stored normal's z. Azimuth is atan2(ny, nx) in radians, in (-π, π].
                // Without a parsable normal, the shape's Id is used as the span.
                float span = 0f;
                float azimuth = 0f;
                if (TryGet(s, TagNormal, out string? nRaw) &&
                    TryParse3(nRaw, out float nx, out float ny, out float nz))
                {
                    span = nz;
                    azimuth = (float)Math.Atan2(ny, nx);
                }
                else
                {
                    span = s.Id;
                    azimuth = 0f;
                }

                ordered.Add((s, span, azimuth));
            }

            if (ordered.Count == 0)
            {
                return false;
            }

            // Sorts by span descending, with ties broken by azimuth ascending. For example,
            // normals (0,1,0.5) and (1,0,0.5) share span 0.5 and have azimuths π/2 and 0, so the
            // second comes first.
            ordered.Sort((a, b) =>
            {
                int c = b.Span.CompareTo(a.Span);
                if (c == 0)
                {
                    return a.Azimuth.CompareTo(b.Azimuth);
                }

                return c;
            });

            foreach (var item in ordered)
            {
                spikes.Add(item.Spike);
            }

            return spikes.Count > 0;
        }

        /// <summary>
        /// Values at or below 0.01 count as absent, the same threshold TryRelockSpike uses. A
        /// parsed but too-small value is still left in bottomZ when this returns false.
        /// </summary>
        internal static bool TryReadSpikeBottomZ(Shape? spike, out float bottomZ)
        {
            bottomZ = 0f;
            if (spike == null || !IsTaggedSpike(spike))
            {
                return false;
            }

            return TryGet(spike, TagBottomZ, out string? raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out bottomZ) &&
                bottomZ > 0.01f;
        }

        /// <summary>
        /// Returns the normal exactly as stored, without normalizing it.
        /// </summary>
        internal static bool TryReadSpikeNormal(Shape? spike, out float nx, out float ny, out float nz)
        {
            nx = ny = nz = 0f;
            if (spike == null || !IsTaggedSpike(spike))
            {
                return false;
            }

            return TryGet(spike, TagNormal, out string? raw) &&
                TryParse3(raw, out nx, out ny, out nz);
        }

        /// <summary>
        /// Normalizes before storing; for example, (3,0,4) is stored as (0.6,0,0.8). A vector
        /// shorter than 1e-5 is stored as (0,0,1). The spike flag is not set here.
        /// </summary>
        internal static void WriteLayerDepthNormal(Shape? spike, float nx, float ny, float nz)
        {
            if (spike == null)
            {
                return;
            }

            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < 0.00001f)
            {
                TrySet(spike, TagLayerDepth, Format3(0f, 0f, 1f));
                return;
            }

            TrySet(spike, TagLayerDepth, Format3(nx / len, ny / len, nz / len));
        }

        /// <summary>
        /// Returns false for flagged spikes, so a bound spike is never reported as carrying an
        /// unbound layer-depth normal.
        /// </summary>
        internal static bool TryReadUnboundLayerDepthNormal(Shape? spike, out float nx, out float ny, out float nz)
        {
            nx = ny = nz = 0f;
            if (spike == null || IsTaggedSpike(spike))
            {
                return false;
            }

            return TryGet(spike, TagLayerDepth, out string? raw) &&
                TryParse3(raw, out nx, out ny, out nz);
        }

        internal static bool HasUnboundLayerDepthNormal(Shape? shape)
        {
            return TryReadUnboundLayerDepthNormal(shape, out _, out _, out _);
        }

        internal static bool IsTaggedSpike(Shape shape)
        {
            return TryGet(shape, TagFlag, out string? raw) && raw == "1";
        }

        /// <summary>
        /// Only the ref-id tag is checked, not the spike flag. Returns false when no shape with
        /// that Id is on the slide.
        /// </summary>
        internal static bool TryResolveHub(Shape? spike, Slide? slide, out Shape? hub)
        {
            hub = null;
            if (spike == null || slide == null || !TryGetRefId(spike, out int refId))
            {
                return false;
            }

            hub = ShapePictureHelper.FindShapeById(slide, refId);
            return hub != null;
        }

        /// <summary>
        /// Needs at least one hub and one spike. The callback's return value is ignored, so this
        /// returns true even if the view fails to apply. Each spike is then relocked against the
        /// hub named by its own ref id, and the stacks are reordered.
        /// </summary>
        internal static bool TryApplyViewWithOrbit(
            Application? app,
            Func<Shape, bool> applyViewToShape)
        {
            if (app == null || applyViewToShape == null)
            {
                return false;
            }

            var slide = app.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
            {
                return false;
            }

            CollectSelectionContext(app, slide, out List<Shape> hubs, out List<Shape> spikes);
            if (hubs.Count == 0 || spikes.Count == 0)
            {
                return false;
            }

            foreach (var hub in hubs)
            {
                applyViewToShape(hub);
            }

            foreach (var spike in spikes)
            {
                TryRelockSpike(spike, slide, null);
            }

            TryReorderBoundAssemblies(hubs, spikes);
            return true;
        }

        /// <summary>
        /// Spikes are relocked even when no hub rotated. The reorder and the true result happen
        /// only if at least one rotateShape call returned true.
        /// </summary>
        internal static bool TryIncrementOrbit(
            Application? app,
            float deltaX,
            float deltaY,
            float deltaZ,
            Func<Shape, float, float, float, bool> rotateShape)
        {
            if (app == null || rotateShape == null)
            {
                return false;
            }

            var slide = app.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
            {
                return false;
            }

            CollectSelectionContext(app, slide, out List<Shape> hubs, out List<Shape> spikes);
            if (hubs.Count == 0 || spikes.Count == 0)
            {
                return false;
            }

            bool any = false;
            foreach (var hub in hubs)
            {
                if (rotateShape(hub, deltaX, deltaY, deltaZ))
                {
                    any = true;
                }
            }

            foreach (var spike in spikes)
            {
                TryRelockSpike(spike, slide, null, false);
            }

            if (any)
            {
                TryReorderBoundAssemblies(hubs, spikes);
            }

            return any;
        }

        /// <summary>
        /// For each non-null hub, builds a list with the hub first followed by the spikes whose ref
        /// id matches it. Hubs with no matching spike produce a one-item list and are skipped.
        /// </summary>
        private static void TryReorderBoundAssemblies(IList<Shape> hubs, IList<Shape> spikes)
        {
            if (hubs == null || spikes == null || spikes.Count == 0)
            {
                return;
            }

            foreach (var hub in hubs)
            {
                if (hub == null)
                {
                    continue;
                }

                var stack = new List<Shape> { hub };
                int hubId = hub.Id;
                foreach (var spike in spikes)
                {
                    if (spike != null &&
                        TryGetRefId(spike, out int refId) &&
                        refId == hubId)
                    {
                        stack.Add(spike);
                    }
                }

                if (stack.Count >= 2)
                {
                    bool invert = IsHubLayerInvert(hub);
                    LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(stack, null, invert);
                }
            }
        }

        /// <summary>
        /// The normal is required. The seed defaults to (0,0,1) only when its tag is missing; an
        /// unparsable seed leaves (0,0,0) because TryParse3 zeroes its outputs. An unparsable
        /// bottom Z stays 0, which skips the bottom-Z passes. A hubHint bypasses the ref-id lookup
        /// entirely.
        /// </summary>
        internal static bool TryRelockSpike(Shape? spike, Slide? slide, Shape? hubHint, bool invertRadialNormal = false)
        {
            if (spike == null || !IsTaggedSpike(spike))
            {
                return false;
            }

            if (!TryGet(spike, TagNormal, out string? nRaw) ||
                !TryParse3(nRaw, out float cnx, out float cny, out float cnz))
            {
                return false;
            }

            float snx = 0f;
            float sny = 0f;
            float snz = 1f;
            if (TryGet(spike, TagSeed, out string? sRaw))
            {
                TryParse3(sRaw, out snx, out sny, out snz);
            }

            float bottomZ = 0f;
            if (TryGet(spike, TagBottomZ, out string? bzRaw))
            {
                float.TryParse(bzRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out bottomZ);
            }

            Shape? hub = hubHint;
            if (hub == null)
            {
                if (!TryGetRefId(spike, out int refId) || slide == null)
                {
                    return false;
                }

                hub = ShapePictureHelper.FindShapeById(slide, refId);
            }

            if (hub == null)
            {
                return false;
            }

            // Uses the raw 3-D angles first and falls back to the PowerPoint angles when the raw
            // read fails.
            if (!Shape3DLocalRotationHelper.TryReadRawThreeDAngles(hub, out float hx, out float hy, out float hz))
            {
                Shape3DLocalRotationHelper.TryReadPptAngles(hub, out hx, out hy, out hz);
            }

            var R_hub = Shape3DLocalAxisMath.FromPptAngles(hx, hy, hz);

            // The camera is copied and 3-D made visible before orientation. Groups and ball-stick
            // assemblies go through the group helpers before the new angles are written.
            Shape3DArrayPlacement.TryCopyThreeDCameraOnly(hub, spike);
            Shape3DSelectionHelper.EnsureThreeDVisible(spike);
            if (Shape3DSelectionHelper.TryIsGroupShape(spike) ||
                ShapeThreeDFormatHelper.TryIsBallStickAssembly(spike))
            {
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(spike);
                Shape3DGroupRotationHelper.TryResetLeafThreeDRotations(spike);
            }

            // invertRadialNormal negates the stored normal for this evaluation only; the tag
            // itself is not changed.
            float evalCnx = invertRadialNormal ? -cnx : cnx;
            float evalCny = invertRadialNormal ? -cny : cny;
            float evalCnz = invertRadialNormal ? -cnz : cnz;

            // The target rotation is built from the hub's matrix, the seed vector and the
            // evaluated normal, then converted back to PowerPoint angles for the spike.
            var R_target = Shape3DLocalAxisMath.ComposeViewThenSeedAlignment(
                R_hub,
                snx,
                sny,
                snz,
                evalCnx,
                evalCny,
                evalCnz);

            Shape3DLocalAxisMath.ToPptAngles(R_target, out float tx, out float ty, out float tz);
            Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(spike, tx, ty, tz);

            // Clears the flat 2-D rotation. Shapes that reject the change are left as they are.
            try
            {
                spike.Rotation = 0f;
            }
            catch
            {
            }

            // A missing or empty mode tag is treated as stack.
            string mode = ModeStack;
            if (TryGet(spike, TagMode, out string? modeRaw) && !string.IsNullOrEmpty(modeRaw))
            {
                mode = modeRaw;
            }

            if (mode == ModeStack)
            {
                // The size is set inside its own try, so a shape that rejects resizing still takes
                // the stored Left and Top. Without a stack rectangle, the spike is centred on the
                // hub instead.
                if (TryGet(spike, TagStack, out string? stackRaw) &&
                    TryParse4(stackRaw, out float sl, out float st, out float sw, out float sh))
                {
                    spike.Left = sl;
                    spike.Top = st;
                    try
                    {
                        spike.Width = sw;
                        spike.Height = sh;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    float cx0 = hub.Left + hub.Width * 0.5f;
                    float cy0 = hub.Top + hub.Height * 0.5f;
                    spike.Left = cx0 - spike.Width * 0.5f;
                    spike.Top = cy0 - spike.Height * 0.5f;
                }

                // The second centring uses whatever Width and Height the first bottom-Z pass left,
                // and bottom Z is then forced again on the recentred shape. The spike always ends
                // with its frame center on the hub's; for example, hub Left 100 and Width 200 give
                // cx 200, so a 50-wide spike gets Left 175.
                if (bottomZ > 0.01f)
                {
                    Shape3DArrayPlacement.TryForceAbsoluteBottomZRecursive(spike, bottomZ);
                }

                float cx = hub.Left + hub.Width * 0.5f;
                float cy = hub.Top + hub.Height * 0.5f;
                spike.Left = cx - spike.Width * 0.5f;
                spike.Top = cy - spike.Height * 0.5f;

                if (bottomZ > 0.01f)
                {
                    Shape3DArrayPlacement.TryForceAbsoluteBottomZRecursive(spike, bottomZ);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A selected spike adds its own Id to the spike set and its ref id to the candidate hub
        /// ids. Any other selected shape adds its own Id as a candidate hub. Every tagged spike on
        /// the slide whose ref id is a candidate is then added, and spikeIds prevents duplicates.
        /// </summary>
        private static void CollectSelectionContext(
            Application? app,
            Slide slide,
            out List<Shape> hubs,
            out List<Shape> spikes)
        {
            hubs = new List<Shape>();
            spikes = new List<Shape>();
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            var refHubIds = new HashSet<int>();
            var spikeIds = new HashSet<int>();

            foreach (var shape in selected)
            {
                if (shape == null)
                {
                    continue;
                }

                if (IsTaggedSpike(shape))
                {
                    if (spikeIds.Add(shape.Id))
                    {
                        spikes.Add(shape);
                    }

                    if (TryGetRefId(shape, out int refId))
                    {
                        refHubIds.Add(refId);
                    }
                }
                else
                {
                    refHubIds.Add(shape.Id);
                }
            }

            foreach (var spike in EnumerateTaggedSpikes(slide))
            {
                if (!TryGetRefId(spike, out int refId))
                {
                    continue;
                }

                if (refHubIds.Contains(refId) && spikeIds.Add(spike.Id))
                {
                    spikes.Add(spike);
                }
            }

            // Candidate ids resolve to hubs only when the shape exists and is not itself a tagged
            // spike. A selected shape with no spikes still becomes a hub and receives the view or
            // rotate callback.
            foreach (var refId in refHubIds)
            {
                var shape = ShapePictureHelper.FindShapeById(slide, refId);
                if (shape != null && !IsTaggedSpike(shape))
                {
                    hubs.Add(shape);
                }
            }

            // This fallback, which runs only when no hub was found, resolves spikes' ref ids
            // without the spike-flag exclusion and removes duplicates by Id.
            if (hubs.Count == 0 && spikes.Count > 0)
            {
                foreach (var spike in spikes)
                {
                    if (TryGetRefId(spike, out int refId))
                    {
                        var hub = ShapePictureHelper.FindShapeById(slide, refId);
                        if (hub != null && !hubs.Exists(h => h.Id == hub.Id))
                        {
                            hubs.Add(hub);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// COM shape collections are 1-based. The sequence is lazy, and Count is re-read on every
        /// iteration.
        /// </summary>
        private static IEnumerable<Shape> EnumerateTaggedSpikes(Slide slide)
        {
            if (slide?.Shapes == null)
            {
                yield break;
            }

            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                var shape = slide.Shapes[i];
                if (IsTaggedSpike(shape))
                {
                    yield return shape;
                }
            }
        }

        /// <summary>
        /// Returns false, with refId 0, when the tag is missing, empty or not an invariant integer.
        /// </summary>
        private static bool TryGetRefId(Shape shape, out int refId)
        {
            refId = 0;
            return TryGet(shape, TagRefId, out string? raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out refId);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so the comma always separates the
        /// components.
        /// </summary>
        private static string Format3(float a, float b, float c)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:R},{1:R},{2:R}",
                a,
                b,
                c);
        }

        /// <summary>
        /// Parts beyond the third are ignored. On a partial failure, the earlier outputs may
        /// already hold parsed values, so callers should rely only on the return value.
        /// </summary>
        private static bool TryParse3(string? raw, out float a, out float b, out float c)
        {
            a = b = c = 0f;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var parts = raw.Split(',');
            return parts.Length >= 3 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c);
        }

        /// <summary>
        /// Same rules as TryParse3, but with four components; extra parts are ignored.
        /// </summary>
        private static bool TryParse4(string? raw, out float a, out float b, out float c, out float d)
        {
            a = b = c = d = 0f;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var parts = raw.Split(',');
            return parts.Length >= 4 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c) &&
                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// A null shape or an empty name does nothing, and delete errors are swallowed.
        /// </summary>
        private static void TryDeleteTag(Shape? shape, string? name)
        {
            if (shape == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            try
            {
                shape.Tags.Delete(name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If Add throws, the tag is deleted and added once more, and a second failure is
        /// swallowed, so callers cannot tell whether the write succeeded. A null value is stored as
        /// empty text, which TryGet reports as absent.
        /// </summary>
        private static void TrySet(Shape shape, string name, string? value)
        {
            try
            {
                shape.Tags.Add(name, value ?? string.Empty);
            }
            catch
            {
                try
                {
                    shape.Tags.Delete(name);
                    shape.Tags.Add(name, value ?? string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// An empty value and any exception both return false, so an empty tag is treated the same
        /// as a missing one.
        /// </summary>
        private static bool TryGet(Shape shape, string? name, out string? value)
        {
            value = null;
            try
            {
                value = shape.Tags[name];
                return !string.IsNullOrEmpty(value);
            }
            catch
            {
                return false;
            }
        }
    }
}
