/*
 * Gives a guide shape either a translucent solid fill or no fill, plus a nearly opaque outline in
 * the same colour, and swallows any exception so styling never stops the caller.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 形状虚拟域 Domain 计算引擎。
    /// 根据 FieldZone 定义生成虚拟区域，判断形状是否在域内、逻辑包含关系、
    /// 相交比例、接触面积、百分比和 Recipe 表达式等运行时结果。
    /// </summary>
    internal static partial class ShapeFieldDomainEngine
    {
        private static void StyleVolumeGuideFill(Shape g, int rgb, bool filled)
        {
            if (g == null) return;
            try
            {
                // Late binding resolves each Office property at run time, and an error jumps to
                // the outer catch, leaving later settings unapplied.
                dynamic s = g;
                if (filled)
                {
                    s.Fill.Solid();
                    s.Fill.ForeColor.RGB = rgb;
                    s.Fill.Transparency = GuideFillTransparency;
                }
                else
                {
                    // 0 is msoFalse, which hides the fill while the outline is still drawn.
                    s.Fill.Visible = 0;
                }

                // FieldOfView / Range / MaxRadius / ZoneBox 都是辅助域，不能变成实心电荷球。
                // 交界域边框也要偏轻，避免域边框抢走主图元存在感。
                s.Line.Visible = -1;
                s.Line.ForeColor.RGB = rgb;
                s.Line.Weight = 2.25f;
                // Each line has its own guard so a failure setting transparency does not skip the
                // dash setting.
                try { s.Line.Transparency = 0.05f; } catch { }
                try { s.Line.DashStyle = 1; } catch { }
            }
            catch { }
        }
    }
}
