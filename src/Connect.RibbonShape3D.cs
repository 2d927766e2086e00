/*
 * Ribbon callbacks for the schematic image tools, the 3D generators, line/shape conversion and
 * selection inside groups, each turning a button click into one service call. Most handlers run
 * their body through SafeExecute. The schematic handlers request a new undo entry from
 * GroupScaleFontSyncService before calling SchematicProService or SchematicBlendService. Most 3D
 * handlers first show an options form whose TryShow returns false on cancel, then pass the chosen
 * options to a generator and report the returned count through ShowCount or ShowPlacementCount.
 * State shared between calls is limited to the single volume-selection window held in
 * _volumeSelectionForm and the polyhedron display mode and array options kept in their stores.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi;
using EVNERIA.Services;
using EVNERIA.Services.Schematic;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Mol;
using EVNERIA.Services.Shape3D.Polyhedron;
using EVNERIA.UI;
using App = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA
{
    /// <summary>
    /// 功能区回调：示意图调整、三维生成、超级转换、组合内选择
    /// </summary>
    public partial class Connect
    {
        #region 示意图调整

        /// <summary>
        /// 混合模式面板
        /// </summary>
        public void OnSchematicBlendModeClick(IRibbonControl control)
        {
            // The body runs as a lambda inside SafeExecute, so the exception thrown for an unknown
            // Id leaves the lambda into SafeExecute instead of being thrown directly by the
            // callback.
            SafeExecute(() =>
            {
                // The blend mode is encoded in the ribbon control's Id, so this one callback
                // serves several buttons; a null control passes a null Id to the parser.
                if (!SchematicBlendService.TryParseModeFromControlId(control?.Id, out var mode))
                    throw new InvalidOperationException($"未知混合模式：{control?.Id}");
                // Parsing comes before the undo request, so a button with an unrecognised Id
                // throws before any new undo entry is started.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicBlendService.ShowBlendPanel(Application, mode);
            });
        }

        public void OnSchematicCoverMoodClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.OneClickCoverMood(Application);
            });
        }

        public void OnSchematicSharpenClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunSharpenDialog(Application);
            });
        }

        public void OnSchematicColorGradeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunColorGradeDialog(Application);
            });
        }

        public void OnSchematicRasterInnerGlowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunInnerGlowRasterDialog(Application);
            });
        }

        /// <summary>
        /// One callback serves four preset buttons; the preset key is chosen from the suffix of the
        /// control Id.
        /// </summary>
        public void OnSchematicGradePresetClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // A null control or null Id becomes an empty string, so EndsWith is never called
                // on null and the default preset applies.
                var id = control?.Id ?? "";
                var preset = "nature";
                // The suffix tests are ordinal and case-sensitive: an Id ending in "Warm" gives
                // "warm", one ending in "warm" matches none of them and keeps "nature", as does an
                // empty Id.
                if (id.EndsWith("Am", StringComparison.Ordinal)) preset = "am";
                else if (id.EndsWith("Warm", StringComparison.Ordinal)) preset = "warm";
                else if (id.EndsWith("Cyan", StringComparison.Ordinal)) preset = "cyan";

                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.ApplyGradePreset(Application, preset);
            });
        }

        public void OnSchematicFillToShapeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.FillPictureIntoShape(Application);
            });
        }

        public void OnSchematicChannelSplitClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.SplitChannels(Application);
            });
        }

        public void OnSchematicChannelMergeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.MergeChannels(Application);
            });
        }

        public void OnSchematicChannelReplaceClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The source channel is the last '_'-separated segment of the Id: "x_G" splits
                // into ["x", "G"] and gives "G"; an Id with no underscore, or an empty one, yields
                // a single segment and falls back to "R"; "x_" yields an empty last segment, which
                // is passed on as is.
                var idSuffix = (control?.Id ?? "").Split('_');
                var src = idSuffix.Length >= 2 ? idSuffix[idSuffix.Length - 1] : "R";
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.ChannelReplace(Application, src);
            });
        }

        public void OnSchematicLevelsClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunLevelsDialog(Application);
            });
        }

        public void OnSchematicCurvesClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunCurvesDialog(Application);
            });
        }

        public void OnSchematicLensBlurClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunLensBlurDialog(Application);
            });
        }

        public void OnSchematicRasterOuterGlowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunOuterGlowRasterDialog(Application);
            });
        }

        public void OnSchematicAdjustStackClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RunAdjustStackDialog(Application);
            });
        }

        public void OnSchematicRestoreOriginClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.RestoreOrigin(Application);
            });
        }

        public void OnSchematicCompareOriginClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                SchematicProService.CompareWithOrigin(Application);
            });
        }

        /// <summary>
        /// Unlike the other schematic handlers, this one requests no new undo entry before opening
        /// the version manager.
        /// </summary>
        public void OnSchematicSlideVersionsClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                SchematicSlideVersionService.RunManagerDialog(Application);
            });
        }

        #endregion 示意图调整

        #region 三维生成

        /// <summary>
        /// The quick options form gives one unified scale N, and the message reports the copy count
        /// against an N×N×N grid; a scale of 3 is shown as "3×3×3". Cancelling the form returns
        /// before anything is created.
        /// </summary>
        public void OnShape3DArrayClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!Shape3DArrayQuickOptionsForm.TryShow(null, out var options))
                    return;

                var count = Shape3DArrayService.CreateArray(Application, options);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture,
                        "已创建 {0} 个阵列副本（{1}×{1}×{1} 网格）。",
                        count, options.GetUnifiedScale()),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Results are reported with ShowPlacementCount ("placed" wording) rather than ShowCount.
        /// </summary>
        public void On3DArrayAlongLineClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!Shape3DPathDistributionForm.TryShow(
                        null, Application, out var path)) return;
                var count = Shape3DArrayExtendedService.CreateAlongLine(Application, path);
                ShowPlacementCount("沿线分布", count);
            });
        }

        /// <summary>
        /// This button always orbits about the Z axis; the axis is handed to the orbit form through
        /// RunOrbit.
        /// </summary>
        public void On3DArrayOrbitClick(IRibbonControl control)
        {
            SafeExecute(() => RunOrbit(Shape3DArrayExtendedService.OrbitAxis.Z));
        }

        /// <summary>
        /// The reference-sphere button opens the mesh distribution dialog preset to surface
        /// placement.
        /// </summary>
        public void On3DArrayRefSphereClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                RunMeshDistributionDialog(Shape3DMeshDistributionService.DistributionMode.Surface);
            });
        }

        /// <summary>
        /// The result label depends on the BindHub flag from the form, so the message shows whether
        /// the copies were bound to the sphere.
        /// </summary>
        public void On3DArraySphereClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!Shape3DSphereDistributionForm.TryShow(
                        null, Application, out var ball))
                {
                    return;
                }

                var count = SphereDistributionService.CreateFromOptions(Application, ball);
                ShowCount(ball.BindHub ? "球面分布（绑球）" : "球面分布", count);
            });
        }

        /// <summary>
        /// The spiral service opens its own dialog, so no options or count pass through this
        /// handler.
        /// </summary>
        public void On3DArraySpiralClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.Spiral.SpiralToolService.RunWithDialog(Application);
            });
        }

        /// <summary>
        /// Debug entry for orienting spikes along normals on a ball; it reports through ShowCount
        /// like the generators.
        /// </summary>
        public void On3DSpikeNormalDebugClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!SpikeNormalOrientDebugForm.TryShow(null, Application, out var options))
                    return;
                var count = EVNERIA.Services.Shape3D.SpikeNormalOrientDebugService.Run(Application, options);
                ShowCount("树突绑球调试", count);
            });
        }

        /// <summary>
        /// Not wrapped in SafeExecute itself; its callers wrap it. Only a Volume request maps to
        /// the mesh Volume mode; any other service mode opens the form in Surface mode.
        /// </summary>
        private void RunMeshDistributionDialog(Shape3DMeshDistributionService.DistributionMode mode)
        {
            // The default count comes from the stored array options' unified scale: a stored scale
            // of 5 gives 5, while 0 or a negative value falls back to 12.
            var defaultCount = GetStoredArrayCount(12);
            var meshMode = mode == Shape3DMeshDistributionService.DistributionMode.Volume
                ? EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Volume
                : EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Surface;

            if (!Shape3DMeshDistributionForm.TryShow(
                    null, Application, meshMode, defaultCount,
                    out var options))
            {
                return;
            }

            var count = Shape3DMeshDistributionService.CreateFromOptions(Application, options);
            // The label is chosen from the mode returned by the form, not the mode requested, so a
            // change made in the form (for example to Shell) is reflected in the message; any mode
            // other than Volume or Shell is labelled as surface.
            var modeLabel = options.Mode switch
            {
                EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Volume => "球体分布（内部）",
                EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Shell => "球体分布（球壳）",
                _ => "球体分布（表面）"
            };
            ShowCount(modeLabel, count);
        }

        /// <summary>
        /// Progressive 3D distribution: the form gives the options and the extended array service
        /// places the copies.
        /// </summary>
        public void On3DArrayProgressiveClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!Shape3DProgressiveDistributionForm.TryShow(
                        null, Application, out var progressive))
                {
                    return;
                }

                var count = Shape3DArrayExtendedService.CreateProgressive(Application, progressive);
                ShowCount("三维递进", count);
            });
        }

        /// <summary>
        /// Keeps a single modeless volume-selection window: it is created only when the field is
        /// null or the old form is disposed, and later clicks reuse it.
        /// </summary>
        public void OnVolumeSelectClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (_volumeSelectionForm == null || _volumeSelectionForm.IsDisposed)
                {
                    _volumeSelectionForm = new EVNERIA.UI.VolumeSelectionForm(Application);
                    // Clearing the field on close means the next click builds a fresh form instead
                    // of reusing a closed one.
                    _volumeSelectionForm.FormClosed += (_, _) => _volumeSelectionForm = null;
                }

                // Show followed by BringToFront lets a repeat click raise an already open window
                // instead of opening a second one.
                _volumeSelectionForm.Show();
                _volumeSelectionForm.BringToFront();
            });
        }

        /// <summary>
        /// The lathe slices are placed at the centre of the slide master.
        /// </summary>
        public void On3DGenLatheClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var slide = Application.ActiveWindow.View.Slide as Slide;
                // If the active view's slide is not a Slide, the cast yields null, the
                // null-conditional makes the whole expression null, and the fallback 200×150
                // centre is used; a 960×540 master gives 480 and 270.
                var cx = slide?.Master.Width / 2f ?? 200f;
                var cy = slide?.Master.Height / 2f ?? 150f;
                var count = EVNERIA.Services.Shape3D.Shape3DGeneratorService.InsertLathe(
                    Application, cx, cy);
                ShowCount("车削切片", count);
            });
        }

        /// <summary>
        /// The options form is opened with a completion callback, so generation happens in
        /// HandleLatheRevolveOptionsCompleted when the form reports back, not inside this lambda.
        /// </summary>
        public void On3DGenCurveLatheClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.UI.LatheRevolveOptionsForm.Open(
                    Application,
                    HandleLatheRevolveOptionsCompleted);
            });
        }

        /// <summary>
        /// Section and template-ring settings are pushed to the step service before the action is
        /// checked, so the step debug form opens with the same settings the user just chose.
        /// StepDebug opens that form and skips generation; any other action revolves the selection.
        /// </summary>
        private void HandleLatheRevolveOptionsCompleted(
            LatheRevolveMeasureOptions userOpts,
            LatheRevolveDialogAction action)
        {
            SyncLatheStepSectionFromUserOptions(userOpts);

            if (action == LatheRevolveDialogAction.StepDebug)
            {
                EVNERIA.UI.LatheRevolveStepForm.Open(Application);
                return;
            }

            // Both the converted revolve options and the original measure options are passed, so
            // the generator receives the user's settings in both forms.
            var count = EVNERIA.Services.Shape3D.CurveGeneratorService.LatheFromSelection(
                Application,
                userOpts.ToRevolveOptions(),
                userOpts);
            ShowCount("旋转赋型", count);
        }

        /// <summary>
        /// Copies the section angle range and the template-ring flag into LatheRevolveStepService;
        /// a null options object leaves that service's settings unchanged.
        /// </summary>
        private static void SyncLatheStepSectionFromUserOptions(
            LatheRevolveMeasureOptions? userOpts)
        {
            if (userOpts == null)
                return;

            EVNERIA.Services.Shape3D.LatheRevolveStepService.SyncSectionOptions(
                userOpts.EnableSection,
                userOpts.SectionStartAngleDeg,
                userOpts.SectionEndAngleDeg);
            EVNERIA.Services.Shape3D.LatheRevolveStepService.SyncTemplateRingOptions(
                userOpts.UseTemplateRing);
        }

        /// <summary>
        /// In RodOnly mode only the rod diameter is used and the sweep runs from the selection;
        /// every other mode passes the whole options object to the profile sweep.
        /// </summary>
        public void On3DGenCurveSweepClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!CurveSweepOptionsForm.TryShow(Application, out var options))
                    return;
                var count = options.Mode == CurveSweepMode.RodOnly
                    ? CurveGeneratorService.SweepRodFromSelection(
                        Application, options.RodDiameterPt)
                    : CurveGeneratorService.ProfileSweepFromOptions(Application, options);
                ShowCount("曲线扫掠", count);
            });
        }

        /// <summary>
        /// The polyhedron builder service runs its own dialog and insertion.
        /// </summary>
        public void On3DGenPolyShapeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                PolyhedronBuilderService.RunWithDialog(Application);
            });
        }

        /// <summary>
        /// The plain polyhedron buttons insert with the display mode last saved in the style store
        /// and do not save a new one.
        /// </summary>
        public void On3DGenTetraClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyAtCenter(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Tetrahedron,
                PolyhedronStyleStore.LoadOrDefault().DisplayMode));
        }

        /// <summary>
        /// The Solid and BallStick variants save their mode through InsertPolyWithMode, so later
        /// plain clicks reuse it.
        /// </summary>
        public void On3DGenTetraSolidClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Tetrahedron,
                PolyhedronDisplayMode.Solid));
        }

        public void On3DGenTetraStickClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Tetrahedron,
                PolyhedronDisplayMode.BallStick));
        }

        public void On3DGenCubeClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyAtCenter(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Cube,
                PolyhedronStyleStore.LoadOrDefault().DisplayMode));
        }

        public void On3DGenCubeSolidClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Cube,
                PolyhedronDisplayMode.Solid));
        }

        public void On3DGenCubeStickClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Cube,
                PolyhedronDisplayMode.BallStick));
        }

        public void On3DGenOctaClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyAtCenter(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Octahedron,
                PolyhedronStyleStore.LoadOrDefault().DisplayMode));
        }

        public void On3DGenOctaSolidClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Octahedron,
                PolyhedronDisplayMode.Solid));
        }

        public void On3DGenOctaStickClick(IRibbonControl control)
        {
            SafeExecute(() => InsertPolyWithMode(
                EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind.Octahedron,
                PolyhedronDisplayMode.BallStick));
        }

        /// <summary>
        /// Forwards directly to the layer reorder handler, adding no SafeExecute wrapper or undo
        /// request of its own.
        /// </summary>
        public void On3DLayerReorderClick(IRibbonControl control)
        {
            OnLayerReorderApplyClick(control);
        }

        /// <summary>
        /// A two-click tool: the first click activates the scissor session; while it is active,
        /// each click first tries to cut at the cross, then tries to leave the mode if nothing is
        /// pending, and only when both fail shows the usage steps, leaving the session active.
        /// </summary>
        public void On3DLineScissorClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (LineScissorSession.IsActive)
                {
                    if (LineScissorSession.TryExecuteCutCommand(Application))
                        return;
                    if (LineScissorSession.TryDeactivateIfIdle(Application))
                        return;
                    MessageBox.Show(
                        "未能切割。请按顺序操作：\n\n" +
                        "① 点「线条剪刀」→ 出现蓝色十字\n" +
                        "② 拖动十字到曲线上要剪断的位置\n" +
                        "③ 选中该曲线（圆棍/直线/开放路径）\n" +
                        "④ 再点一次「线条剪刀」→ 在十字处断开\n\n" +
                        "Shift=加顶点；Ctrl=顶点断开；Alt=最近点\n" +
                        "退出：点空白取消选中，再点本按钮",
                        ProductBrand.Caption("线条剪刀"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                LineScissorSession.Activate(Application);
            });
        }

        /// <summary>
        /// Breaks the selection at a vertex in one click; when the session cannot break it, an
        /// instruction box lists the accepted shapes and notes that a two-point line cannot be
        /// broken.
        /// </summary>
        public void On3DVertexBreakClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (LineScissorSession.TryExecuteVertexBreakOnSelection(Application))
                    return;
                MessageBox.Show(
                    "未能断开顶点。请确认：\n\n" +
                    "① 选中矩形、圆角矩形、多段圆棍或闭合轮廓\n" +
                    "② 直接点本按钮（矩形拆成 4 条独立边）\n" +
                    "   或：开剪刀模式后 Ctrl+单击目标，或十字拖到拐角再点本按钮\n\n" +
                    "仅有两端点的直线无法「断开」，请用剪刀切割或 Shift 加顶点",
                    ProductBrand.Caption("顶点断开"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// The form returns three separate adjustments (lighten, darken, saturate), all passed
        /// together to the edit service, which returns the number of objects recoloured.
        /// </summary>
        public void On3DColorAdjustClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!Shape3DColorAdjustForm.TryShow(null, out var lighten, out var darken, out var saturate))
                    return;
                var count = EVNERIA.Services.Shape3D.Shape3DEditService.AdjustColors(
                    Application, lighten, darken, saturate);
                ShowCount("调色对象", count);
            });
        }

        /// <summary>
        /// The file dialog is disposed through the using declaration when the lambda ends;
        /// cancelling returns before anything is parsed or inserted.
        /// </summary>
        public void OnMolImportClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                using var dlg = new OpenFileDialog
                {
                    Filter = "MOL 文件 (*.mol)|*.mol|所有文件 (*.*)|*.*",
                    Title = "导入 MOL 分子"
                };
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                // Parsing happens before insertion, so a file that fails to parse throws before
                // any shape is added; the success message reads the title and atom count from the
                // parsed molecule.
                var mol = MolFileParser.Parse(dlg.FileName);
                MolBallStickBuilder.Insert(Application, mol);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture,
                        "已插入分子「{0}」（{1} 原子）。", mol.Title, mol.Atoms.Count),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// PubChem 一键生成化学结构（CID / 名称 / SMILES / 式量）
        /// </summary>
        public void OnChemStructImportClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The null-conditional chain treats a missing window, view or slide the same way:
                // an information message instead of opening the import dialog.
                if (Application.ActiveWindow?.View?.Slide == null)
                {
                    MessageBox.Show(
                        "请先打开幻灯片。",
                        "化学结构导入",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                EVNERIA.UI.PubChemStructureImportForm.ShowDialog(Application);
            });
        }

        /// <summary>
        /// Shared by the orbit buttons: the axis is passed to the form, the form's result goes to
        /// the extended array service, and a cancel returns without a message.
        /// </summary>
        private void RunOrbit(Shape3DArrayExtendedService.OrbitAxis axis)
        {
            if (!Shape3DOrbitDistributionForm.TryShow(
                    null, Application, axis, out var orbit))
            {
                return;
            }

            var count = Shape3DArrayExtendedService.CreateOrbit(Application, orbit);
            ShowPlacementCount("环绕分布", count);
        }

        /// <summary>
        /// Reads the unified scale from the stored array options; values below 1 return the
        /// fallback.
        /// </summary>
        private static int GetStoredArrayCount(int fallback)
        {
            var scale = Shape3DArrayOptionsStore.LoadOrDefault().GetUnifiedScale();
            return scale >= 1 ? scale : fallback;
        }

        /// <summary>
        /// Reads the stored array depth in points; zero or negative depths return the fallback.
        /// </summary>
        private static float GetStoredArrayDepth(float fallback)
        {
            var depth = Shape3DArrayOptionsStore.LoadOrDefault().DepthPt;
            return depth > 0 ? depth : fallback;
        }

        /// <summary>
        /// The mode is saved before inserting, so it stays stored even if the insertion then
        /// throws.
        /// </summary>
        private void InsertPolyWithMode(
            EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind kind,
            PolyhedronDisplayMode mode)
        {
            PolyhedronStyleStore.SaveMode(mode);
            InsertPolyAtCenter(kind, mode);
        }

        /// <summary>
        /// Centres the polyhedron on the slide master, using the same 200×150 fallback as the lathe
        /// handler when the active view's slide is not a Slide.
        /// </summary>
        private void InsertPolyAtCenter(
            EVNERIA.Services.Shape3D.Shape3DGeneratorService.PolyhedronKind kind,
            PolyhedronDisplayMode mode)
        {
            var slide = Application.ActiveWindow.View.Slide as Slide;
            var cx = slide?.Master.Width / 2f ?? 200f;
            var cy = slide?.Master.Height / 2f ?? 150f;
            EVNERIA.Services.Shape3D.Shape3DGeneratorService.InsertPolyhedron(
                Application, kind, cx, cy, mode: mode);
        }

        /// <summary>
        /// Reports objects as "placed" and adds no hint, unlike ShowCount.
        /// </summary>
        private static void ShowPlacementCount(string action, int count)
        {
            MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture,
                    "{0}：已放置 {1} 个对象。", action, count),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds a message from the action label, a unit chosen by ResolveCountUnit and an
        /// optional hint: a label containing "车削" (lathe) gets a hint about ring layers and depth,
        /// one containing "扫掠" (sweep) gets a hint about viewing the slices, any other label gets
        /// none.
        /// </summary>
        private static void ShowCount(string action, int count)
        {
            var hint = action.Contains("车削")
                ? "取消组合后每层应为「圆环图」且深度>0。"
                : action.Contains("扫掠")
                    ? "已自动选中并置顶；请沿路径查看层片。若仍不明显，可取消组合或切换「幻灯片浏览」三维视角。"
                    : string.Empty;
            // For example "车削切片" gives the ring-layer unit, "曲线扫掠" gives the layer-slice unit, and
            // "旋转赋型", containing neither word, gives the generic object unit.
            var unit = ResolveCountUnit(action);
            MessageBox.Show(string.Format(CultureInfo.CurrentCulture,
                    "{0}：已生成 {1} 个{2}。{3}", action, count, unit, hint),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// The sweep word is tested before the lathe word, so a label containing both would get the
        /// sweep unit.
        /// </summary>
        private static string ResolveCountUnit(string action)
        {
            if (action.Contains("扫掠"))
                return "层片";
            if (action.Contains("车削"))
                return "圆环层";
            return "对象";
        }

        #endregion 三维生成

        #region 超级转换

        /// <summary>
        /// Converts lines in the selection to shapes and reports the number converted.
        /// </summary>
        public void OnSuperConvertLineToShapeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var count = SuperConvertService.ConvertLinesToShapes(Application);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已转换 {0} 个对象为形状。", count),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// The reverse conversion, shapes to lines, reported the same way.
        /// </summary>
        public void OnSuperConvertShapeToLineClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var count = SuperConvertService.ConvertShapesToLines(Application);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已转换 {0} 个对象为线条。", count),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        #endregion 超级转换

        #region 组合内选择（FireLorvara）

        /// <summary>
        /// The matching mode comes from the control Id; an Id with no mapping returns silently, and
        /// a message appears only when the count is zero or negative, while a successful selection
        /// shows nothing.
        /// </summary>
        public void OnGroupInnerSelectClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                if (!TryMapGroupInnerSelectMode(control?.Id, out var mode))
                    return;
                var count = GroupInnerEditService.SelectMatching(Application, mode);
                if (count <= 0)
                    MessageBox.Show(
                        "组合内未找到与参考对象匹配的其他成员。",
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
            });
        }

        #endregion 组合内选择（FireLorvara）
    }
}
