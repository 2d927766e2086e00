/*
 * Writes text into a PowerPoint shape through late-bound calls, keeping the shape's existing font
 * or a fallback, then checks the result and restores backup text if the check fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using Microsoft.Office.Interop.PowerPoint;
using HandyControl.Controls;
using NetOffice;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;
using PptApp = Microsoft.Office.Interop.PowerPoint.Application;
using PptPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using PptTextFrame = NetOffice.PowerPointApi.TextFrame;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Window = System.Windows.Window;
using MsoTextOrientation = NetOffice.OfficeApi.Enums.MsoTextOrientation;

// 统一化 Drawing 类型别名
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingColor = System.Drawing.Color;
using DrawingPen = System.Drawing.Pen;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingImage = System.Drawing.Image;
using DrawingStringFormat = System.Drawing.StringFormat;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns true only when the written text reads back usable; every other path ends by
        /// writing backupText and returning false.
        /// </summary>
        private static bool TryWriteTextToShape(Microsoft.Office.Interop.PowerPoint.Shape shape, string text, string backupText, TextFragment fontSource = null)
        {
            // A null shape or empty text returns false at once, leaving the shape untouched and no
            // backup written.
            if (shape == null || string.IsNullOrEmpty(text)) return false;
            try
            {
                dynamic textFrame = shape.TextFrame;
                // Zeroes AutoSize and WordWrap before writing; errors are swallowed so shapes that
                // reject these settings still get text.
                try { textFrame.AutoSize = 0; textFrame.WordWrap = 0; } catch { }
                dynamic range = textFrame.TextRange;
                // The font is read before Text is replaced; if none is captured, the fragment's
                // name and size serve as the fallback.
                dynamic baseFont = CaptureFontProfileFromTextRange(range);
                if (baseFont == null && fontSource != null) baseFont = new FontProfile { Name = fontSource.FontName, Size = fontSource.FontSizePt };
                range.Text = text;
                // Formatting errors are swallowed so they cannot turn a successful text write into
                // a failure.
                try { ApplyFontProfile(range, baseFont); ApplySuperscriptToExponentRuns(range, text); } catch { }
                var t = (range.Text as string ?? string.Empty).Trim();
                // The check needs at least two trimmed characters including a letter: "Time (s)"
                // passes, while "x" (one character) and "2.5" (no letter) fail.
                if (t.Length >= 2 && t.Any(char.IsLetter)) return true;
            }
            catch { }
            // Reached after an exception or a failed check; a null backupText writes an empty
            // string.
            try { dynamic range = shape.TextFrame.TextRange; range.Text = backupText ?? string.Empty; } catch { }
            return false;
        }
    }
}
