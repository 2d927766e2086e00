/*
 * Ribbon click handlers that run each action inside SafeExecute and pass the PowerPoint
 * Application to shape alignment, 3D transform, export and picture services. Where one handler
 * serves several buttons, it maps the ribbon control ID to a service mode. Z and depth nudges read
 * their step sizes from text fields through a parse chain: invariant culture first, then current
 * culture, then a fallback value. Modeless tool windows (scene render, super-scale form, WPS
 * workspace) are kept in single-instance fields that are reused while live and cleared by their
 * close events. The remaining fields hold default text and option values.
 */
using NetOffice;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.Tools;
using HelixToolkit.Wpf;
using HandyControl.Controls;
using OpenCvSharp;
using Newtonsoft.Json;
using Office = NetOffice.OfficeApi;
using System;
using System.Net.Http;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.Forms.MessageBox;

namespace EVNERIA
{
    public partial class Connect : NetOffice.Tools.Native.IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
    {
        public void On3DSpikeGrowthAnimClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Each picker runs only when its format was enabled in the options dialog. Cancelling
            // any picker returns an empty path and ends the command before Run is called, so no
            // export is started with a partial set of targets.
            SafeExecute(delegate
            {
                // A cancelled dialog and a null options object both end the command with nothing
                // done.
                if (!UI.SphereSpikeGrowthExportForm.TryShow(null, Application, out Services.Shape3D.SphereSpikeGrowthExportOptions opt) || opt == null)
                {
                    return;
                }

                string pngFolder = null;
                string gifPath = null;
                string mp4Path = null;
                if (opt.ExportPngSequence)
                {
                    pngFolder = Services.Shape3D.SphereSpikeGrowthExportService.TryPickPngFolder(null);
                    if (string.IsNullOrEmpty(pngFolder))
                    {
                        return;
                    }
                }

                if (opt.ExportGif)
                {
                    gifPath = Services.Shape3D.SphereSpikeGrowthExportService.TryPickGifPath(null);
                    if (string.IsNullOrEmpty(gifPath))
                    {
                        return;
                    }
                }

                if (opt.ExportMp4)
                {
                    mp4Path = Services.Shape3D.SphereSpikeGrowthExportService.TryPickMp4Path(null);
                    if (string.IsNullOrEmpty(mp4Path))
                    {
                        return;
                    }
                }

                // Run gets null for every format that was not chosen. The summary lists only the
                // outputs the result reports back; for example, 12 spikes and 48 frames form the
                // first line, and a slide line is added only when SlideCount is above zero.
                Services.Shape3D.SphereSpikeGrowthExportResult result = Services.Shape3D.SphereSpikeGrowthExportService.Run(Application, opt, pngFolder, gifPath, mp4Path);
                List<string> lines = new List<string>
                {
                    string.Format("刺突 {0} 个 → {1} 帧", result.SpikeCount, result.FrameCount)
                };
                if (result.SlideCount > 0)
                {
                    lines.Add(string.Format("幻灯片：{0} 页", result.SlideCount));
                }
                if (!string.IsNullOrEmpty(result.PngFolder))
                {
                    lines.Add("PNG：" + result.PngFolder);
                }
                if (!string.IsNullOrEmpty(result.GifPath))
                {
                    lines.Add("GIF：" + result.GifPath);
                }
                if (!string.IsNullOrEmpty(result.Mp4Path))
                {
                    lines.Add("MP4：" + result.Mp4Path);
                }

                // The lines are joined with newlines into one information box, so a single
                // confirmation covers every exported format.
                MessageBox.Show(string.Join("\n", lines), "生长动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }, true);
        }

        public void On3DZUpClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Moves the selection by the parsed Z step; On3DZDownClick passes the same step
                // negated.
                Services.Shape3D.Shape3DTransformService.OffsetZ(Application, GetZStep());
            }, true);
        }

        public void On3DZDownClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.Shape3D.Shape3DTransformService.OffsetZ(Application, -GetZStep());
            }, true);
        }

        public void On3DZRegressionClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Several buttons share this handler and are told apart by control ID; a null or
                // unknown ID falls back to Bottom regression instead of doing nothing.
                if (!TryMapZRegressionMode(control?.Id, out Services.Shape3D.Shape3DZRegressionMode mode))
                {
                    mode = Services.Shape3D.Shape3DZRegressionMode.Bottom;
                }

                Services.Shape3D.Shape3DTransformService.ApplyZRegression(Application, mode);
            }, true);
        }

        private static bool TryMapZRegressionMode(string controlId, out Services.Shape3D.Shape3DZRegressionMode mode)
        {
            // The out value is set before the switch so it is defined on the false path too.
            mode = Services.Shape3D.Shape3DZRegressionMode.Bottom;
            switch (controlId)
            {
                case "btn3DRegressBottom":
                    mode = Services.Shape3D.Shape3DZRegressionMode.Bottom;
                    return true;
                case "btn3DRegressCenter":
                    mode = Services.Shape3D.Shape3DZRegressionMode.Center;
                    return true;
                case "btn3DRegressTop":
                    mode = Services.Shape3D.Shape3DZRegressionMode.Top;
                    return true;
                default:
                    return false;
            }
        }

        public void On3DStackZClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.Shape3D.Shape3DTransformService.StackTopToBottom(Application);
            }, true);
        }

        public void On3DSelectionBoxUprightClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.Shape3D.Shape3DSelectionBoxUprightService.Apply(Application);
            }, true);
        }

        public void On3DCenterAlignClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Any ID other than the three single-axis buttons, null included, aligns on all
                // three axes.
                Services.Shape3D.Shape3DCenterAlignService.AlignAxes align = ResolveCenterAlignAxes(control?.Id);
                Services.Shape3D.Shape3DCenterAlignService.AlignToReference(Application, align);
            }, true);
        }

        private static Services.Shape3D.Shape3DCenterAlignService.AlignAxes ResolveCenterAlignAxes(string controlId)
        {
            switch (controlId)
            {
                case "btn3DCenterAlignX":
                    return Services.Shape3D.Shape3DCenterAlignService.AlignAxes.X;
                case "btn3DCenterAlignY":
                    return Services.Shape3D.Shape3DCenterAlignService.AlignAxes.Y;
                case "btn3DCenterAlignZ":
                    return Services.Shape3D.Shape3DCenterAlignService.AlignAxes.Z;
                default:
                    return Services.Shape3D.Shape3DCenterAlignService.AlignAxes.Xyz;
            }
        }

        public void OnEdgeAlignClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Unlike Z regression, an unrecognised control ID here ends the command rather
                // than picking a default mode.
                if (!TryMapEdgeAlignMode(control?.Id, out Services.ShapeEdgeAlignMode mode))
                {
                    return;
                }

                Services.ShapeEdgeAlignService.Apply(Application, mode);
            }, true);
        }

        private static bool TryMapEdgeAlignMode(string controlId, out Services.ShapeEdgeAlignMode mode)
        {
            // PackLeft only gives the out value a definite assignment for the false return; the
            // caller ignores it when false comes back.
            mode = Services.ShapeEdgeAlignMode.PackLeft;
            switch (controlId)
            {
                case "btnEdgeAlignPackLeft":
                    mode = Services.ShapeEdgeAlignMode.PackLeft;
                    return true;
                case "btnEdgeAlignPackRight":
                    mode = Services.ShapeEdgeAlignMode.PackRight;
                    return true;
                case "btnEdgeAlignPackTop":
                    mode = Services.ShapeEdgeAlignMode.PackTop;
                    return true;
                case "btnEdgeAlignPackBottom":
                    mode = Services.ShapeEdgeAlignMode.PackBottom;
                    return true;
                case "btnEdgeAlignMiddleH":
                    mode = Services.ShapeEdgeAlignMode.MiddleHorizontal;
                    return true;
                case "btnEdgeAlignMiddleV":
                    mode = Services.ShapeEdgeAlignMode.MiddleVertical;
                    return true;
                case "btnEdgeAlignDistCenterH":
                    mode = Services.ShapeEdgeAlignMode.DistributeCenterHorizontal;
                    return true;
                case "btnEdgeAlignDistCenterV":
                    mode = Services.ShapeEdgeAlignMode.DistributeCenterVertical;
                    return true;
                default:
                    return false;
            }
        }

        public void On3DDepthPlusClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Depth plus and minus share one step value and differ only in sign, so changing
                // the step affects both buttons.
                Services.Shape3D.Shape3DTransformService.OffsetDepth(Application, GetDepthStep());
            }, true);
        }

        public void On3DDepthMinusClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.Shape3D.Shape3DTransformService.OffsetDepth(Application, -GetDepthStep());
            }, true);
        }

        public void On3DSceneRenderClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The WPF host and the shared dialog resources must exist before any WPF window is
                // constructed.
                Services.WpfApplicationHost.Ensure();
                UI.Wpf.WpfWindowHelper.EnsureDialogResources();
                // A window that is already loaded and visible is brought forward, and no second
                // one is created.
                if (_sceneRenderWindow != null)
                {
                    try
                    {
                        if (_sceneRenderWindow.IsLoaded && _sceneRenderWindow.IsVisible)
                        {
                            UI.Wpf.WpfWindowHelper.ActivateOfficeToolWindow(
                                _sceneRenderWindow,
                                Application,
                                false,
                                true);
                            return;
                        }
                    }
                    catch
                    {
                        // If checking the existing window throws, the stale reference is dropped
                        // and a new window is built below.
                        _sceneRenderWindow = null;
                    }
                }

                // The window starts from the stored scene settings, or from defaults when none are
                // stored.
                UI.Wpf.SceneRenderWindow window = new UI.Wpf.SceneRenderWindow(
                    Application,
                    Services.Shape3D.Shape3DSceneSettingsStore.LoadOrDefault());
                _sceneRenderWindow = window;
                // The field is cleared only while it still points at this window, so a late Closed
                // event from an older window cannot erase a newer one.
                window.Closed += delegate
                {
                    if (ReferenceEquals(_sceneRenderWindow, window))
                    {
                        _sceneRenderWindow = null;
                    }
                };

                // Whether the window stays on top comes from the window's own panel setting.
                UI.Wpf.WpfWindowHelper.ShowOfficeToolWindow(
                    window,
                    Application,
                    window.PanelKeepOnTop,
                    true);
            }, true);
        }

        public void On3DSuperScaleClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // A disposed form cannot be shown again, so a new one is created. FormClosed
                // resets the field, so the next click after closing builds a fresh form.
                if (_superScaleForm == null || _superScaleForm.IsDisposed)
                {
                    _superScaleForm = new EVNERIA.UI.Shape3DSuperScaleForm(Application);
                    _superScaleForm.FormClosed += delegate { _superScaleForm = null; };
                }

                _superScaleForm.Show();
                // BringToFront raises a form that was already open above other windows.
                _superScaleForm.BringToFront();
            }, true);
        }

        public void OnShape3DArrayAdvancedClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                if (!UI.Shape3DArrayOptionsForm.TryShow(null, out Services.Shape3DArrayOptions opt))
                {
                    return;
                }

                // CreateArray returns how many copies it made, and that count is shown in the
                // confirmation.
                int n = Services.Shape3DArrayService.CreateArray(Application, opt);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, "已创建 {0} 个阵列副本。", n),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }, true);
        }

        /// <summary>
        /// Step inputs are kept as text and parsed on every use, so unreadable text yields the
        /// fallback value rather than an error.
        /// </summary>
        private string _3dSuperScaleFactorText = "1.1";
        private string _3dZStepText = "1";
        private string _3dDepthStepText = "1";

        /// <summary>
        /// Non-positive or unparsable Z step text falls back to 1; for example, "0.5" gives 0.5,
        /// while "-2" and "abc" both give 1.
        /// </summary>
        private float GetZStep()
        {
            return ParsePositiveStep(_3dZStepText, 1.0f);
        }

        private float GetDepthStep()
        {
            return ParsePositiveStep(_3dDepthStepText, 1.0f);
        }

        /// <summary>
        /// Loads the stored step options, lets the caller change them, then saves them. Because of
        /// this load-change-save order, fields the caller does not touch keep their stored values.
        /// </summary>
        private static void PersistTransformStep(Action<Services.Shape3DTransformStepOptions> mutate)
        {
            Services.Shape3DTransformStepOptions o = Services.Shape3DTransformStepOptionsStore.LoadOrDefault();
            mutate(o);
            Services.Shape3DTransformStepOptionsStore.Save(o);
        }

        /// <summary>
        /// The parsed factor is clamped to the range 1.01 to 10, with 1.1 used when parsing fails;
        /// for example, "1" becomes 1.01 and "25" becomes 10.
        /// </summary>
        private static float ParseSuperScaleFactor(string text)
        {
            float factor = ParseStep(text, 1.1f);
            if (factor < 1.01f)
            {
                factor = 1.01f;
            }

            if (factor > 10f)
            {
                factor = 10f;
            }

            return factor;
        }

        private static float ParsePositiveStep(string text, float fallback)
        {
            float value = ParseStep(text, fallback);
            return value > 0f ? value : fallback;
        }

        /// <summary>
        /// The invariant culture always writes a dot as the decimal separator, which matches the
        /// invariant-first attempt in ParseStep.
        /// </summary>
        private static string FormatRibbonStep(float value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A stored step of zero or below is replaced by 15.
        /// </summary>
        private static float GetAxisRotationStep(Services.Shape3D.RotationAxis axis)
        {
            float step = Services.Shape3D.Shape3DRotationStepSettingsStore.LoadOrDefault().GetStep(axis);
            return step > 0f ? step : 15f;
        }

        /// <summary>
        /// The invariant culture is tried first, so "1.5" reads as 1.5 under any locale.
        /// NumberStyles.Float allows no group separators, so "1,5" fails here and is retried with
        /// the current culture, where a comma-decimal locale reads it as 1.5.
        /// </summary>
        private static float ParseStep(string text, float fallback)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }

            if (float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return value;
            }

            return fallback;
        }

        public void On3DPoseProbeClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The full report is shown and also copied to the clipboard; a clipboard failure
                // is swallowed so the message box still appears.
                string text = Services.Shape3D.Shape3DPoseProbe.FormatReports(
                    Services.Shape3D.Shape3DPoseProbe.ProbeSelection(Application));
                try
                {
                    Clipboard.SetText(text);
                }
                catch
                {
                    // 剪贴板被独占时忽略，不影响主流程。
                }

                MessageBox.Show(text + Environment.NewLine + Environment.NewLine + "（完整报告已复制到剪贴板）",
                    "三维坐标探测", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }, true);
        }

        public void OnWbDeskewClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.WesternBlotPrepService.DeskewSelectedPictures(Application);
            }, true);
        }

        internal void ShowWpsWorkspace()
        {
            // Same single-instance pattern as the scene window: a visible workspace is activated,
            // and if checking it throws, the reference is dropped and a new window is opened.
            if (_wpsWorkspace != null)
            {
                try
                {
                    if (_wpsWorkspace.IsVisible)
                    {
                        _wpsWorkspace.Activate();
                        return;
                    }
                }
                catch
                {
                    _wpsWorkspace = null;
                }
            }

            var window = new UI.Wpf.WpsWorkspaceWindow(this);
            window.Closed += delegate
            {
                if (ReferenceEquals(_wpsWorkspace, window))
                {
                    _wpsWorkspace = null;
                }
            };
            _wpsWorkspace = window;
            // owner starts at zero before the lookup, and whatever handle the lookup leaves there
            // becomes the window's owner.
            IntPtr owner = IntPtr.Zero;
            Services.OfficeHostRuntime.TryGetMainWindowHandle(Application, out owner);
            UI.Wpf.WpfWindowHelper.ShowNonModal(window, owner);
        }

        internal void WpsWorkspaceShutdown()
        {
            // The field is cleared before Close runs, so the Closed handler no longer finds a
            // match and leaves it alone. The empty catch keeps a failing Close from escaping
            // shutdown.
            dynamic window = _wpsWorkspace;
            _wpsWorkspace = null;
            if (window == null)
            {
                return;
            }

            try
            {
                window.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// "工作台命令派发" API
        /// 公共入口：按控件 ID 派发，或直接执行任意 onAction 字符串
        /// </summary>
        internal void DispatchWpsToolboxCommand(string controlId, string onAction)
        {
            // A non-blank onAction string is tried first, and the command ends if the bridge
            // handles it. Otherwise the trimmed control ID is dispatched with a "ribbon:" prefix,
            // so " btnX " becomes "ribbon:btnX". A blank ID runs nothing.
            if (!string.IsNullOrWhiteSpace(onAction))
            {
                if (Services.FloatingRibbonCommandBridge.TryInvokeOnAction(this, onAction))
                {
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(controlId))
            {
                return;
            }

            Services.FloatingRibbonCommandBridge.TryDispatch(this, "ribbon:" + controlId.Trim());
        }

        /// <summary>
        /// Default option state, mostly stored as text to be parsed later. Colours are held as OLE
        /// RGB integers, where 0xFFFFFF is white.
        /// </summary>
        private bool _excludeNonPictures = true;
        private string _colsText = "2";
        private string _colGapText = "5";
        private string _rowGapText = "5";
        private string _imgWText = "10";
        private string _imgHText = "10";
        private string _rowBandTolText = "自动";
        private string _titSizeText = "14";
        private int _titColorOle = Services.FontColorPalette.GetOleRgb(0);
        private string _titGapText = "0";
        private string _titEditText = "图片标题";
        private bool _titCenter = true;
        private string _lblSizeText = "5";
        private int _lblColorOle = Services.FontColorPalette.GetOleRgb(0);
        private int _lblTplIndex = 1;
        private string _lblOffYText = "0";
        private string _lblOffXText = "0";
        private bool _lblBold = true;
        private int _lblFillColorOle = 0xFFFFFF;
        private string _lblStartText = "1";
        private bool _lblAuto = true;
        private string _exportDpiText = "900";
        private int _exportFmtIndex = 2;
        private int _journalWidthModeIndex = 2;
    }
}
