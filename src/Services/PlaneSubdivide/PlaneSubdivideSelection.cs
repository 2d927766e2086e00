/*
 * Reads the single selected PowerPoint shape into a selection description: its slide origin, its
 * size and an outline relative to that origin. A sampled filled freeform outline is used when it
 * has at least three points. Otherwise the four corners of the shape's bounding box are used. For
 * sampled outlines, the origin and size come from the outline's own bounds, and a closing
 * duplicate point is dropped before the outline is classified as a quad patch and checked for
 * clipping. The file also holds the display-name tables for source, algorithm and height modes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.PlaneSubdivide
{
    internal static class PlaneSubdivideSourceNames
    {
        internal static readonly string[] All =
        {
            "矩形",
            "选中形状"
        };
    }

    internal static class PlaneSubdivideAlgorithmNames
    {
        internal static readonly string[] All =
        {
            "边中点",
            "Catmull-Clark"
        };
    }

    internal static class PlaneSubdivideHeightModeNames
    {
        internal static readonly string[] All =
        {
            "无",
            "水波",
            "随机起伏",
            "水波+噪波"
        };
    }

    /// <summary>
    /// Outline points are local, measured from OriginSlideX and OriginSlideY. ClipToOutline is set
    /// only when a sampled outline is not an axis-aligned rectangle matching its bounds.
    /// </summary>
    internal sealed class PlaneSubdivideSelectionInfo
    {
        internal float OriginSlideX { get; set; }
        internal float OriginSlideY { get; set; }
        internal float WidthPt { get; set; }
        internal float HeightPt { get; set; }
        internal bool IsQuadPatch { get; set; }
        internal List<(float X, float Y)> OutlineLocal { get; } = new List<(float X, float Y)>();
        internal bool ClipToOutline { get; set; }
    }

    internal static class PlaneSubdivideShapeReader
    {
        private const int MsoAutoShapeType = 1;

        /// <summary>
        /// Succeeds only when exactly one primary selected shape exists; with zero or several, it
        /// returns false and info stays null.
        /// </summary>
        internal static bool TryRead(Application app, out PlaneSubdivideSelectionInfo info)
        {
            info = null;
            if (app == null)
                return false;
            var shapes = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (shapes.Count != 1)
                return false;
            return TryReadShape(shapes[0], out info);
        }

        /// <summary>
        /// Copies only the width and height and discards the origin and outline. The values are not
        /// clamped here, so a 1000pt shape sets WidthPt to 1000 until Normalize limits it to 800.
        /// </summary>
        internal static void TryApplySize(Application app, PlaneSubdivideOptions defaults)
        {
            if (defaults == null || !TryRead(app, out var info))
                return;
            defaults.WidthPt = info.WidthPt;
            defaults.HeightPt = info.HeightPt;
        }

        internal static bool TryReadShape(Shape shape, out PlaneSubdivideSelectionInfo info)
        {
            info = null;
            if (shape == null)
                return false;
            try
            {
                var w = (float)shape.Width;
                var h = (float)shape.Height;
                // Shapes narrower or shorter than 20pt are rejected outright.
                if (w < 20f || h < 20f)
                    return false;

                info = new PlaneSubdivideSelectionInfo
                {
                    OriginSlideX = (float)shape.Left,
                    OriginSlideY = (float)shape.Top,
                    WidthPt = w,
                    HeightPt = h
                };

                // An outline needs at least three points to enclose an area. A sampled outline
                // with fewer points falls through to the bounding-box corners.
                if (ShapeCurvePathSampler.TryExtractFilledFreeformOutline(shape, out var slideOutline)
                    && slideOutline.Count >= 3)
                {
                    // This call replaces the shape's Left, Top, Width and Height with the
                    // outline's own bounds, which can differ from the shape frame.
                    FillOutlineLocal(info, slideOutline);
                    return true;
                }

                // 退化为包围矩形四角
                var isAuto = IsAutoShape(shape);
                // The corners go clockwise from (0,0). ClipToOutline stays false because this
                // outline equals the bounds.
                info.OutlineLocal.Add((0, 0));
                info.OutlineLocal.Add((w, 0));
                info.OutlineLocal.Add((w, h));
                info.OutlineLocal.Add((0, h));
                info.IsQuadPatch = true;
                return true;
            }
            catch
            {
                // Any exception while reading the shape yields false and a null info.
                info = null;
                return false;
            }
        }

        private static void FillOutlineLocal(PlaneSubdivideSelectionInfo info, List<(float X, float Y)> slideOutline)
        {
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            foreach (var p in slideOutline)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            // A 20pt floor gives a degenerate outline, such as one whose points lie on a
            // horizontal line, a usable extent. The point offsets themselves are not stretched.
            var w = Math.Max(20f, maxX - minX);
            var h = Math.Max(20f, maxY - minY);
            info.WidthPt = w;
            info.HeightPt = h;
            info.OriginSlideX = minX;
            info.OriginSlideY = minY;
            // Subtracting the minimum moves the outline's leftmost and topmost extent to 0; for
            // example, slide point (150,90) with minimum (100,80) becomes (50,10).
            foreach (var p in slideOutline)
                info.OutlineLocal.Add((p.X - minX, p.Y - minY));

            // The duplicate is removed before counting, so a closed square sampled as five points
            // counts as four and becomes a quad patch.
            RemoveClosingDuplicate(info.OutlineLocal);
            info.IsQuadPatch = info.OutlineLocal.Count == 4;
            // A triangle or a rotated square is clipped. An axis-aligned rectangle that fills its
            // bounds is not.
            info.ClipToOutline = info.OutlineLocal.Count >= 3
                && !IsAxisAlignedRectangle(info.OutlineLocal, w, h);
        }

        /// <summary>
        /// Only the last point is dropped, and only when it lies within 0.5pt of the first point on
        /// both axes.
        /// </summary>
        private static void RemoveClosingDuplicate(List<(float X, float Y)> outline)
        {
            if (outline.Count < 2)
                return;
            var a = outline[0];
            var b = outline[outline.Count - 1];
            if (Math.Abs(a.X - b.X) < 0.5f && Math.Abs(a.Y - b.Y) < 0.5f)
                outline.RemoveAt(outline.Count - 1);
        }

        /// <summary>
        /// Returns true only when the four points together hit all four bounding corners within
        /// 1.5pt. Because w and h are at least 20, one point cannot match two corners.
        /// </summary>
        private static bool IsAxisAlignedRectangle(IList<(float X, float Y)> outline, float w, float h)
        {
            if (outline.Count != 4)
                return false;
            const float eps = 1.5f;
            var c00 = false;
            var cw0 = false;
            var cwh = false;
            var c0h = false;
            foreach (var p in outline)
            {
                if (Math.Abs(p.X) <= eps && Math.Abs(p.Y) <= eps)
                    c00 = true;
                if (Math.Abs(p.X - w) <= eps && Math.Abs(p.Y) <= eps)
                    cw0 = true;
                if (Math.Abs(p.X - w) <= eps && Math.Abs(p.Y - h) <= eps)
                    cwh = true;
                if (Math.Abs(p.X) <= eps && Math.Abs(p.Y - h) <= eps)
                    c0h = true;
            }

            return c00 && cw0 && cwh && c0h;
        }

        private static bool IsAutoShape(Shape shape)
        {
            try
            {
                // The Type property is read by late binding; any failure in that read counts as
                // not an autoshape.
                return (int)((dynamic)shape).Type == MsoAutoShapeType;
            }
            catch
            {
                return false;
            }
        }
    }
}
