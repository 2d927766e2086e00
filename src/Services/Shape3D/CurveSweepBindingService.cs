/*
 * Binds an open path shape and a filled profile shape from the active PowerPoint slide's selection
 * into a CurveSweepOptions, and checks and describes those bindings. Each entry point starts with
 * TryReadSlideSelection to get the slide and selected shapes. It then picks the path with
 * TryPickOpenPath and the profile with TryPickProfile, which skips the chosen path. Finally the
 * shape Ids, the slide Id, a profile size/rotation/flip snapshot and the fill colour go into the
 * options. Later calls use TryFindShapeById to resolve those stored Ids against the current slide,
 * so a binding fails if its shape moves to another slide or is deleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>沿路径扫掠：从幻灯片选区绑定路径与截面形状。</summary>
    internal static class CurveSweepBindingService
    {
        /// <summary>
        /// Binds both halves at once, and every step must succeed. Path picking runs first so that
        /// profile picking can exclude the path shape; nothing is written to options unless both
        /// picks succeed.
        /// </summary>
        internal static bool TryCapturePathAndProfileFromSelection(
            Application app,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            options = options ?? new CurveSweepOptions();

            Slide slide;
            IList<Shape> sel;
            if (!TryReadSlideSelection(app, out slide, out sel, out error))
                return false;

            Shape path;
            if (!TryPickOpenPath(sel, out path, out error))
                return false;

            Shape profile;
            if (!TryPickProfile(sel, path, out profile, out error))
                return false;

            return TryWriteBinding(slide, path, profile, options, out error);
        }

        /// <summary>
        /// Updates only the path binding. The profile binding, the profile reference snapshot and
        /// the fill colour are left as they were.
        /// </summary>
        internal static bool TryCapturePathFromSelection(
            Application app,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            Slide slide;
            IList<Shape> sel;
            if (!TryReadSlideSelection(app, out slide, out sel, out error))
                return false;

            Shape path;
            if (!TryPickOpenPath(sel, out path, out error))
                return false;

            try
            {
                options.PathSourceShapeId = path.Id;
                options.PathSourceSlideId = slide.SlideID;
                return true;
            }
            catch
            {
                // Reading Id or SlideID from the COM objects can throw; any such failure is
                // reported as one generic message.
                error = "无法读取路径 Id。";
                return false;
            }
        }

        /// <summary>
        /// Updates only the profile binding. The selection does not need to contain a path.
        /// </summary>
        internal static bool TryCaptureProfileFromSelection(
            Application app,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            Slide slide;
            IList<Shape> sel;
            if (!TryReadSlideSelection(app, out slide, out sel, out error))
                return false;

            // An existing path binding on this same slide is looked up only so its shape can be
            // excluded from profile picking; with no such binding, pathRef stays null and no shape
            // is excluded by Id.
            Shape pathRef = null;
            if (options.HasBoundPath && options.MatchesPathSlide(slide))
                pathRef = TryFindShapeById(slide, options.PathSourceShapeId);

            Shape profile;
            if (!TryPickProfile(sel, pathRef, out profile, out error))
                return false;

            try
            {
                options.ProfileSourceShapeId = profile.Id;
                options.ProfileSourceSlideId = slide.SlideID;
                // The reference snapshot and the fill are refreshed together with the Id, so the
                // stored geometry always describes the shape that is currently bound.
                RefreshProfileReference(profile, options);
                int fill;
                // If the fill cannot be read, the default value set inside TryReadFillRgb is
                // stored instead of the old colour.
                TryReadFillRgb(profile, out fill);
                options.FillRgb = fill;
                return true;
            }
            catch
            {
                error = "无法读取截面属性。";
                return false;
            }
        }

        /// <summary>
        /// 扫掠前在当前幻灯片校验已绑定的路径与截面。
        /// </summary>
        internal static bool TryValidateReadyForProfileSweep(
            Application app,
            CurveSweepOptions options,
            out Slide slide,
            out Shape pathShape,
            out Shape profileShape,
            out string error)
        {
            // The out values are cleared first so that every early return leaves them null. The
            // one exception is slide, which stays set once the active view is known.
            slide = null;
            pathShape = null;
            profileShape = null;
            error = null;
            options = options ?? new CurveSweepOptions();

            // Default stops are added before any check, so they are present even when validation
            // fails.
            options.EnsureDefaultStops();

            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = "请先打开幻灯片。";
                return false;
            }

            slide = (Slide)app.ActiveWindow.View.Slide;

            // The checks run from the cheapest to the costliest: stored Ids, then slide match,
            // then a shape lookup on the slide. Each failure names the one binding the user must
            // redo.
            if (!options.HasBoundPath)
            {
                error = "未绑定路径。请点「选取路径…」。";
                return false;
            }

            if (!options.HasBoundProfile)
            {
                error = "未绑定截面。请点「选取截面…」。";
                return false;
            }

            if (!options.MatchesPathSlide(slide))
            {
                error = "已绑定路径在其他幻灯片，请在本页重新绑定。";
                return false;
            }

            if (!options.MatchesProfileSlide(slide))
            {
                error = "已绑定截面在其他幻灯片，请在本页重新绑定。";
                return false;
            }

            // Both lookups run before either null check, but the path is reported first when both
            // shapes are missing.
            pathShape = TryFindShapeById(slide, options.PathSourceShapeId);
            profileShape = TryFindShapeById(slide, options.ProfileSourceShapeId);

            if (pathShape == null)
            {
                error = "已绑定路径已从幻灯片删除，请重新绑定。";
                return false;
            }

            if (profileShape == null)
            {
                error = "已绑定截面已从幻灯片删除，请重新绑定。";
                return false;
            }

            return true;
        }

        /// <summary>保存扫掠时：以当前幻灯片选区为准刷新路径/截面 Id（不强制框双）。</summary>
        internal static string TrySyncBindingsFromSelection(Application app, CurveSweepOptions options)
        {
            // Never reports an error. It returns either a human-readable summary of what changed
            // or null, and null also covers every failure.
            if (app == null || options == null)
                return null;

            Slide slide;
            IList<Shape> sel;
            string readErr;
            if (!TryReadSlideSelection(app, out slide, out sel, out readErr))
                return null;

            Shape path;
            if (!TryPickOpenPath(sel, out path, out readErr))
                return null;

            var sb = new StringBuilder();
            // Zero stands for "no earlier path binding", so the first capture goes to the refresh
            // message and not the "updated" message.
            int oldPathId = options.HasBoundPath ? options.PathSourceShapeId : 0;

            try
            {
                options.PathSourceShapeId = path.Id;
                options.PathSourceSlideId = slide.SlideID;
            }
            catch
            {
                return null;
            }

            // For example, if the old Id was 12 and the selected path has Id 15, the change is
            // reported; if the old Id was 0 or 15, the current name and position are reported
            // instead.
            if (oldPathId != 0 && oldPathId != path.Id)
            {
                sb.Append(string.Format(
                    "路径绑定已更新为 {0}（Id={1}，原 Id={2}）。",
                    SafeShapeName(path),
                    path.Id,
                    oldPathId));
            }
            else
            {
                // Reading Left/Top can throw; when it does, the message is dropped and the Id
                // update already made still stands.
                try
                {
                    sb.Append(string.Format(
                        "已刷新路径 {0} Id={1} ",
                        SafeShapeName(path),
                        path.Id) +
                        string.Format(
                            "Left={0:F0} Top={1:F0}。",
                            path.Left,
                            path.Top));
                }
                catch
                {
                }
            }

            Shape profile;
            string prfErr;
            // Profile sync is optional here. A selection that holds only a path keeps the old
            // profile binding, and no message says so.
            if (TryPickProfile(sel, path, out profile, out prfErr))
            {
                try
                {
                    int oldProfId = options.HasBoundProfile ? options.ProfileSourceShapeId : 0;
                    options.ProfileSourceShapeId = profile.Id;
                    options.ProfileSourceSlideId = slide.SlideID;
                    RefreshProfileReference(profile, options);

                    int fill;
                    TryReadFillRgb(profile, out fill);
                    options.FillRgb = fill;

                    // A profile message appears only when a bound profile was replaced by a
                    // different one. A first-time bind or a re-bind of the same shape adds no
                    // text.
                    if (oldProfId != 0 && oldProfId != profile.Id)
                    {
                        if (sb.Length > 0)
                            sb.Append(' ');
                        sb.Append(
                            "截面绑定已更新为 " +
                            SafeShapeName(profile) +
                            "。");
                    }
                }
                catch
                {
                }
            }

            // Trim removes the trailing space left by the refresh message format.
            return sb.Length > 0 ? sb.ToString().Trim() : null;
        }

        /// <summary>
        /// Returns a status label for the UI. When slide is null, the slide check is skipped and
        /// the lookup yields null, so the label says the path was deleted.
        /// </summary>
        internal static string DescribePathBinding(CurveSweepOptions options, Slide slide)
        {
            if (options == null || !options.HasBoundPath)
                return "未绑定";

            if (slide != null && !options.MatchesPathSlide(slide))
                return "在其他幻灯片";

            var s = slide != null
                ? TryFindShapeById(slide, options.PathSourceShapeId)
                : null;
            if (s == null)
                return "路径已删除";

            return SafeShapeName(s);
        }

        /// <summary>
        /// Same logic as DescribePathBinding, applied to the profile Id and the profile slide
        /// check.
        /// </summary>
        internal static string DescribeProfileBinding(CurveSweepOptions options, Slide slide)
        {
            if (options == null || !options.HasBoundProfile)
                return "未绑定";

            if (slide != null && !options.MatchesProfileSlide(slide))
                return "在其他幻灯片";

            var s = slide != null
                ? TryFindShapeById(slide, options.ProfileSourceShapeId)
                : null;
            if (s == null)
                return "截面已删除";

            return SafeShapeName(s);
        }

        internal static Shape TryFindShapeById(Slide slide, int shapeId)
        {
            return ShapePictureHelper.FindShapeById(slide, shapeId);
        }

        /// <summary>
        /// 步① 下拉扫掠：以<b>当前选区</b>为准绑定「路径 + 截面」；选区缺少的一方按已有绑定读取。
        /// </summary>
        internal static bool TryBindFromSelectionStrict(
            Application app,
            CurveSweepOptions options,
            out Slide slide,
            out Shape pathShape,
            out Shape profileShape,
            out string bindingNote,
            out string error)
        {
            slide = null;
            pathShape = null;
            profileShape = null;
            bindingNote = null;
            error = null;
            options = options ?? new CurveSweepOptions();
            options.EnsureDefaultStops();

            IList<Shape> sel;
            if (!TryReadSlideSelection(app, out slide, out sel, out error))
                return false;

            string prfErr;
            // Both picks are always tried, so one missing half does not stop the other from being
            // found. When no path is found, profile picking excludes nothing by Id.
            bool hasPath = TryPickOpenPath(sel, out pathShape, out prfErr);
            bool hasProfile = hasPath
                ? TryPickProfile(sel, pathShape, out profileShape, out prfErr)
                : TryPickProfile(sel, null, out profileShape, out prfErr);

            if (!hasPath)
            {
                pathShape = null;
                if (options.HasBoundPath && options.MatchesPathSlide(slide))
                    pathShape = TryFindShapeById(slide, options.PathSourceShapeId);

                if (pathShape == null)
                {
                    error =
                        "步① 未识别到路径。请框选「直线 + 星形」后重试。\r\n" +
                        DescribeSelectionForSweep(sel) + "\r\n" +
                        DescribeOpenPathsOnSlide(slide, options.PathSourceShapeId);
                    return false;
                }

                // The note includes the fallback path's live position and size, which shows the
                // user which line the sweep will use.
                bindingNote = DescribeLivePathNote(pathShape, fromBoundFallback: true);
            }

            if (!hasProfile)
            {
                profileShape = null;
                if (options.HasBoundProfile && options.MatchesProfileSlide(slide))
                    profileShape = TryFindShapeById(slide, options.ProfileSourceShapeId);

                if (profileShape == null)
                {
                    error = "步① 需要截面。请在选区中加入填充截面（如星形）。";
                    // The path is cleared on this failure so the caller does not receive half a
                    // result.
                    pathShape = null;
                    return false;
                }

                string prfHint = "选区未含截面，已按绑定读取 " +
                    SafeShapeName(profileShape) + "。";
                // If both halves came from fallbacks, the path note and the profile hint are
                // joined with a space.
                bindingNote = bindingNote == null ? prfHint : bindingNote + " " + prfHint;
            }

            // Only halves taken from the selection are written. A half resolved from its binding
            // is left untouched, which keeps the stored reference snapshot.
            if (hasPath && hasProfile)
                return TryWriteBinding(slide, pathShape, profileShape, options, out error);

            if (hasPath)
                return TryWritePathBinding(slide, pathShape, options, out error);

            if (hasProfile)
                return TryWriteProfileBinding(slide, profileShape, options, out error);

            // This is reached only when neither half came from the selection. It returns false
            // even if both stored bindings resolved.
            error = "选区中未识别到路径或截面。";
            return false;
        }

        /// <summary>
        /// Builds a one-line summary of the path's name, Id and geometry. If any property read
        /// throws, it falls back to a shorter Id-only message in fallback mode, and to null
        /// otherwise.
        /// </summary>
        private static string DescribeLivePathNote(Shape pathShape, bool fromBoundFallback)
        {
            if (pathShape == null)
                return null;

            try
            {
                string verb = fromBoundFallback ? "选区未含路径，已按绑定实时读取" : "已刷新路径";
                return string.Format(
                        "{0} {1} Id={2} ",
                        verb,
                        SafeShapeName(pathShape),
                        pathShape.Id) +
                    string.Format(
                        "Left={0:F0} Top={1:F0} ",
                        pathShape.Left,
                        pathShape.Top) +
                    string.Format(
                        "W={0:F0} H={1:F0}。",
                        pathShape.Width,
                        pathShape.Height) +
                    (fromBoundFallback ? " 若移动的是其他线条，请框选那条线+截面。" : string.Empty);
            }
            catch
            {
                return fromBoundFallback ? "选区未含路径，已按绑定 Id 读取。" : null;
            }
        }

        /// <summary>
        /// Lists every open-path candidate on the slide with its slide-axis bounds, and marks the
        /// one whose Id matches the bound Id. Rows that throw while being read are left out.
        /// </summary>
        internal static string DescribeOpenPathsOnSlide(Slide slide, int highlightBoundId)
        {
            if (slide == null)
                return string.Empty;

            var paths = new List<Shape>();
            ShapeCurvePathSampler.CollectOpenPathCandidatesFromSlide(slide, paths);
            if (paths.Count == 0)
                return "  （本页未发现开放路径）";

            var sb = new StringBuilder();
            sb.AppendLine("  本页开放路径：");
            foreach (var p in paths)
            {
                try
                {
                    float l, t, w, h;
                    // The return value of the bounds call is ignored, so l and t print whatever
                    // values the call left in them.
                    ShapeCurvePathSampler.TryGetShapeSlideAxisBounds(p, out l, out t, out w, out h);
                    string tag = p.Id == highlightBoundId ? "  <<当前绑定>>" : string.Empty;
                    sb.AppendLine(string.Format(
                        "    {0}  Id={1}  Left={2:F0}  Top={3:F0}{4}",
                        SafeShapeName(p),
                        p.Id,
                        l,
                        t,
                        tag));
                }
                catch
                {
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes all four Ids, the profile snapshot and the fill in one try block. If an exception
        /// is thrown partway, the earlier assignments stay, so the options can hold a partly
        /// updated binding.
        /// </summary>
        private static bool TryWriteBinding(
            Slide slide,
            Shape pathShape,
            Shape profile,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            try
            {
                options.PathSourceShapeId = pathShape.Id;
                options.PathSourceSlideId = slide.SlideID;
                options.ProfileSourceShapeId = profile.Id;
                options.ProfileSourceSlideId = slide.SlideID;
                RefreshProfileReference(profile, options);

                int fill;
                TryReadFillRgb(profile, out fill);
                options.FillRgb = fill;
                return true;
            }
            catch
            {
                error = "无法写入绑定 Id。";
                return false;
            }
        }

        private static bool TryWritePathBinding(
            Slide slide,
            Shape pathShape,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            try
            {
                options.PathSourceShapeId = pathShape.Id;
                options.PathSourceSlideId = slide.SlideID;
                return true;
            }
            catch
            {
                error = "无法写入路径绑定 Id。";
                return false;
            }
        }

        private static bool TryWriteProfileBinding(
            Slide slide,
            Shape profile,
            CurveSweepOptions options,
            out string error)
        {
            error = null;
            try
            {
                options.ProfileSourceShapeId = profile.Id;
                options.ProfileSourceSlideId = slide.SlideID;
                RefreshProfileReference(profile, options);

                int fill;
                TryReadFillRgb(profile, out fill);
                options.FillRgb = fill;
                return true;
            }
            catch
            {
                error = "无法写入截面绑定 Id。";
                return false;
            }
        }

        /// <summary>
        /// The chosen candidate is rejected if it also qualifies as a filled profile, so a closed,
        /// filled shape can never act as the sweep path.
        /// </summary>
        private static bool TryPickOpenPath(
            IList<Shape> selected,
            out Shape pathShape,
            out string error)
        {
            pathShape = ShapeCurvePathSampler.PickBestOpenPath(selected, false);
            if (pathShape == null)
            {
                // The error includes a per-shape dump of the selection so the user can see why
                // nothing qualified.
                error =
                    "未识别到开放路径（直线/曲线）。请同时选中路径与截面。\r\n" +
                    DescribeSelectionForSweep(selected);
                return false;
            }

            if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(pathShape))
            {
                error = "路径必须是线条或开放曲线，不能是填充截面（星形/平行四边形等）。";
                pathShape = null;
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Produces a diagnostic list of the selection with each shape's type code, its name from
        /// DescribeMsoShapeType and whether it qualifies as a path. A shape whose properties throw
        /// still gets a row with a fallback note.
        /// </summary>
        internal static string DescribeSelectionForSweep(IList<Shape> selected)
        {
            if (selected == null || selected.Count == 0)
                return "  当前选区：空";

            var sb = new StringBuilder();
            sb.AppendLine("  当前选区 " + selected.Count + " 个：");
            foreach (var sh in selected)
            {
                if (sh == null)
                    continue;
                try
                {
                    int type = (int)sh.Type;
                    string typeName = DescribeMsoShapeType(type);
                    bool pathOk = ShapeCurvePathSampler.IsOpenPathCandidate(sh);
                    sb.AppendLine(string.Format(
                            "    {0}  Id={1}  Type={2}({3})  {4}  ",
                            SafeShapeName(sh),
                            sh.Id,
                            type,
                            typeName,
                            pathOk ? "可作路径" : "非路径") +
                        string.Format("Left={0:F0} Top={1:F0}", sh.Left, sh.Top));
                }
                catch
                {
                    sb.AppendLine("    " + SafeShapeName(sh) + "  （无法读取类型）");
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Maps only the listed numeric type codes to names; every other code prints as Other.
        /// </summary>
        private static string DescribeMsoShapeType(int type)
        {
            switch (type)
            {
                case 1: return "AutoShape";
                case 5: return "Freeform";
                case 6: return "Group";
                case 9: return "Line";
                case 24: return "Connector";
                default: return "Other";
            }
        }

        private static bool TryPickProfile(
            IList<Shape> selected,
            Shape pathShape,
            out Shape profile,
            out string error)
        {
            profile = null;
            error = null;

            // If the path's Id cannot be read, pathId stays 0 and the Id comparison below skips
            // only shapes whose Id also reads as 0.
            int pathId = 0;
            try
            {
                if (pathShape != null)
                    pathId = pathShape.Id;
            }
            catch
            {
            }

            foreach (var sh in selected)
            {
                if (sh == null)
                    continue;

                try
                {
                    // An Id read that throws is ignored, and the shape is still considered as a
                    // profile.
                    if (sh.Id == pathId)
                        continue;
                }
                catch
                {
                }

                // The single shape is wrapped in an array to reuse the collection test. Any shape
                // that qualifies as a vertical-axis line is never chosen as the profile.
                if (ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(
                        new[] { sh }).Count > 0)
                {
                    continue;
                }

                // The first qualifying shape in selection order wins. Later candidates are
                // ignored, with no ambiguity reported.
                if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(sh))
                {
                    profile = sh;
                    return true;
                }
            }

            error = "请同时选中一个填充截面（任意封闭形状）。";
            return false;
        }

        private static bool TryReadSlideSelection(
            Application app,
            out Slide slide,
            out IList<Shape> selected,
            out string error)
        {
            slide = null;
            selected = null;
            error = null;

            // The null-conditional chain also guards against a window whose view has no slide, and
            // this returns the open-slide error.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = "请先打开幻灯片。";
                return false;
            }

            slide = (Slide)app.ActiveWindow.View.Slide;
            // An empty or null selection is reported separately from a missing slide, so the user
            // gets the exact reason.
            selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected == null || selected.Count == 0)
            {
                error = "请先在幻灯片上选中对象。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The fallback value is assigned before any read, so the out value is always set even when
        /// shape is null or Fill throws.
        /// </summary>
        private static void TryReadFillRgb(Shape shape, out int rgb)
        {
            rgb = 15921906;
            if (shape == null)
                return;
            try
            {
                // The RGB value is cast to int without any range check.
                rgb = (int)shape.Fill.ForeColor.RGB;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blank names and names that throw on read both become the same generic label, which keeps
        /// message formatting free of exceptions.
        /// </summary>
        private static string SafeShapeName(Shape shape)
        {
            try
            {
                string n = shape.Name;
                return string.IsNullOrWhiteSpace(n) ? "形状" : n;
            }
            catch
            {
                return "形状";
            }
        }

        /// <summary>绑定时记录截面的宽/高/旋转/翻转参考。</summary>
        private static void RefreshProfileReference(Shape profile, CurveSweepOptions options)
        {
            if (profile == null || options == null)
                return;

            // Unlike the other helpers, these reads are not wrapped. Callers run this inside their
            // own try blocks, so a throw here fails the surrounding bind.
            options.ProfileReferenceWidthPt = profile.Width;
            options.ProfileReferenceHeightPt = profile.Height;
            options.ProfileReferenceRotationDeg = profile.Rotation;

            bool vFlip, hFlip;
            // Only the flip flags from this call are stored. Its return value is ignored.
            CurveSweepProfileOrientation.TryReadProfileFlip(profile, out vFlip, out hFlip);
            options.ProfileReferenceVerticalFlip = vFlip;
            options.ProfileReferenceHorizontalFlip = hFlip;
        }
    }
}
