/*
 * Creates tagged, outline-only oval decorations on a slide, classifies AutoShapes by their type
 * codes, and supplies geometry helpers. AddOvalDecor writes the decor flag and a group id onto
 * each oval, and DeleteMagnifyOvalOutlinesForGroup reads those tags to remove a group's untagged
 * AutoShapes while keeping pictures and decor shapes. Shapes are gathered by a recursive walk into
 * groups, and slide positions come from summing offsets up the Parent chain for unrotated shapes
 * only. Most COM reads sit in try blocks, so a failure yields false, null or a skipped step.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
        private static Shape AddOvalDecor(Slide slide, float left, float top, float width, float height,
            string gid, InsetFigureUserOptions opt)
        {
            try
            {
                // 9 is msoShapeOval; the shape is added through a dynamic Shapes call and cast
                // back to the interop Shape.
                Shape sh = (Shape)((dynamic)slide).Shapes.AddShape(9, left, top, width, height);
                try
                {
                    // Full transparency leaves only the outline visible; a failure here or in the
                    // line styling is ignored so the oval is still tagged and returned.
                    dynamic fill = sh.Fill;
                    fill.Transparency = 1f;
                }
                catch
                {
                }

                try
                {
                    ApplyDecorLineStyle(sh.Line, InsetDecorLineStyle.FromOptions(opt));
                }
                catch
                {
                }

                // The decor flag keeps this oval out of DeleteMagnifyOvalOutlinesForGroup, and the
                // gid ties it to one inset group.
                InsetFigureTags.SetOrAdd(sh, "EVNERIA_INSET_DECOR", "1");
                InsetFigureTags.SetOrAdd(sh, "EVNERIA_INSET_GID", gid);
                return sh;
            }
            catch
            {
                // Any failure creating or tagging the shape gives null, so callers must check the
                // result.
                return null;
            }
        }

        /// <summary>矩形类 AutoShape（Type==1）且 AutoShapeType 为 msoShapeRectangle/FlowChartAlternateProcess/Decision/RoundedRectangle（含鉴样框）。</summary>
        private static bool IsRectLike(Shape s)
        {
            try
            {
                // Type 1 is msoAutoShape, checked before AutoShapeType is read.
                if ((int)((dynamic)s).Type != 1)
                    return false;
                int at = Convert.ToInt32(((dynamic)s).AutoShapeType, CultureInfo.InvariantCulture);
                // Accepts AutoShapeType 1, 5, 62 and 63; any failure reading the COM properties
                // counts as not rect-like.
                return at == 1 || at == 5 || at == 62 || at == 63;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>AutoShape（Type==1）且 AutoShapeType 为 msoShapeOval（椭圆装饰）。</summary>
        private static bool IsOvalAutoShape(Shape s)
        {
            try
            {
                if ((int)((dynamic)s).Type != 1)
                    return false;
                return Convert.ToInt32(((dynamic)s).AutoShapeType, CultureInfo.InvariantCulture) == 9;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除页内本层 <c>EVNERIA_INSET_GID==<paramref name="gid"/></c> 的椭圆轮廓（含干扰椭圆）；
        /// 不删图片，不删已有 <c>EVNERIA_INSET_DECOR</c> 矩形/椭圆。
        /// </summary>
        private static void DeleteMagnifyOvalOutlinesForGroup(Slide slide, string gid)
        {
            if (slide == null || string.IsNullOrEmpty(gid))
                return;

            // Shapes are collected first so that deleting does not shift the indexes of the
            // collection being walked.
            var killAll = new List<Shape>();
            AppendAllShapes(slide.Shapes, killAll);
            foreach (Shape s in killAll)
            {
                // The gid match ignores case.
                if (!string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (InsetFigureTags.IsInsetPicture(s))
                    continue;
                if (!string.IsNullOrEmpty(InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR")))
                    continue;
                // Any AutoShape passes, whatever its AutoShapeType, so untagged non-oval
                // AutoShapes of the group are deleted too; delete failures are ignored.
                if (!TryGetShapeType(s, out int st) || st != 1)
                    continue;
                try
                {
                    s.Delete();
                }
                catch
                {
                }
            }
        }

        private static bool IsRotationNotZero(Shape s)
        {
            try
            {
                // Rotations within 0.1 degrees either way count as zero; an unreadable rotation
                // returns true, so callers treat the shape as rotated.
                return Math.Abs((float)((dynamic)s).Rotation) > 0.1f;
            }
            catch
            {
                return true;
            }
        }

        private static List<Shape> SortByArea(List<Shape> pics, bool desc)
        {
            if (!desc)
            {
                // LINQ ordering is stable, so equal areas keep input order; a new list is
                // returned.
                return pics.OrderBy(p => p.Width * p.Height).ToList();
            }

            return pics.OrderByDescending(p => p.Width * p.Height).ToList();
        }

        /// <summary>AABB 与非零面积相交。</summary>
        private static bool Intersects(float aL, float aT, float aW, float aH, float bL, float bT, float bW, float bH,
            out float iL, out float iT, out float iW, out float iH)
        {
            // Example: a=(0,0,10,10), b=(5,5,10,10) gives iL=5, iT=5, right 10, bottom 10, so
            // iW=iH=5 and true; outputs are set even when false and may be negative.
            iL = iT = iW = iH = 0f;
            float ar = aL + aW, ab = aT + aH, br = bL + bW, bb = bT + bH;
            iL = Math.Max(aL, bL);
            iT = Math.Max(aT, bT);
            float ir = Math.Min(ar, br);
            float ibb = Math.Min(ab, bb);
            iW = ir - iL;
            iH = ibb - iT;
            // An overlap of 0.5 or less on either axis counts as none.
            return iW > 0.5f && iH > 0.5f;
        }

        private static bool GetRectSlideAabbUnrotated(Shape sh, out float l, out float t, out float w, out float h)
        {
            l = t = w = h = 0f;
            if (sh == null)
                return false;
            // Rotated shapes are rejected because their Left, Top, Width and Height do not give
            // the rotated bounds.
            if (IsRotationNotZero(sh))
                return false;
            w = (float)sh.Width;
            h = (float)sh.Height;
            l = CumL(sh);
            t = CumT(sh);
            // Sizes of 0.1 or less fail, though the out values still hold what was read.
            return w > 0.1f && h > 0.1f;
        }

        private static float CumL(Shape sh)
        {
            float s = 0f;
            object el = sh;
            // Adds the Left of the shape and of each Shape up its Parent chain, stopping at the
            // first parent that is not a Shape.
            while (el is Shape c)
            {
                s += c.Left;
                el = c.Parent;
            }

            return s;
        }

        private static float CumT(Shape sh)
        {
            float s = 0f;
            object el = sh;
            while (el is Shape c)
            {
                // Same walk as CumL, summing Top.
                s += c.Top;
                el = c.Parent;
            }

            return s;
        }

        /// <summary>递归遍历所有形状（含组合组）。</summary>
        private static void AppendAllShapes(Microsoft.Office.Interop.PowerPoint.Shapes shapes, List<Shape> list)
        {
            // COM collections are 1-based; shapes are added in pre-order, so a group comes before
            // its members.
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape s = shapes[i];
                list.Add(s);
                // If Type can't be read, the shape stays in the list but is not descended into.
                try
                {
                    // 6 = msoGroup
                    if ((int)((dynamic)s).Type == 6)
                    {
                        AppendAllShapes(s.GroupItems, list);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>递归遍历组合内的所有形状。</summary>
        private static void AppendAllShapes(Microsoft.Office.Interop.PowerPoint.GroupShapes g, List<Shape> list)
        {
            for (int i = 1; i <= g.Count; i++)
            {
                Shape s = g[i];
                list.Add(s);
                try
                {
                    // 6 = msoGroup
                    if ((int)((dynamic)s).Type == 6)
                    {
                        AppendAllShapes(s.GroupItems, list);
                    }
                }
                catch
                {
                }
            }
        }

        private static void TryDelete(string p)
        {
            try
            {
                // A missing file is a no-op and any IO error is swallowed.
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch
            {
            }
        }

        /// <summary>递归收集所有形状（含组合组）。</summary>
        internal static void AppendAllShapesPublic(Microsoft.Office.Interop.PowerPoint.Shapes shapes, List<Shape> list)
        {
            AppendAllShapes(shapes, list);
        }

        /// <summary>无旋转形状在幻灯片上的 AABB。</summary>
        internal static bool TryGetShapeSlideAabbUnrotatedPublic(Shape sh, out float l, out float t, out float w, out float h)
        {
            // Null, rotated or near-zero-size shapes return false.
            return GetRectSlideAabbUnrotated(sh, out l, out t, out w, out h);
        }
    }
}
