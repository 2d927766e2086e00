/*
 * Reads a PowerPoint shape's trimmed text, position, size, normalized rotation and font into a
 * TextFragment, and returns false instead of throwing when the shape has no usable text or a
 * required property read fails.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static bool TryReadTextFragment(Shape shape, out TextFragment frag)
        {
            frag = null;
            if (shape == null) return false;

            try
            {
                // Shapes without a text frame are rejected; the tri-state value is cast to int so
                // it can be compared with the true constant.
                if ((int)(dynamic)shape.HasTextFrame != MsoTriStateTrue) return false;

                string text = null;
                try
                {
                    text = ((object)(dynamic)shape.TextFrame.TextRange.Text as string ?? string.Empty).Trim();
                }
                catch { }

                // If the classic TextFrame yields empty text or throws, TextFrame2 is tried next,
                // and a failure there rejects the shape.
                if (string.IsNullOrEmpty(text))
                {
                    try
                    {
                        text = ((object)(dynamic)shape.TextFrame2.TextRange.Text as string ?? string.Empty).Trim();
                    }
                    catch { return false; }
                }

                if (string.IsNullOrEmpty(text)) return false;

                double left = (double)(dynamic)shape.Left;
                double top = (double)(dynamic)shape.Top;
                // Width and height are clamped to at least 1 point, so a zero-width shape at Left
                // 100 gets CenterX 100.5.
                double width = Math.Max(1.0, (double)(dynamic)shape.Width);
                double height = Math.Max(1.0, (double)(dynamic)shape.Height);
                double rot = NormalizeRotation((double)(dynamic)shape.Rotation);

                // Defaults of 10 pt Arial apply when the font cannot be read; a size read before a
                // failing name read is kept.
                float fontSizePt = 10f;
                string fontName = "Arial";
                try
                {
                    fontSizePt = (float)(double)(dynamic)shape.TextFrame.TextRange.Font.Size;
                    fontName = (object)(dynamic)shape.TextFrame.TextRange.Font.Name as string ?? fontName;
                }
                catch { }

                int sid = 0;
                // An unreadable Id falls back to 0 rather than rejecting the shape.
                try { sid = (int)(dynamic)shape.Id; } catch { }

                frag = new TextFragment
                {
                    ShapeId = sid,
                    ShapeName = (object)(dynamic)shape.Name as string ?? string.Empty,
                    Text = text,
                    Left = left,
                    Top = top,
                    Width = width,
                    Height = height,
                    Rotation = rot,
                    CenterX = left + width * 0.5,
                    CenterY = top + height * 0.5,
                    FontSizePt = fontSizePt,
                    FontName = fontName
                };
                return true;
            }
            catch
            {
                // Any other failure, such as reading Left or Rotation, leaves frag null.
                return false;
            }
        }
    }
}
