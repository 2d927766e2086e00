/*
 * Lays out sphere slots for a layered grid and draws a flat or shaded 3D preview of them.
 * BuildSlots clones and normalizes the options, then emits one slot per cell with a center,
 * diameter, colour and a depth taken from the layer height. Both preview methods build slots at
 * origin (0, 0) and fit them into the target rectangle. DrawPreview paints flat circles in
 * back-to-front order. DrawPreview3D rotates each slot into scene space, fits the projected
 * extents and paints gradient-shaded spheres sorted by projected depth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace EVNERIA.Services.SphereArray
{
    /// <summary>
    /// 구형 어레이 슬롯 기하학 계산 및 미리보기 그리기.
    ///
    /// 좌표계 (기준 설계):
    ///   x : 오른쪽 = +x (pt)
    ///   y : 아래 = +y (pt, PowerPoint/GDI 와 일치)
    ///   z : 레이어 높이(pt, 바닥 기준)
    ///
    /// 레이어 높이 h 에 따른 등각 이동:
    ///   dx = h * cos(30°)
    ///   dy = -h * sin(30°)
    /// </summary>
    internal static class SphereArrayGeometry
    {
        /// <summary>
        /// Turns a layer height into a screen shift; a layer at 60pt moves 60*0.866 = 51.96 right
        /// and 60*0.5 = 30 up.
        /// </summary>
        private const float IsoCos30 = 0.866025404f; // cos(30°)
        private const float IsoSin30 = 0.5f;          // sin(30°)

        /// <summary>구 표시 지름 배율(12% 확대).</summary>
        internal const float VisualDiameterScale = 1.12f;

        /// <summary>
        /// The 3D preview first fits slots into a 360x360 box, then multiplies by
        /// PreviewSceneScale, so the box spans 360*0.012 = 4.32 scene units.
        /// </summary>
        private const int PreviewLayoutSize = 360;
        private const float PreviewSceneScale = 0.012f;

        // ── 슬롯 목록 계산 ────────────────────────────────────────────────────────

        /// <summary>
        /// 층 상단 배치 슬롯을 PPT 좌표계 기준으로 계산한다.
        ///
        /// originX/originY 는 각 층 격자의 중심 기준점이다.
        /// 상층 슬롯은 baseH 만큼 등각 방향으로 이동하여 높이를 표현한다.
        /// </summary>
        internal static List<SphereArraySlot> BuildSlots(
            SphereArrayOptions options,
            float originX,
            float originY)
        {
            // A null options object yields an empty list, which both preview methods treat as
            // nothing to draw.
            var result = new List<SphereArraySlot>();
            if (options == null)
                return result;
            // Work on a clone, because Normalize clamps values and may overwrite layer heights;
            // the caller's options stay unchanged.
            options = options.Clone();
            options.Normalize();

            for (int li = 0; li < options.LayerCount; li++)
            {
                var layer = options.Layers[li];
                if (layer == null)
                    continue;

                // Example: a 50pt sphere with 0 spacing gives diameter 56 and pitch 56; five
                // columns give gridW = 4*56 = 224.
                float diameter = layer.SphereSizePt * VisualDiameterScale;
                float colPitch = diameter + layer.ColSpacingPt;
                float rowPitch = diameter + layer.RowSpacingPt;

                // After Normalize, Rows and Cols are at least 1, so a single row or column gives
                // zero extent and its sphere sits on the origin.
                float gridW = Math.Max(0f, (layer.Cols - 1) * colPitch);
                float gridH = Math.Max(0f, (layer.Rows - 1) * rowPitch);

                // 등각 위치 이동량
                float baseH = layer.BaseHeightFromBottomPt;
                // Higher layers move right and up (y shrinks) by their height, as in the isometric
                // rule in the class summary.
                float isoShiftX = baseH * IsoCos30;
                float isoShiftY = -baseH * IsoSin30;

                // The offset is scaled by the layer index, so layer 0 never moves and layer 2
                // moves twice the set amount.
                float layerOffsetX = li * options.InterLayerOffsetXPt;
                float layerOffsetY = li * options.InterLayerOffsetYPt;

                for (int row = 0; row < layer.Rows; row++)
                {
                    for (int col = 0; col < layer.Cols; col++)
                    {
                        // Column 0 starts half the grid width left of originX; with gridW 224 and
                        // no shifts it lands at originX - 112.
                        float localX = originX - gridW * 0.5f + col * colPitch + isoShiftX + layerOffsetX;
                        float localY = originY - gridH * 0.5f + row * rowPitch + isoShiftY + layerOffsetY;

                        // DepthZ and PreviewLayerY both hold the layer height, so slots in the
                        // same layer share one depth.
                        result.Add(new SphereArraySlot
                        {
                            CenterX = localX,
                            CenterY = localY,
                            DepthZ = baseH, // 층 높이를 깊이로 사용
                            DiameterPt = diameter,
                            FillOleRgb = layer.SphereOleRgb,
                            PreviewLayerY = baseH,
                            LayerIndex = li,
                        });
                    }
                }
            }

            return result;
        }

        // ── 슬롯 정렬 (back-to-front) ────────────────────────────────────────────

        /// <summary>
        /// 구형 어레이 슬롯을 그리기 전 OLE 삽입·미리보기 모두에 동일하게 사용하는 표시 순서.
        /// 작은 DepthZ 먼저, 큰 DepthZ 나중(상층이 위에 그려짐).
        /// </summary>
        internal static List<SphereArraySlot> OrderSlotsBackToFront(
            IList<SphereArraySlot> slots)
        {
            // Sorts ascending by depth, so lower layers come first and are overdrawn by higher
            // ones. Ties fall back to layer index, then row (CenterY), then column (CenterX).
            // OrderBy is stable, so fully equal slots keep their build order.
            return slots
                .OrderBy(s => s.DepthZ)
                .ThenBy(s => s.LayerIndex)
                .ThenBy(s => s.CenterY)
                .ThenBy(s => s.CenterX)
                .ToList();
        }

        // ── GDI+ 미리보기 ─────────────────────────────────────────────────────────

        /// <summary>
        /// 폼 미리보기 Graphics 에 현재 어레이를 평면 원으로 그린다.
        /// 중앙에 점선 보조선을 표시한다.
        /// </summary>
        internal static void DrawPreview(Graphics g, Rectangle bounds, SphereArrayOptions options)
        {
            // Clears to white before the empty check, so an empty or null configuration still
            // leaves a blank preview.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);

            // Origin 0,0 is enough because ComputePreviewTransform recenters the slots into the
            // bounds.
            List<SphereArraySlot> slots = OrderSlotsBackToFront(BuildSlots(options, 0, 0));
            if (slots.Count == 0) return;

            // Depth is excluded here: only the flat x/y extents decide the scale.
            ComputePreviewTransform(bounds, slots, false, out float scale, out float offsetX, out float offsetY);

            // 중앙 수직 보조선
            using (var dash = new Pen(Color.FromArgb(180, 160, 160, 160), 1f) { DashStyle = DashStyle.Dash })
            {
                // The guide is inset 8px from the top and bottom edges.
                g.DrawLine(dash, bounds.Width * 0.5f, 8, bounds.Width * 0.5f, bounds.Height - 8);
            }

            // 원 그리기 (back-to-front)
            foreach (var slot in slots)
            {
                float screenX = offsetX + slot.CenterX * scale;
                float screenY = offsetY + slot.CenterY * scale;
                // The radius is kept at least 1px so tiny scales still show a dot.
                float screenRadius = Math.Max(1f, slot.DiameterPt * scale * 0.5f);

                int ole = slot.FillOleRgb;
                // Unpacks the BGR integer: low byte is red, next is green, third is blue.
                var fillColor = Color.FromArgb(ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF);

                float drawDiameter = screenRadius * 2f;
                using (var brush = new SolidBrush(fillColor))
                {
                    g.FillEllipse(brush, screenX - screenRadius, screenY - screenRadius, drawDiameter, drawDiameter);
                }
                using (var outline = new Pen(Color.FromArgb(80, 0, 0, 0), 1f))
                {
                    g.DrawEllipse(outline, screenX - screenRadius, screenY - screenRadius, drawDiameter, drawDiameter);
                }
            }
        }

        internal static void DrawPreview3D(Graphics g, Rectangle bounds, SphereArrayOptions options, SphereArrayPreviewViewState view)
        {
            // Steps: lay out slots in a fixed 360 box, convert to scene units, rotate, fit the
            // rotated extents to the bounds, then paint from back to front.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(Color.White);
            if (options == null) return;
            options = options.Clone();
            options.Normalize();
            // A null view falls back to a clone of the renderer's default view.
            view = view ?? SphereArrayPreviewRenderer.DefaultView.Clone();

            List<SphereArraySlot> slots = BuildSlots(options, 0, 0);
            if (slots.Count == 0) return;

            // Fits the slots, including their depth extent, into the fixed layout box so the scene
            // size does not depend on the control size.
            ComputePreviewTransform(new Rectangle(0, 0, PreviewLayoutSize, PreviewLayoutSize), slots, true, out float layoutScale, out float layoutOffsetX, out float layoutOffsetY);
            var items = new List<PreviewSphereDrawItem>(slots.Count);
            foreach (var slot in slots)
            {
                // Centers the layout box on the scene origin and negates y, so positive scene y
                // points up.
                float sceneX = (layoutOffsetX + slot.CenterX * layoutScale - PreviewLayoutSize * 0.5f) * PreviewSceneScale;
                float sceneY = -(layoutOffsetY + slot.CenterY * layoutScale - PreviewLayoutSize * 0.5f) * PreviewSceneScale;
                // Depth uses the same layout scale as x and y, which keeps layer heights in
                // proportion to the grid.
                float sceneZ = slot.DepthZ * layoutScale * PreviewSceneScale;
                ProjectScenePoint(sceneX, sceneY, sceneZ, view, out float px, out float py, out float depth);
                // The radius is floored at 0.04 scene units before fitting; the screen radius is
                // later floored at 1.5px.
                float radius = Math.Max(0.04f, slot.DiameterPt * layoutScale * PreviewSceneScale * 0.5f);
                int ole = slot.FillOleRgb;
                items.Add(new PreviewSphereDrawItem
                {
                    X = px,
                    Y = py,
                    Depth = depth,
                    Radius = radius,
                    Color = Color.FromArgb(ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF),
                });
            }

            // Fits the projected spheres, not the unrotated grid, so every rotation stays fully
            // inside the bounds.
            ComputeProjectedFit(bounds, items, out float fitScale, out float centerX, out float centerY);
            // Ascending projected depth, so smaller depth is painted first and covered by larger
            // depth.
            items.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            foreach (var item in items)
            {
                DrawShadedSphere(
                    g,
                    centerX + item.X * fitScale,
                    centerY + item.Y * fitScale,
                    Math.Max(1.5f, item.Radius * fitScale),
                    item.Color,
                    options.Material,
                    options.Lighting);
            }
        }

        /// <summary>
        /// Converts degrees to radians, rotates the point about the Y axis, then about the X axis,
        /// and returns the rotated x, the negated rotated y and the rotated z as depth.
        /// </summary>
        private static void ProjectScenePoint(float x, float y, float z, SphereArrayPreviewViewState view, out float outX, out float outY, out float depth)
        {
            float ax = (float)(view.RotationX * Math.PI / 180.0);
            float ay = (float)(view.RotationY * Math.PI / 180.0);
            float cosY = (float)Math.Cos(ay);
            float sinY = (float)Math.Sin(ay);
            // This is a Y-axis rotation mixing x and z; y is unchanged.
            float xr = x * cosY + z * sinY;
            float zr = -x * sinY + z * cosY;
            float cosX = (float)Math.Cos(ax);
            float sinX = (float)Math.Sin(ax);
            // An X-axis rotation mixing y with the already rotated z; its second row becomes the
            // depth.
            float yr = y * cosX - zr * sinX;
            float depthR = y * sinX + zr * cosX;
            outX = xr;
            // Scene y points up, while GDI y points down.
            outY = -yr;
            depth = depthR;
        }

        /// <summary>
        /// Scales the projected extents, including radii, to fit the bounds with a 16px margin on
        /// each side (32 in total), then centers them.
        /// </summary>
        private static void ComputeProjectedFit(Rectangle bounds, IList<PreviewSphereDrawItem> items, out float fitScale, out float centerX, out float centerY)
        {
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (var item in items)
            {
                minX = Math.Min(minX, item.X - item.Radius);
                minY = Math.Min(minY, item.Y - item.Radius);
                maxX = Math.Max(maxX, item.X + item.Radius);
                maxY = Math.Max(maxY, item.Y + item.Radius);
            }

            // A minimum of 0.01 avoids division by zero when the extent has no size.
            float width = Math.Max(0.01f, maxX - minX);
            float height = Math.Max(0.01f, maxY - minY);
            float maxW = Math.Max(1f, bounds.Width - 32f);
            float maxH = Math.Max(1f, bounds.Height - 32f);
            fitScale = Math.Min(maxW / width, maxH / height);
            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;
            // Chosen so the extents' midpoint lands on the center of the bounds after scaling.
            centerX = bounds.Left + bounds.Width * 0.5f - cx * fitScale;
            centerY = bounds.Top + bounds.Height * 0.5f - cy * fitScale;
        }

        /// <summary>
        /// Fills a circle with a radial gradient from a lighter center to a darker edge, then adds
        /// a faint outline.
        /// </summary>
        private static void DrawShadedSphere(Graphics g, float cx, float cy, float radius, Color baseColor, SphereArrayMaterialKind material, SphereArrayLightingKind lighting)
        {
            RectangleF rect = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(rect);
                using (var pathBrush = new PathGradientBrush(path))
                {
                    // Brightness factors for the center: Metal 1.42, Plastic 1.28, any other
                    // material 1.12.
                    float highlight = material == SphereArrayMaterialKind.Metal
                        ? 1.42f
                        : material == SphereArrayMaterialKind.Plastic
                            ? 1.28f
                            : VisualDiameterScale;
                    // Edge factor: 0.62 for the material enum's default value, 0.76 for all
                    // others.
                    float shadow = material == default(SphereArrayMaterialKind)
                        ? 0.62f
                        : 0.76f;
                    // Bright lighting raises both factors; for Metal the highlight becomes
                    // 1.42*1.08 = 1.5336.
                    if (lighting == SphereArrayLightingKind.Bright)
                    {
                        highlight *= 1.08f;
                        shadow *= 1.05f;
                    }

                    // Moving the gradient center up and left by about a third of the radius places
                    // the highlight toward the upper left.
                    pathBrush.CenterPoint = new PointF(cx - radius * 0.34f, cy - radius * 0.36f);
                    pathBrush.CenterColor = ScaleColor(baseColor, highlight);
                    pathBrush.SurroundColors = new[] { ScaleColor(baseColor, shadow) };
                    g.FillPath(pathBrush, path);
                }
            }

            // The outline width grows with the radius, but never drops below 0.8px.
            using (var outline = new Pen(Color.FromArgb(48, 0, 0, 0), Math.Max(0.8f, radius * 0.045f)))
            {
                g.DrawEllipse(outline, rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        /// <summary>
        /// Scales R, G and B by the same factor and leaves alpha unchanged. Example: channel 100 at
        /// 1.42 gives 142, while 200 at 1.42 gives 284 and is clamped to 255.
        /// </summary>
        private static Color ScaleColor(Color color, float factor)
        {
            return Color.FromArgb(
                color.A,
                ClampByte(color.R * factor),
                ClampByte(color.G * factor),
                ClampByte(color.B * factor));
        }

        private static int ClampByte(float value)
        {
            // Math.Round rounds halves to even, so 126.5 becomes 126 and 127.5 becomes 128.
            return Math.Max(0, Math.Min(255, (int)Math.Round(value)));
        }

        /// <summary>
        /// Returns a uniform scale and offsets such that offset + coordinate*scale centers the
        /// slots' bounding box inside the bounds. The callers check for an empty slot list first.
        /// </summary>
        internal static void ComputePreviewTransform(Rectangle bounds, IList<SphereArraySlot> slots, bool includeDepthAxis, out float scale, out float offsetX, out float offsetY)
        {
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            float minDepth = float.MaxValue;
            float maxDepth = float.MinValue;

            foreach (var slot in slots)
            {
                float r = slot.DiameterPt * 0.5f;
                minX = Math.Min(minX, slot.CenterX - r);
                minY = Math.Min(minY, slot.CenterY - r);
                maxX = Math.Max(maxX, slot.CenterX + r);
                maxY = Math.Max(maxY, slot.CenterY + r);
                if (includeDepthAxis)
                {
                    minDepth = Math.Min(minDepth, slot.DepthZ - r);
                    maxDepth = Math.Max(maxDepth, slot.DepthZ + r);
                }
            }

            // A minimum of 1 keeps the scale finite when all slots share one point.
            float w = Math.Max(1f, maxX - minX);
            float h = Math.Max(1f, maxY - minY);
            // This reserves a 14px margin on each side.
            float maxW = Math.Max(1f, bounds.Width - 28f);
            float maxH = Math.Max(1f, bounds.Height - 28f);

            scale = Math.Min(maxW / w, maxH / h);
            // With depth included, the depth range is also limited to the available height, so the
            // fitted box also holds the tallest rotation.
            if (includeDepthAxis && minDepth < maxDepth)
            {
                float d = Math.Max(1f, maxDepth - minDepth);
                scale = Math.Min(scale, maxH / d);
            }

            // Example: bounds 200 wide, w = 100, scale 1.72 and minX = -50 give offsetX = (200 -
            // 172)/2 + 86 = 100, which maps x = 0 to the center.
            offsetX = bounds.Left + (bounds.Width - w * scale) * 0.5f - minX * scale;
            offsetY = bounds.Top + (bounds.Height - h * scale) * 0.5f - minY * scale;
        }

        /// <summary>
        /// Holds one sphere after projection, in scene units, until the fit scale converts it to
        /// pixels.
        /// </summary>
        private sealed class PreviewSphereDrawItem
        {
            internal float X { get; set; }
            internal float Y { get; set; }
            internal float Depth { get; set; }
            internal float Radius { get; set; }
            internal Color Color { get; set; }
        }
    }
}
