/*
 * Ribbon callbacks for the shape and 3D tools of the Connect add-in class. Most click handlers run
 * their work inside SafeExecute, pass the host Application to a static service or dialog, and then
 * report the resulting object count in a "FireLorvara" message box. Handlers that open generator
 * or layout dialogs first call TryStartNewUndoEntryBeforeRibbonOperation. Three ribbon edit boxes
 * show cached text fields: Load3DRibbonQuickSettings fills them from stores, the OnChange
 * callbacks parse, reformat and persist them, and the scale buttons parse the cached factor text
 * again at click time. The 3D format and rotation buttons copy on a plain click and paste on a
 * Shift-click.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows.Forms;
using NetOffice.OfficeApi;
using EVNERIA.Services;
using IRibbonControl = NetOffice.OfficeApi.IRibbonControl;
using EVNERIA.UI;
using EVNERIA.Services.Spiral;
using EVNERIA.Services.Shape3D;

namespace EVNERIA
{
    public partial class Connect
    {
        /// <summary>
        /// Opens the group-inner move form with no owner window (null) and the current Application;
        /// whatever the form changes happens inside the form itself.
        /// </summary>
        public void OnGroupInnerMoveClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                global::EVNERIA.UI.GroupInnerMoveForm.ShowForApp(null, Application);
            });
        }

        /// <summary>按 ribbon 控件 Id 映射组内按属性选取方式（FillColor = id 缺省，按填充色）。</summary>
        private static bool TryMapGroupInnerSelectMode(string controlId, out GroupInnerSelectMode mode)
        {
            // The out parameter is assigned before the switch so the default path also leaves it
            // set; an unknown id returns false with mode still FillColor, and callers must check
            // the return value rather than trust mode.
            mode = GroupInnerSelectMode.FillColor;
            switch (controlId)
            {
                // A known id also returns FillColor, so the return value is the only way to tell a
                // real fill-color request from an unrecognized control.
                case "btnGrpSelByFill": mode = GroupInnerSelectMode.FillColor; return true;
                case "btnGrpSelByLineColor": mode = GroupInnerSelectMode.LineColor; return true;
                case "btnGrpSelBySize": mode = GroupInnerSelectMode.Size; return true;
                case "btnGrpSelByWidth": mode = GroupInnerSelectMode.Width; return true;
                case "btnGrpSelByHeight": mode = GroupInnerSelectMode.Height; return true;
                case "btnGrpSelByBottomZ": mode = GroupInnerSelectMode.BottomZ; return true;
                case "btnGrpSelByDepth": mode = GroupInnerSelectMode.Depth; return true;
                default: return false;
            }
        }

        public void OnShapeFilletClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                float r;
                ShapeFilletScope scope;

                // A false result from the dialog means the user backed out, so nothing is applied
                // and no message is shown; r and scope are read only after a true result.
                if (!ShapeFilletForm.TryShow(null, out r, out scope))
                {
                    return;
                }

                // n is whatever count the service reports for the chosen radius and scope, and it
                // is shown as-is, even when it is zero.
                int n = ShapeFilletService.Apply(Application, r, scope);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已对 {0} 个对象应用圆角。", n),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        public void OnShapeOneClick3DClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Apply converts the selection in one call, and its Result carries the sphere, rod
                // and skipped counts that the summary below formats.
                ShowOneClick3DBallStickResult(ShapeOneClick3DService.Apply(Application));
            });
        }

        private static void ShowOneClick3DBallStickResult(ShapeOneClick3DService.Result result)
        {
            // The skipped clause is added only when SkippedCount is above zero; for 3 spheres, 2
            // rods and 1 skipped, the text reads sphere 3, rod 2, then a skipped-1 clause, and any
            // host hint follows after a blank line.
            MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "已转为可编辑三维球棍：球 {0}、棍 {1}{2}。",
                    result.SphereCount,
                    result.RodCount,
                    result.SkippedCount > 0 ? string.Format(CultureInfo.CurrentCulture, "，跳过 {0} 个", result.SkippedCount) : string.Empty) + AppendThreeDHostHint(),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        public void OnShapeOneClick3DSphereClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The four preset handlers differ only in the PresetKind passed in and the Chinese
                // label used in the message.
                ShowOneClick3DResult(ShapeOneClick3DService.ApplyPreset(Application, ShapeOneClick3DService.PresetKind.Sphere), "球体");
            });
        }

        public void OnShapeOneClick3DRodClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                ShowOneClick3DResult(ShapeOneClick3DService.ApplyPreset(Application, ShapeOneClick3DService.PresetKind.Rod), "圆棍");
            });
        }

        public void OnShapeOneClick3DCubeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                ShowOneClick3DResult(ShapeOneClick3DService.ApplyPreset(Application, ShapeOneClick3DService.PresetKind.Cube), "立方体");
            });
        }

        public void OnShapeOneClick3DCrystalClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                ShowOneClick3DResult(ShapeOneClick3DService.ApplyPreset(Application, ShapeOneClick3DService.PresetKind.Crystal), "水晶");
            });
        }

        /// <summary>
        /// Shared summary for the preset conversions: ConvertedCount is followed directly by the
        /// kind label, so 5 converted spheres with 0 skipped produce just the processed-5 sentence
        /// with no skipped clause.
        /// </summary>
        private static void ShowOneClick3DResult(ShapeOneClick3DService.Result result, string kindLabel)
        {
            MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "已处理 {0} 个{1}{2}。",
                    result.ConvertedCount,
                    kindLabel,
                    result.SkippedCount > 0 ? string.Format(CultureInfo.CurrentCulture, "，跳过 {0} 个", result.SkippedCount) : string.Empty) + AppendThreeDHostHint(),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the text appended to the 3D result messages, built from whatever
        /// TryConsumeAppearanceHint provides.
        /// </summary>
        private static string AppendThreeDHostHint()
        {
            string hint;
            // When no hint is available, an empty string is returned, so the message ends at its
            // summary sentence.
            if (!OfficeThreeDHostCaps.TryConsumeAppearanceHint(out hint))
            {
                return string.Empty;
            }

            // Two line breaks leave a blank line between the count sentence and the hint.
            return Environment.NewLine + Environment.NewLine + hint;
        }

        public void OnShapeTrailClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // This call comes before the dialog-driven service, so it precedes any change the
                // trail tool makes; the fillet and one-click 3D handlers above do not make this
                // call.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                ShapeTrailService.RunWithDialog(Application);
            });
        }

        public void OnShapeUnifyClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // A null control yields a null id, which ResolveShapeUnifyKind maps to Size.
                RunShapeUnify(ResolveShapeUnifyKind(control != null ? control.Id : null));
            });
        }

        /// <summary>
        /// Maps the pressed button to the property to unify; an empty or null id and any id not
        /// listed both fall back to Size.
        /// </summary>
        private static ShapeUniformSizeService.ShapeUnifyKind ResolveShapeUnifyKind(string controlId)
        {
            if (string.IsNullOrEmpty(controlId))
            {
                return ShapeUniformSizeService.ShapeUnifyKind.Size;
            }

            switch (controlId)
            {
                case "btnShapeUnifyWidth":
                    return ShapeUniformSizeService.ShapeUnifyKind.Width;
                case "btnShapeUnifyHeight":
                    return ShapeUniformSizeService.ShapeUnifyKind.Height;
                case "btnShapeUnifyFill":
                    return ShapeUniformSizeService.ShapeUnifyKind.Fill;
                case "btnShapeUnifyBorder":
                    return ShapeUniformSizeService.ShapeUnifyKind.Border;
                case "btnShapeUnifyLineWeight":
                    return ShapeUniformSizeService.ShapeUnifyKind.LineWeight;
                case "btnShapeUnifyFont":
                    return ShapeUniformSizeService.ShapeUnifyKind.Font;
                // Any id other than the six listed cases, including one meant for size, ends up
                // here and selects Size.
                default:
                    return ShapeUniformSizeService.ShapeUnifyKind.Size;
            }
        }

        private void RunShapeUnify(ShapeUniformSizeService.ShapeUnifyKind kind)
        {
            // Called before ApplyUnify so that it precedes the unify edits.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);

            // changed is the number of objects the service altered; DescribeKind supplies the
            // label used in both possible messages.
            int changed = ShapeUniformSizeService.ApplyUnify(Application, kind);
            string label = ShapeUniformSizeService.DescribeKind(kind);
            // Zero or a negative count is treated as failure and gets a warning that mentions the
            // editable-text requirement for the font case; the method returns early, so the
            // success message never appears together with it.
            if (changed <= 0)
            {
                MessageBox.Show(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "未能统一{0}。请确认选中对象均可设置该项（统一字体需带可编辑文本）。",
                        label),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // On success the count and the kind label are shown; the message text states that
            // values were matched to the first selected object.
            MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "已将 {0} 个对象的{1}统一为与第一个选中对象一致。",
                    changed,
                    label),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        public void On3DGenSphereArrayClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Unlike the other generator handlers, this one makes no undo-entry call before
                // opening its dialog.
                EVNERIA.Services.SphereArray.SphereArrayBuilderService.RunWithDialog(Application);
            });
        }

        public void On3DGenSpiralClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Same undo-entry-then-dialog order as the trail tool; the spiral, square summary,
                // taiji and summary diagram handlers all follow this pattern.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SpiralToolService.RunWithDialog(Application);
            });
        }

        public void OnSquareSummaryDiagramClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SquareSummaryDiagramService.RunWithDialog(Application);
            });
        }

        public void OnTaijiDiagramClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                TaijiDiagramService.RunWithDialog(Application);
            });
        }

        public void OnSummaryDiagramClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SummaryDiagramService.RunWithDialog(Application);
            });
        }

        /// <summary>
        /// Reads the live modifier state when the click is handled; the bitwise test means Shift
        /// held together with Ctrl or Alt still counts as Shift down.
        /// </summary>
        private static bool IsShiftDown()
        {
            return (Control.ModifierKeys & Keys.Shift) != 0;
        }

        public void On3DFormatCopyPasteClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Shift-click pastes the stored 3D format and reports how many objects received
                // it; the early return keeps the copy branch from running as well.
                if (IsShiftDown())
                {
                    int n = Shape3DMaterialService.PasteFormat(Application);
                    MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, "已粘贴三维格式到 {0} 个对象。", n),
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // A plain click copies the format, and the message reminds the user that the next
                // click with Shift held pastes it.
                Shape3DMaterialService.CopyFormat(Application);
                MessageBox.Show("已复制三维格式。按住 Shift 再点可粘贴。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        public void On3DRotationCopyPasteClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Same plain-click-copies, Shift-click-pastes scheme as the format button, applied
                // to 3D rotation.
                if (IsShiftDown())
                {
                    int n = Shape3DMaterialService.PasteRotation(Application);
                    MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, "已粘贴三维旋转到 {0} 个对象。", n),
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                Shape3DMaterialService.CopyRotation(Application);
                MessageBox.Show("已复制三维旋转。按住 Shift 再点可粘贴。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        public void On3DDupInPlaceClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Makes a single in-place duplicate pass; created is a collection, and its Count
                // is the number of new objects reported.
                var created = Shape3DDuplicateService.DuplicateInPlaceOnce(Application);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已原位复制 {0} 个对象。", created.Count),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        public void On3DDupBatchClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The selection is counted before the dialog opens, so an empty selection never
                // shows the form.
                int selCount = ShapePictureHelper.CollectSelectedShapes(Application).Count;
                if (selCount == 0)
                {
                    // The exception is thrown inside the SafeExecute lambda, so it leaves through
                    // that wrapper and no dialog or duplication follows.
                    throw new InvalidOperationException("请先选中要复制的对象。");
                }

                int copyCount;
                bool autoOffset;
                // selCount is passed to the batch form; copyCount and autoOffset are used only
                // when the form returns true.
                if (!Shape3DDuplicateBatchForm.TryShow(null, selCount, out copyCount, out autoOffset))
                {
                    return;
                }

                // Duplicates the selection copyCount times, with autoOffset deciding whether
                // copies are shifted; the message reports the number of objects created rather
                // than the number of passes.
                var created = Shape3DDuplicateService.DuplicateInPlace(Application, copyCount, autoOffset);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已批量原位复制，新建 {0} 个对象。", created.Count),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        public void On3DQuickActivatePerspectiveClick(IRibbonControl control)
        {
            // The quick-adjust handlers do not call SafeExecute themselves; RunQuickAdjust wraps
            // the service call, so each handler only chooses an action and its success text.
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ActivatePerspective, "已激活透视。");
        }

        public void On3DQuickClearPerspectiveClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearPerspective, "已清除透视。");
        }

        public void On3DQuickClearBevelTopClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearBevelTop, "已清除顶部棱台。");
        }

        public void On3DQuickClearBevelBottomClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearBevelBottom, "已清除底部棱台。");
        }

        public void On3DQuickBevelTopToBottomClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.BevelTopToBottom, "已将顶部棱台复制到底部。");
        }

        public void On3DQuickBevelBottomToTopClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.BevelBottomToTop, "已将底部棱台复制到顶部。");
        }

        public void On3DQuickSwapBevelClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.SwapBevelTopBottom, "已互换顶底棱台。");
        }

        public void On3DQuickClearAllThreeDClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearAllThreeD, "已清除所有三维。");
        }

        public void On3DQuickClearThreeDFormatClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearThreeDFormat, "已清除三维格式。");
        }

        public void On3DQuickClearThreeDRotationClick(IRibbonControl control)
        {
            RunQuickAdjust(Shape3DQuickAdjustService.Action.ClearThreeDRotation, "已清除三维旋转。");
        }

        public void On3DRandomDistributeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The undo-entry call runs before the form opens, so it happens even when the user
                // then cancels.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);

                // The using block disposes the form once the randomize step finishes or is
                // cancelled, including the early return.
                using (var form = new ShapeRandomizeForm())
                {
                    // Cancelling, or an OK result with null Options, returns without applying
                    // anything.
                    if (OfficeModalHelper.ShowDialog(form) != DialogResult.OK || form.Options == null)
                    {
                        return;
                    }

                    int n = ShapeRandomizeService.Apply(Application, form.Options);
                    MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, "已对 {0} 个对象应用随机分布。", n),
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            });
        }

        /// <summary>
        /// Shared body of the quick-adjust buttons: applies one action to the selection, treats a
        /// zero count as failure, and otherwise shows the success text with the count.
        /// </summary>
        private void RunQuickAdjust(Shape3DQuickAdjustService.Action action, string okMessage)
        {
            SafeExecute(() =>
            {
                int n = Shape3DQuickAdjustService.Apply(Application, action);
                // A count of zero or less throws inside SafeExecute, so the success box appears
                // only when at least one object was changed.
                if (n <= 0)
                {
                    throw new InvalidOperationException("未能应用到选中对象。");
                }

                // The count is appended in full-width parentheses; for 4 objects the message is
                // okMessage followed by a bracketed 4.
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, "{0}（{1}）", okMessage, n),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Fills the cached texts that the three GetText callbacks return, so it must run before
        /// the ribbon asks for them; it also applies the lathe slicer measure options from the
        /// store.
        /// </summary>
        internal void Load3DRibbonQuickSettings()
        {
            var st = Shape3DSuperScaleSettingsStore.LoadOrDefault();
            // The factor and both step values are stored as formatted strings with the "0.##"
            // pattern, the same pattern the OnChange callbacks use.
            _3dSuperScaleFactorText = FormatRibbonStep(st.Factor, "0.##");

            var stepOpt = Shape3DTransformStepOptionsStore.LoadOrDefault();
            _3dZStepText = FormatRibbonStep(stepOpt.ZStepPt, "0.##");
            _3dDepthStepText = FormatRibbonStep(stepOpt.DepthStepPt, "0.##");
            EVNERIA.Services.Shape3D.LatheProfileShapeSlicer.ApplyMeasureOptionsFromStore();
        }

        public string Ed3DSuperScaleFactor_GetText(IRibbonControl control)
        {
            return _3dSuperScaleFactorText;
        }

        public void Ed3DSuperScaleFactor_OnChange(IRibbonControl control, string text)
        {
            // Edit-box callbacks are not wrapped in SafeExecute; the text is parsed, the cached
            // display text is rebuilt from the parsed value, and then a settings object holding
            // only Factor is saved.
            var f = ParseSuperScaleFactor(text);
            _3dSuperScaleFactorText = FormatRibbonStep(f, "0.##");
            Shape3DSuperScaleSettingsStore.Save(new Shape3DSuperScaleSettings { Factor = f });
        }

        public string Ed3DZStep_GetText(IRibbonControl control)
        {
            return _3dZStepText;
        }

        public void Ed3DZStep_OnChange(IRibbonControl control, string text)
        {
            // Parsed through ParsePositiveStep with 1f as its second argument; the cached text is
            // rebuilt from the parsed value rather than kept as typed.
            var f = ParsePositiveStep(text, 1f);
            _3dZStepText = FormatRibbonStep(f, "0.##");
            // PersistTransformStep receives a setter that changes only ZStepPt, so the depth step
            // is updated separately by its own callback.
            PersistTransformStep(s => s.ZStepPt = f);
        }

        public string Ed3DDepthStep_GetText(IRibbonControl control)
        {
            return _3dDepthStepText;
        }

        public void Ed3DDepthStep_OnChange(IRibbonControl control, string text)
        {
            var f = ParsePositiveStep(text, 1f);
            _3dDepthStepText = FormatRibbonStep(f, "0.##");
            // Mirrors the Z step callback but writes DepthStepPt.
            PersistTransformStep(s => s.DepthStepPt = f);
        }

        public void On3DSuperScaleShrinkClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The factor is parsed from the cached ribbon text at click time rather than
                // loaded from the store; shrinking uses its reciprocal, so a factor of 2 scales by
                // 0.5.
                var f = ParseSuperScaleFactor(_3dSuperScaleFactorText);
                Shape3DTransformService.SuperScale(Application, 1f / f);
            });
        }

        public void On3DSuperScaleEnlargeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var f = ParseSuperScaleFactor(_3dSuperScaleFactorText);
                // Enlarging passes the parsed factor unchanged, so a factor of 2 followed by a
                // shrink gives scale factors 2 and 0.5.
                Shape3DTransformService.SuperScale(Application, f);
            });
        }

        public void On3DTransformStepsClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Shape3DTransformStepOptions root;
                // root is not read after the dialog; the handler instead reloads all values from
                // the stores.
                if (!Shape3DTransformStepOptionsForm.TryShow(null, out root))
                {
                    return;
                }

                // Reloading refreshes the cached step texts, and the two InvalidateControl calls
                // make the ribbon request those edit boxes' text again; the null-conditional
                // operator skips the refresh when RibbonUi is null.
                Load3DRibbonQuickSettings();
                RibbonUi?.InvalidateControl("ed3DZStep");
                RibbonUi?.InvalidateControl("ed3DDepthStep");
            });
        }

        public void On3DRotAxisXClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The three axis handlers open the same form and differ only in the RotationAxis
                // passed.
                Shape3DRotationAxisForm.ShowForAxis(Application, Services.Shape3D.RotationAxis.X);
            });
        }

        public void On3DRotAxisYClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Shape3DRotationAxisForm.ShowForAxis(Application, Services.Shape3D.RotationAxis.Y);
            });
        }

        public void On3DRotAxisZClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Shape3DRotationAxisForm.ShowForAxis(Application, Services.Shape3D.RotationAxis.Z);
            });
        }

        public void On3DViewIsoClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The isometric button goes through the Euler presets, while Top, orthographic
                // front, Front and Left go through ApplyStandardView.
                Services.Shape3D.Shape3DEulerViewPresets.Apply(Application, Services.Shape3D.Shape3DEulerViewPresetId.Isometric);
            });
        }

        public void On3DViewTopClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.ApplyStandardView(Application, Services.Shape3D.Shape3DStandardView.Top);
            });
        }

        public void On3DViewOrthoFrontClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.ApplyStandardView(Application, Services.Shape3D.Shape3DStandardView.OrthographicFront);
            });
        }

        public void On3DViewFrontClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.ApplyStandardView(Application, Services.Shape3D.Shape3DStandardView.Front);
            });
        }

        public void On3DViewLeftClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.ApplyStandardView(Application, Services.Shape3D.Shape3DStandardView.Left);
            });
        }

        public void On3DEulerViewPresetClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The preset is selected from the control's Id; control is dereferenced without a
                // null check here.
                Services.Shape3D.Shape3DEulerViewPresets.ApplyFromRibbonId(Application, control.Id);
            });
        }

        public void On3DRotXPlusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // IncrementRotation takes X, Y and Z deltas in that order; only the X slot gets
                // the axis step, so with a step of 15 the call passes 15, 0 and 0.
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, GetAxisRotationStep(Services.Shape3D.RotationAxis.X), 0f, 0f);
            });
        }

        public void On3DRotXMinusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The minus buttons negate the same step, so a step of 15 gives -15 on X and
                // leaves Y and Z at zero.
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, -GetAxisRotationStep(Services.Shape3D.RotationAxis.X), 0f, 0f);
            });
        }

        public void On3DRotYPlusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The Y buttons put the Y step in the second argument and zero in the other two.
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, 0f, GetAxisRotationStep(Services.Shape3D.RotationAxis.Y), 0f);
            });
        }

        public void On3DRotYMinusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, 0f, -GetAxisRotationStep(Services.Shape3D.RotationAxis.Y), 0f);
            });
        }

        public void On3DRotZPlusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The Z buttons put the Z step in the third argument.
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, 0f, 0f, GetAxisRotationStep(Services.Shape3D.RotationAxis.Z));
            });
        }

        public void On3DRotZMinusClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                Services.Shape3D.Shape3DRotationService.IncrementRotation(Application, 0f, 0f, -GetAxisRotationStep(Services.Shape3D.RotationAxis.Z));
            });
        }

        public void On3DRotExportAnimClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.Shape3D.Shape3DRotationExportOptions o;
                // A false result or null options ends the export before any file picker is shown.
                if (!EVNERIA.UI.Shape3DRotationExportForm.TryShow(null, Application, out o) || o == null)
                {
                    return;
                }

                // Paths stay null for outputs that were not requested, and Run receives them as
                // null.
                string png = null, gif = null, mp4 = null;
                if (o.ExportPngSequence)
                {
                    png = EVNERIA.Services.Shape3D.Shape3DRotationExportService.TryPickPngFolder(null);
                    // An empty or null path means the picker was cancelled; the whole export
                    // stops, and any paths already picked are discarded.
                    if (string.IsNullOrEmpty(png))
                    {
                        return;
                    }
                }

                if (o.ExportGif)
                {
                    gif = EVNERIA.Services.Shape3D.Shape3DRotationExportService.TryPickGifPath(null);
                    if (string.IsNullOrEmpty(gif))
                    {
                        return;
                    }
                }

                if (o.ExportMp4)
                {
                    mp4 = EVNERIA.Services.Shape3D.Shape3DRotationExportService.TryPickMp4Path(null);
                    if (string.IsNullOrEmpty(mp4))
                    {
                        return;
                    }
                }

                // Run performs the export with the options and the chosen targets; its result
                // reports slide and frame counts and the paths that were produced.
                var r = EVNERIA.Services.Shape3D.Shape3DRotationExportService.Run(Application, o, png, gif, mp4);
                var lines = new System.Collections.Generic.List<string>();
                // A summary line is added only for each output that the result reports, so
                // unrequested or empty outputs produce no line.
                if (r.SlideCount > 0)
                {
                    lines.Add(string.Format("幻灯片：{0} 页", r.SlideCount));
                }

                if (!string.IsNullOrEmpty(r.PngFolder))
                {
                    lines.Add("PNG：" + r.PngFolder);
                }

                if (!string.IsNullOrEmpty(r.GifPath))
                {
                    lines.Add("GIF：" + r.GifPath);
                }

                if (!string.IsNullOrEmpty(r.Mp4Path))
                {
                    lines.Add("MP4：" + r.Mp4Path);
                }

                // If none of the slide, PNG, GIF or MP4 lines was added, the frame count is shown
                // instead, so the message is never empty.
                if (lines.Count == 0)
                {
                    lines.Add(string.Format("已处理 {0} 帧。", r.FrameCount));
                }

                // The collected lines are joined with newline characters and shown under the
                // export title.
                MessageBox.Show(string.Join("\n", lines), "旋转导出动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }
    }
}
