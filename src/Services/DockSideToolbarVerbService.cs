/*
 * Maps a docked-panel command id to an action on the current PowerPoint selection. TryExecute
 * rejects a null application or empty id, then tries the nine-cell resize grid, then fixed ids for
 * z-order nudges, flips and 90° or 1° rotations, and finally ids prefixed "dock_mso_", which are
 * passed on as Office command names. A true result means the id was recognised, not that the
 * action succeeded; false means no branch claimed it.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Executes docked panel rows: resize nine, flips, rotates, z-order, MSO document commands.
    /// </summary>
    internal static class DockSideToolbarVerbService
    {
        /// <summary>
        /// Row-major 3×3 grid indexed by row*3+column: the row picks the height factor (0.93, 1.00,
        /// 1.07) and the column the width factor. The centre cell is the exception, enlarging both
        /// axes by 1.04 rather than leaving the size unchanged.
        /// </summary>
        private static readonly (double wx, double wy)[] ResizeNine =
        {
            (0.93, 0.93),
            (1.000, 0.93),
            (1.07, 0.93),
            (0.93, 1.00),
            (1.04, 1.04),
            (1.07, 1.00),
            (0.93, 1.07),
            (1.000, 1.07),
            (1.07, 1.07)
        };

        internal static bool TryExecute(Microsoft.Office.Interop.PowerPoint.Application app, string id)
        {
            if (app == null || string.IsNullOrEmpty(id)) return false;

            // Resize ids are checked before the switch, so a "dock_resize_" id never reaches the
            // cases below.
            if (TryExecuteResizeNine(app, id)) return true;

            switch (id)
            {
                case "dock_z_forward":
                    ShapeZOrderNudgeService.BringForwardSelection(app);
                    return true;
                case "dock_z_backward":
                    ShapeZOrderNudgeService.SendBackwardSelection(app);
                    return true;
                case "dock_flip_h":
                    PictureFineTuneService.ToggleFlipHorizontalShapesInSelection(app);
                    return true;
                case "dock_flip_v":
                    PictureFineTuneService.ToggleFlipVerticalShapesInSelection(app);
                    return true;
                case "dock_rot90_cw":
                    PictureFineTuneService.RotateShapesInSelection(app, 90f);
                    return true;
                case "dock_rot90_ccw":
                    PictureFineTuneService.RotateShapesInSelection(app, -90f);
                    return true;
                case "dock_rot1_cw":
                    PictureFineTuneService.RotateShapesInSelection(app, 1f);
                    return true;
                case "dock_rot1_ccw":
                    PictureFineTuneService.RotateShapesInSelection(app, -1f);
                    return true;
                default:
                    // Any id with this prefix counts as handled, even when the suffix is empty or
                    // the command fails; the error text from TryExecuteMso is discarded.
                    if (id.StartsWith("dock_mso_", StringComparison.Ordinal))
                    {
                        string mso = id.Substring("dock_mso_".Length);
                        if (string.IsNullOrEmpty(mso)) return true;
                        EVNERIA.Services.PowerPointFocusHelper.TryActivateApplication(app);
                        string err;
                        OfficeCommandBarsHelper.TryExecuteMso(app, mso, out err);
                        return true;
                    }
                    return false;
            }
        }

        private static bool TryExecuteResizeNine(Microsoft.Office.Interop.PowerPoint.Application app, string id)
        {
            if (!id.StartsWith("dock_resize_", StringComparison.Ordinal))
                return false;
            string rest = id.Substring("dock_resize_".Length).Trim();
            // The suffix must be exactly two characters after trimming. For "dock_resize_21", r=2
            // and c=1, so index 7 gives (1.000, 1.07): width unchanged, height up 7%. A non-digit
            // character yields a value outside 0..2 and is rejected below.
            if (rest.Length != 2)
                return false;
            int r = rest[0] - '0';
            int c = rest[1] - '0';
            if (r < 0 || r > 2 || c < 0 || c > 2)
                return false;
            int index = r * 3 + c;
            var f = ResizeNine[index];
            EVNERIA.Services.ShapeQuickResizeService.ScaleSelectionAboutCenter(app, f.wx, f.wy);
            return true;
        }
    }
}
