/*
 * Keeps a side-panel inset picture, which sits beside a main picture on a PowerPoint slide, lined
 * up with that main picture. Shapes are found by walking the slide's shapes, including members of
 * nested groups, and matching tag values for main id, group id and decor kind. When the main
 * picture changes, SyncFollowingMain resizes the inset to the main's box and places it at a gap.
 * It then resizes the group's frame shapes, remaps decor shapes from the old main box to the new
 * one, and rebuilds connectors and scale bars. The gap comes from the journal template's column
 * spacing when that is enabled, else from the user option, else 1.5 mm. COM errors are swallowed
 * step by step, so one failing shape does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
namespace EVNERIA.Services
{
    internal static class InsetSidePanelService
    {
        /// <summary>
        /// Value of the Office MsoShapeType msoLine; SyncSidePanelFrameForGroup skips shapes of
        /// this type, so connector lines are never stretched to the frame rectangle.
        /// </summary>
        private const int MsoLineType = 9;
        /// <summary>
        /// Boxes at or below this size in points count as degenerate; they are rejected before
        /// AffineMapRect divides by the old main's width and height.
        /// </summary>
        private const float MinGeomEpsilonPt = 0.05f;
        /// <summary>
        /// Resolves the gap in this order: null options give 1.5; the journal column spacing is
        /// used when opted in and above 0.01; otherwise the user value is used if above 0.01.
        /// Example: gap 0 with the journal option off returns 1.5.
        /// </summary>
        internal static float ResolveGapMm(InsetFigureUserOptions opt)
        {
            if (opt == null)
            {
                return 1.5f;
            }
            double jgMm;
            if (opt.SidePanelGapUseJournal && TryGetJournalColumnGapMm(out jgMm) && jgMm > 0.01)
            {
                return (float)jgMm;
            }
            // Written as a negated comparison, so a NaN gap also falls back to 1.5.
            if (!(opt.SidePanelGapMm > 0.01f))
            {
                return 1.5f;
            }
            return opt.SidePanelGapMm;
        }
        /// <summary>
        /// Writes the resolved gap back into the options and derives EdgeMarginPt from it. The
        /// options then hold the journal gap when one applies, not the value the user typed.
        /// </summary>
        internal static void SyncGapToEdgeMarginPt(InsetFigureUserOptions opt)
        {
            if (opt == null)
            {
                return;
            }
            opt.SidePanelGapMm = ResolveGapMm(opt);
            opt.EdgeMarginPt = (float)ImageArrangeService.CmToPoints(opt.SidePanelGapMm / 10.0);
            // The edge margin never drops below 2 pt, however small the millimetre gap is.
            if (opt.EdgeMarginPt < 2f)
            {
                opt.EdgeMarginPt = 2f;
            }
        }
        /// <summary>
        /// Returns 0 to mean no width limit: when the journal module is off, the width mode is 0 or
        /// less, or no template resolves. A missing mode defaults to 2. Mode 1 picks the
        /// single-column width and any other positive mode picks the double-column width.
        /// labelLeftMarginPt is always 0 here.
        /// </summary>
        internal static double TryGetJournalMaxColumnWidthCm(out double labelLeftMarginPt)
        {
            labelLeftMarginPt = 0.0;
            if (!JournalTemplateStateStore.IsModuleEnabled(JournalTemplateStateStore.Load()))
            {
                return 0.0;
            }
            JournalUiState ui = JournalTemplateStateStore.Load();
            int wm = ui.JournalWidthMode.GetValueOrDefault(2);
            if (wm <= 0)
            {
                return 0.0;
            }
            JournalTemplate tpl = ResolveCurrentJournalTemplate(ui.LastJournalId);
            if (tpl == null)
            {
                return 0.0;
            }
            if (wm != 1)
            {
                return tpl.DoubleColumnCm;
            }
            return tpl.SingleColumnCm;
        }
        /// <summary>
        /// Stops at the first tagged side-panel inset whose main-id tag parses to mainPictureId. If
        /// that inset has an empty group id, it returns false but insetPicture is still set.
        /// </summary>
        internal static bool TryFindSidePanelForMain(Slide slide, int mainPictureId, out string groupId, out Shape insetPicture)
        {
            groupId = null;
            insetPicture = null;
            if (slide == null || mainPictureId <= 0)
            {
                return false;
            }
            foreach (Shape sh in CollectFlatShapes(slide.Shapes))
            {
                int id;
                if (InsetFigureTags.IsSidePanelInset(sh) && int.TryParse(InsetFigureTags.Get(sh, "EVNERIA_INSET_MAIN_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id == mainPictureId)
                {
                    groupId = InsetFigureTags.Get(sh, "EVNERIA_INSET_GID");
                    insetPicture = sh;
                    return !string.IsNullOrEmpty(groupId);
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes every shape, group members included, whose group-id tag matches
        /// case-insensitively. The list is built before any deletion, so removing shapes does not
        /// shift the indexes being walked. A failed delete is ignored.
        /// </summary>
        internal static void RemoveGroup(Slide slide, string groupId)
        {
            if (slide == null || string.IsNullOrEmpty(groupId))
            {
                return;
            }
            foreach (Shape sh in CollectFlatShapes(slide.Shapes))
            {
                if (string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID"), groupId, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        sh.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// oldMainBBox must be the main's box before the change; the decor remap needs both the old
        /// and the new box. If no tagged side panel points at this main, nothing happens.
        /// </summary>
        internal static void SyncFollowingMain(Slide slide, Shape mainPicture, InsetFigureArrangeCompanionService.MainSlideBBox oldMainBBox, InsetFigureUserOptions optOrNull)
        {
            if (slide == null || mainPicture == null)
            {
                return;
            }
            string gid;
            Shape inset;
            if (!TryFindSidePanelForMain(slide, mainPicture.Id, out gid, out inset))
            {
                return;
            }
            var newMain = default(InsetFigureArrangeCompanionService.MainSlideBBox);
            if (!InsetFigureArrangeCompanionService.TryGetMainSlideBBoxNonRotating(mainPicture, out newMain))
            {
                return;
            }
            // Options, when given, override the placement and gap stored in the inset's tags. With
            // null options the inset's own tags drive the layout, defaulting to 1.5 mm.
            InsetSidePanelPlacement place = optOrNull != null ? optOrNull.SidePanelPlacement : InsetFigureTags.ReadSidePanelPlacement(inset);
            float gapPt = (float)ImageArrangeService.CmToPoints((optOrNull != null ? ResolveGapMm(optOrNull) : InsetFigureTags.ReadSidePanelGapMm(inset, 1.5f)) / 10.0);
            float nw = newMain.Width;
            float nh = newMain.Height;
            // The inset takes exactly the main picture's size, so the pair stays equal in size,
            // offset by the gap.
            float iw = nw;
            float ih = nh;
            var ins = InsetFigureService.InsetPositionSidePanelPublic(newMain.Left, newMain.Top, nw, nh, iw, ih, gapPt, place);
            try
            {
                inset.Left = ins.Item1;
                inset.Top = ins.Item2;
                inset.Width = iw;
                inset.Height = ih;
            }
            catch
            {
            }
            // Frame shapes take the inset's new rectangle, which is why this runs after the inset
            // is placed.
            SyncSidePanelFrameForGroup(slide, gid, ins.Item1, ins.Item2, iw, ih);
            AffineTransformSampleDecorForGroup(slide, gid, mainPicture, oldMainBBox, newMain);
            try
            {
                // Connectors are rebuilt only after both the inset and the decor shapes have
                // moved, because they join those positions.
                InsetFigureService.TryReplaceMagnifyConnectorLinesForGroup(slide, gid);
            }
            catch
            {
            }
            try
            {
                QuickScaleBarService.SyncScaleBarsForPicture(slide, inset);
                QuickScaleBarService.SyncScaleBarsForPicture(slide, mainPicture);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Acts only when the fit option is on and the journal gives a width above 0.01 cm. The
        /// main's box is captured before FitShapeBoundsToMaxWidth changes it, so SyncFollowingMain
        /// can remap decor from the old box.
        /// </summary>
        internal static void TryFitPairToJournalColumn(Slide slide, Shape main, Shape inset, InsetFigureUserOptions opt)
        {
            if (slide == null || main == null || inset == null || opt == null || !opt.SidePanelFitToJournalColumn)
            {
                return;
            }
            double labelLm;
            double maxCm = TryGetJournalMaxColumnWidthCm(out labelLm);
            if (maxCm <= 0.01)
            {
                return;
            }
            var oldBox = default(InsetFigureArrangeCompanionService.MainSlideBBox);
            if (!InsetFigureArrangeCompanionService.TryGetMainSlideBBoxNonRotating(main, out oldBox))
            {
                return;
            }
            double maxPt = ImageArrangeService.CmToPoints(maxCm);
            FigureGroupWidthFit.FitShapeBoundsToMaxWidth(new List<Shape> { main, inset }, maxPt, labelLm);
            SyncFollowingMain(slide, main, oldBox, opt);
        }
        /// <summary>
        /// Builds a binding for each side-panel inset whose host main is in the same list; an inset
        /// whose host is absent is skipped. Shape Ids must be unique in the list, as ToDictionary
        /// throws on a repeated key. A blank inset name is shown as a fixed prefix plus the shape
        /// id.
        /// </summary>
        internal static List<ArrangeInsetBinding> DetectTaggedSidePanelBindings(IReadOnlyList<Shape> shapes)
        {
            List<ArrangeInsetBinding> list = new List<ArrangeInsetBinding>();
            if (shapes == null || shapes.Count == 0)
            {
                return list;
            }
            Dictionary<int, Shape> byId = shapes.Where((Shape s) => s != null).ToDictionary((Shape s) => s.Id, (Shape s) => s);
            foreach (Shape sh in shapes)
            {
                int mid;
                Shape host;
                if (InsetFigureTags.IsSidePanelInset(sh) && int.TryParse(InsetFigureTags.Get(sh, "EVNERIA_INSET_MAIN_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out mid) && byId.TryGetValue(mid, out host))
                {
                    list.Add(new ArrangeInsetBinding
                    {
                        HostShapeId = mid,
                        InsetShapeId = sh.Id,
                        InsetDisplayName = (string.IsNullOrWhiteSpace(sh.Name) ? ("旁置" + sh.Id) : sh.Name),
                        IsSidePanel = true,
                        SidePanelPlacement = InsetFigureTags.ReadSidePanelPlacement(sh),
                        SidePanelGapMm = InsetFigureTags.ReadSidePanelGapMm(sh, 1.5f)
                    });
                }
            }
            return list;
        }
        /// <summary>
        /// Places the inset from a saved binding. Its size is taken from the host box, and the gap
        /// is floored at 0.1 mm. Unlike SyncFollowingMain, it does no decor remapping and syncs
        /// scale bars only for the inset.
        /// </summary>
        internal static void RestoreSidePanelBinding(Slide slide, ArrangeInsetBinding binding, Shape host, Shape inset)
        {
            if (slide == null || binding == null || host == null || inset == null || !binding.IsSidePanel)
            {
                return;
            }
            var hb = default(InsetFigureArrangeCompanionService.MainSlideBBox);
            if (!InsetFigureArrangeCompanionService.TryGetMainSlideBBoxNonRotating(host, out hb))
            {
                return;
            }
            float gapPt = (float)ImageArrangeService.CmToPoints(Math.Max(0.1, binding.SidePanelGapMm) / 10.0);
            var ipos = InsetFigureService.InsetPositionSidePanelPublic(hb.Left, hb.Top, hb.Width, hb.Height, hb.Width, hb.Height, gapPt, binding.SidePanelPlacement);
            try
            {
                inset.Width = hb.Width;
                inset.Height = hb.Height;
                inset.Left = ipos.Item1;
                inset.Top = ipos.Item2;
                ((dynamic)inset).ZOrder(0);
            }
            catch
            {
            }
            string gid = InsetFigureTags.Get(inset, "EVNERIA_INSET_GID");
            // Without a group id, no frame or connector shapes can be found, so those steps are
            // skipped.
            if (!string.IsNullOrEmpty(gid))
            {
                SyncSidePanelFrameForGroup(slide, gid, ipos.Item1, ipos.Item2, hb.Width, hb.Height);
                try
                {
                    InsetFigureService.TryReplaceMagnifyConnectorLinesForGroup(slide, gid);
                }
                catch
                {
                }
            }
            try
            {
                QuickScaleBarService.SyncScaleBarsForPicture(slide, inset);
            }
            catch
            {
            }
        }
        internal static void StripLabelsFromSidePanelInset(Slide slide, Shape inset)
        {
        }
        /// <summary>
        /// True only when the journal module is enabled, a template resolves, and its column
        /// spacing is above 0.01 mm.
        /// </summary>
        private static bool TryGetJournalColumnGapMm(out double mm)
        {
            mm = 0.0;
            if (!JournalTemplateStateStore.IsModuleEnabled(JournalTemplateStateStore.Load()))
            {
                return false;
            }
            JournalTemplate tpl = ResolveCurrentJournalTemplate(JournalTemplateStateStore.Load().LastJournalId);
            if (tpl == null)
            {
                return false;
            }
            mm = tpl.ResolvedColumnSpacingMm;
            return mm > 0.01;
        }
        /// <summary>
        /// Matches either the template Id or its TemplateName, case-insensitively. An unknown or
        /// blank id falls back to the first merged template, and it returns null only when there
        /// are no templates.
        /// </summary>
        private static JournalTemplate ResolveCurrentJournalTemplate(string lastJournalId)
        {
            IReadOnlyList<JournalTemplate> list = JournalTemplateStore.GetMergedTemplates();
            if (list == null || list.Count == 0)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(lastJournalId))
            {
                JournalTemplate hit = list.FirstOrDefault((JournalTemplate j) => string.Equals(j.Id, lastJournalId, StringComparison.OrdinalIgnoreCase) || string.Equals(j.TemplateName, lastJournalId, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    return hit;
                }
            }
            return list[0];
        }
        /// <summary>
        /// Sizes every shape in the group to the given rectangle, except the inset picture itself,
        /// decor kinds "1" and "2", and lines.
        /// </summary>
        private static void SyncSidePanelFrameForGroup(Slide slide, string groupId, float left, float top, float width, float height)
        {
            if (slide == null || string.IsNullOrEmpty(groupId))
            {
                return;
            }
            foreach (Shape sh in CollectFlatShapes(slide.Shapes))
            {
                if (string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID"), groupId, StringComparison.OrdinalIgnoreCase) && !InsetFigureTags.IsInsetPicture(sh))
                {
                    string decor = InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR");
                    if (!string.Equals(decor, "1", StringComparison.Ordinal) && !string.Equals(decor, "2", StringComparison.Ordinal))
                    {
                        try
                        {
                            // If reading Type fails, the shape is not treated as a line and still
                            // gets resized.
                            if ((int)((dynamic)sh).Type == MsoLineType)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            sh.Left = left;
                            sh.Top = top;
                            sh.Width = width;
                            sh.Height = height;
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only decor kind "1" shapes move with the main picture. Each is remapped proportionally
        /// from the old main box to the new one, and its crop is then recomputed from its overlap
        /// with the main picture.
        /// </summary>
        private static void AffineTransformSampleDecorForGroup(Slide slide, string groupId, Shape mainPicture, InsetFigureArrangeCompanionService.MainSlideBBox oldMain, InsetFigureArrangeCompanionService.MainSlideBBox newMain)
        {
            if (slide == null || string.IsNullOrEmpty(groupId))
            {
                return;
            }
            foreach (Shape sh in CollectFlatShapes(slide.Shapes))
            {
                if (!string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID"), groupId, StringComparison.OrdinalIgnoreCase) || !string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR"), "1", StringComparison.Ordinal))
                {
                    continue;
                }
                float dl;
                float dt;
                float dw;
                float dh;
                if (!TryGetShapeSlideBoundingBox(sh, out dl, out dt, out dw, out dh))
                {
                    continue;
                }
                float nl;
                float nt;
                float nw;
                float nh;
                if (AffineMapRect(oldMain, newMain, dl, dt, dw, dh, out nl, out nt, out nw, out nh))
                {
                    try
                    {
                        sh.Left = nl;
                        sh.Top = nt;
                        sh.Width = nw;
                        sh.Height = nh;
                    }
                    catch
                    {
                    }
                    try
                    {
                        InsetFigureService.SetDecorCropNormFromIntersectionPublic(sh, mainPicture, nl, nt, nw, nh);
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Maps a rectangle through normalized coordinates of the old box. Example: old main left
        /// 100, width 200; decor left 150, width 50, giving u0 0.25 and u 0.5. With new main left
        /// 300, width 400, the result is left 400, width 100.
        /// </summary>
        private static bool AffineMapRect(InsetFigureArrangeCompanionService.MainSlideBBox oldM, InsetFigureArrangeCompanionService.MainSlideBBox newM, float left, float top, float width, float height, out float nl, out float nt, out float nw, out float nh)
        {
            nl = (nt = (nw = (nh = 0f)));
            if (oldM.Width <= MinGeomEpsilonPt || oldM.Height <= MinGeomEpsilonPt)
            {
                return false;
            }
            float u0 = (left - oldM.Left) / oldM.Width;
            float v0 = (top - oldM.Top) / oldM.Height;
            float u = (left + width - oldM.Left) / oldM.Width;
            float v = (top + height - oldM.Top) / oldM.Height;
            nl = newM.Left + u0 * newM.Width;
            nt = newM.Top + v0 * newM.Height;
            nw = (u - u0) * newM.Width;
            nh = (v - v0) * newM.Height;
            // Width and height are floored at 1 pt, so a shape never collapses to zero size.
            nw = Math.Max(nw, 1f);
            nh = Math.Max(nh, 1f);
            return !float.IsNaN(nl) && !float.IsNaN(nt);
        }
        /// <summary>
        /// Fails if reading the size throws or either side is below the epsilon. Left and top come
        /// from AccumulateLeftTop rather than the shape's own Left and Top.
        /// </summary>
        private static bool TryGetShapeSlideBoundingBox(Shape sh, out float left, out float top, out float width, out float height)
        {
            left = (top = (width = (height = 0f)));
            if (sh == null)
            {
                return false;
            }
            try
            {
                width = (float)sh.Width;
                height = (float)sh.Height;
            }
            catch
            {
                return false;
            }
            if (width < MinGeomEpsilonPt || height < MinGeomEpsilonPt)
            {
                return false;
            }
            left = FigureRegionExportHelper.AccumulateLeftTop(sh, isX: true);
            top = FigureRegionExportHelper.AccumulateLeftTop(sh, isX: false);
            return true;
        }
        /// <summary>
        /// Depth-first walk: each group shape is added before its members, so the result holds both
        /// the group and everything inside it.
        /// </summary>
        private static List<Shape> CollectFlatShapes(Shapes roots)
        {
            List<Shape> outList = new List<Shape>();
            AppendFlatShapes(roots, outList);
            return outList;
        }
        private static void AppendFlatShapes(Shapes roots, ICollection<Shape> sink)
        {
            if (roots == null || sink == null)
            {
                return;
            }
            // COM shape collections are 1-based, hence the loop from 1 to Count inclusive.
            for (int i = 1; i <= roots.Count; i++)
            {
                Shape sh = roots[i];
                sink.Add(sh);
                try
                {
                    // 6 is msoGroup. A shape whose Type cannot be read is treated as a non-group
                    // and is not descended into.
                    if ((int)((dynamic)sh).Type == 6)
                    {
                        AppendFlatShapes(((dynamic)sh).GroupItems, sink);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Same walk over a group's items, recursing into nested groups through the dynamic
        /// GroupItems call.
        /// </summary>
        private static void AppendFlatShapes(GroupShapes group, ICollection<Shape> sink)
        {
            if (group == null || sink == null)
            {
                return;
            }
            for (int i = 1; i <= group.Count; i++)
            {
                Shape sh = group[i];
                sink.Add(sh);
                try
                {
                    if ((int)((dynamic)sh).Type == 6)
                    {
                        AppendFlatShapes(((dynamic)sh).GroupItems, sink);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
