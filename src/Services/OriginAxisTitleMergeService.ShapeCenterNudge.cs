/*
 * Moves a dynamic shape so its vertical center reaches targetCy and, when a tick position is
 * given, its horizontal center sits a font-scaled gap plus half its extent left of that tick.
 * Moves use IncrementTop/IncrementLeft, falling back to setting Top/Left directly, for up to three
 * passes until the errors are under one point.
 */
using System;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void NudgeShapeCenterTo(dynamic d, double targetCy, double tickLeft, double rot, double fontPt, bool matchMetafileLayout)
        {
            if (d == null) return;
            // Each pass re-reads the geometry, so a move that did not land exactly is corrected on
            // the next pass.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                double w = (double)d.Width, h = (double)d.Height;
                // Shapes under one point in either dimension are left untouched.
                if (w < 1 || h < 1) return;
                double cy = (double)d.Top + h * 0.5;
                double delta = targetCy - cy;
                if (Math.Abs(delta) >= 0.5)
                {
                    try { d.IncrementTop(delta); }
                    catch { try { d.Top = targetCy - h * 0.5; } catch { } }
                }
                // NaN or a value above 1e+90 means there is no tick anchor, so only vertical
                // centering is done.
                if (double.IsNaN(tickLeft) || tickLeft > 1e+90)
                {
                    w = (double)d.Width;
                    h = (double)d.Height;
                    cy = (double)d.Top + h * 0.5;
                    if (Math.Abs(targetCy - cy) < 1)
                        return;
                }
                else
                {
                    w = (double)d.Width;
                    h = (double)d.Height;
                    double sl = (double)d.Left + w * 0.5;
                    double halfAlong = IsVerticalRotation(rot) ? Math.Max(h * 0.5, 8) : Math.Max(w * 0.5, 8);
                    // With fontPt 20 the gap is max(4, 5.6) = 5.6 in metafile mode, otherwise
                    // max(10, 9) = 10.
                    double gap = matchMetafileLayout ? Math.Max(4, fontPt * 0.28) : Math.Max(10, fontPt * 0.45);
                    // With tickLeft 100, gap 10 and halfAlong 30, the target center is 60.
                    double targetSlLeft = tickLeft - gap - halfAlong;
                    double dx = targetSlLeft - sl;
                    if (Math.Abs(dx) >= 0.5)
                    {
                        try { d.IncrementLeft(dx); }
                        catch
                        {
                            try { d.Left = targetSlLeft - w * 0.5; } catch { }
                        }
                    }
                    // The geometry is read again after the moves, so the error check sees the
                    // shape's actual position.
                    w = (double)d.Width;
                    h = (double)d.Height;
                    cy = (double)d.Top + h * 0.5;
                    sl = (double)d.Left + w * 0.5;
                    halfAlong = IsVerticalRotation(rot) ? Math.Max(h * 0.5, 8) : Math.Max(w * 0.5, 8);
                    double ecy = Math.Abs(targetCy - cy);
                    double estl = Math.Abs(tickLeft - gap - halfAlong - sl);
                    if (ecy < 1 && estl < 1)
                        return;
                }
            }
        }
    }
}
