/*
 * Reads a PowerPoint freeform's nodes into ParsedFreeformNode records and turns them into a
 * resampled point path in slide coordinates. Collection tries the typed ShapeNodes API first and
 * falls back to late-bound dynamic access, with both passes filling the same list. Each record
 * holds an anchor, optional control points, and the segment and editing types. Path building then
 * walks consecutive anchors, choosing per segment between cubic Bezier resampling and
 * straight-line resampling. Collection must yield at least two nodes before a path can be built.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    // ──────────────────────────────────────────────────────────
    //  PowerPoint 形狀路徑取樣器
    //
    //  需求：取得曲線與直線「線段上真實的點」當作軌跡。
    //
    //  Freeform：讀 ShapeNode 的 SegmentType / EditingType 與 Points，
    //  依相鄰錨點逐段取樣：曲線段以三次 Bezier 重取樣，直線段只連接兩端錨點。
    // ──────────────────────────────────────────────────────────
    internal static partial class ShapeCurvePathSampler
    {
        #region Freeform 原生 SegmentType / Points

        /// <summary>
        /// 只處理 Freeform（Shape.Type = MsoShapeType.msoFreeform = 5）。
        /// 先以型別化的 ShapeNodes 讀取，失敗時改用 dynamic 後備。
        /// SegmentType：0=Line,1=Curve；EditingType：0=Auto,1=Corner,2=Smooth,3=Symmetric。
        /// </summary>
        private static bool TryCollectFreeformSegmentNodes(Shape shape, out List<ParsedFreeformNode> parsed)
        {
            // The out list is assigned before any return, so callers get an empty list rather than
            // null when the result is false.
            parsed = new List<ParsedFreeformNode>();
            if (shape == null)
                return false;

            // Reading Type through dynamic can throw on the COM object; any failure is treated as
            // "not a freeform".
            try
            {
                // Freeform only
                if ((int)((dynamic)shape).Type != MsoFreeformType)
                    return false;
            }
            catch
            {
                return false;
            }

            if (TryCollectFreeformSegmentNodesViaItems(shape, parsed))
                return parsed.Count >= 2;

            // The typed pass may have added some nodes before it threw or fell short, so the list
            // is cleared to keep the dynamic pass from producing duplicates.
            parsed.Clear();
            if (TryCollectFreeformSegmentNodesViaDynamic(shape, parsed))
                return parsed.Count >= 2;

            return false;
        }

        /// <summary>使用型別化的 ShapeNodes / ShapeNode.Points 讀取節點。</summary>
        private static bool TryCollectFreeformSegmentNodesViaItems(Shape shape, List<ParsedFreeformNode> parsed)
        {
            try
            {
                var nodes = shape.Nodes;
                int n = nodes.Count;
                // A single node cannot form a segment, so fewer than two nodes is rejected up
                // front.
                if (n < 2) return false;

                // The ShapeNodes collection is 1-based, hence the loop from 1 through Count
                // inclusive.
                for (int i = 1; i <= n; i++)
                {
                    var node = nodes[i];
                    List<(float, float)> rows;
                    // Nodes whose Points cannot be parsed, or which are empty, are skipped. This
                    // means parsed can hold fewer entries than n, and the final Count check guards
                    // against that.
                    if (!TryParseNodePointRows(node.Points, out rows) || rows.Count == 0)
                        continue;

                    int st = ReadSegmentType(node);
                    ResolveFreeformNodeRows(rows, st, out var anchor, out var c1, out var c2);
                    parsed.Add(new ParsedFreeformNode
                    {
                        AnchorLocal = anchor,
                        SegControl1Local = c1,
                        SegControl2Local = c2,
                        SegmentType = st,
                        EditingType = ReadEditingType(node),
                    });
                }

                return parsed.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>以 dynamic 存取 Shape.Nodes 與各節點讀取節點。</summary>
        private static bool TryCollectFreeformSegmentNodesViaDynamic(Shape shape, List<ParsedFreeformNode> parsed)
        {
            try
            {
                dynamic nodes = shape.Nodes;
                int n = (int)nodes.Count;
                if (n < 2)
                    return false;

                // This loop mirrors the typed pass line for line, but every member access is
                // late-bound, so a missing member throws and is caught, returning false.
                for (int i = 1; i <= n; i++)
                {
                    dynamic node = nodes[i];

                    List<(float, float)> rows;
                    if (!TryParseNodePointRows(node.Points, out rows) || rows.Count == 0)
                        continue;

                    int st = ReadSegmentType(node);
                    ResolveFreeformNodeRows(rows, st, out var anchor, out var c1, out var c2);
                    parsed.Add(new ParsedFreeformNode
                    {
                        AnchorLocal = anchor,
                        SegControl1Local = c1,
                        SegControl2Local = c2,
                        SegmentType = st,
                        EditingType = ReadEditingType(node),
                    });
                }

                return parsed.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 由 ShapeNode.Points 的列解析錨點與控制點：
        ///   Curve：最後一列為錨點；三列以上時 rows[0]、rows[1] 為控制點，兩列時 rows[0] 為第二控制點。
        ///   其他：rows[0] 為錨點，無控制點。
        /// </summary>
        private static void ResolveFreeformNodeRows(
            IReadOnlyList<(float X, float Y)> rows,
            int segmentType,
            out (float, float) anchor,
            out (float, float)? segControl1,
            out (float, float)? segControl2)
        {
            segControl1 = null;
            segControl2 = null;
            // Until the segment type is checked, the anchor is the first row, or default (0,0)
            // when there are no rows.
            anchor = rows != null && rows.Count > 0 ? rows[0] : default;

            if (rows == null || rows.Count == 0)
                return;

            if (segmentType == MsoSegmentCurve)
            {
                // For a Curve node, the rows run from control points to anchor. Three rows A,B,C
                // give anchor C, control1 A and control2 B. Two rows A,B give anchor B and only
                // control2 A. One row gives just the anchor.
                anchor = rows[rows.Count - 1];
                if (rows.Count >= 3)
                {
                    segControl1 = rows[0];
                    segControl2 = rows[1];
                }
                else if (rows.Count == 2)
                {
                    segControl2 = rows[0];
                }

                return;
            }

            anchor = rows[0];
        }

        /// <summary><see cref="ShapeNode.SegmentType"/>：0=Line，1=Curve；讀取失敗時為 0。</summary>
        private static int ReadSegmentType(object node)
        {
            // A failed read counts as Line (0), so an unreadable node falls back to
            // straight-segment handling unless other checks mark it curved.
            try { return (int)((dynamic)node).SegmentType; } catch { return 0; }
        }

        /// <summary><see cref="ShapeNode.EditingType"/>：0=Auto,1=Corner,2=Smooth,3=Symmetric；讀取失敗時為 0。</summary>
        private static int ReadEditingType(object node)
        {
            // A failed read counts as Auto (0), which ShouldInterpolateAsCurve still treats as
            // curved for a Line segment.
            try { return (int)((dynamic)node).EditingType; } catch { return 0; }
        }

        /// <summary>
        /// 依相鄰錨點逐段建立 slide 座標路徑：曲線段以三次 Bezier 重取樣，直線段以直線重取樣。
        /// 結果不足兩點時回傳 null。
        /// </summary>
        private static List<(float, float)> BuildSlidePathFromParsedFreeformNodes(
            Shape shape,
            IReadOnlyList<ParsedFreeformNode> parsed,
            FreeformNodeCoordMode mode,
            float spacingPt)
        {
            if (shape == null || parsed == null || parsed.Count < 2)
                return null!;

            var parsedCoords = new List<(float X, float Y)>();
            // Each iteration builds the segment from parsed[i-1]'s anchor to parsed[i]'s anchor,
            // so n nodes give n-1 segments and no closing segment back to the first node is added.
            for (int i = 1; i < parsed.Count; i++)
            {
                var prev = parsed[i - 1];
                var curr = parsed[i];

                var anchor = ConvertNodeLocal(shape, prev.AnchorLocal.Item1, prev.AnchorLocal.Item2, mode);
                var end = ConvertNodeLocal(shape, curr.AnchorLocal.Item1, curr.AnchorLocal.Item2, mode);

                (float, float)? before = null;
                // The neighbouring anchors before and after this segment are passed to
                // ResolveCubicControls and are null at either end of the node list.
                if (i >= 2)
                    before = ConvertNodeLocal(shape, parsed[i - 2].AnchorLocal.Item1, parsed[i - 2].AnchorLocal.Item2, mode);

                (float, float)? after = null;
                if (i + 1 < parsed.Count)
                    after = ConvertNodeLocal(shape, parsed[i + 1].AnchorLocal.Item1, parsed[i + 1].AnchorLocal.Item2, mode);

                // The segment's shape is decided by the node that ends it, because a Curve node's
                // rows carry the controls of the segment leading into its anchor.
                if (ShouldInterpolateAsCurve(prev, curr))
                {
                    ResolveCubicControls(
                        shape,
                        prev, curr, mode,
                        anchor, end,
                        before, after,
                        out var c1, out var c2);
                    AppendResampledCubic(parsedCoords, anchor, c1, c2, end, spacingPt);
                }
                else
                {
                    // 直線只保留兩端錨點
                    AppendResampledLine(parsedCoords, anchor, end, spacingPt);
                }
            }

            // A path with fewer than two points cannot serve as a trajectory, so callers get null
            // instead.
            if (parsedCoords.Count < 2)
                return null!;

            return parsedCoords;
        }

        /// <summary>
        /// 判斷本段是否以曲線插值：SegmentType=Curve、具控制點或 Smooth 編輯時為曲線；
        /// Corner 的直線段為直線。
        /// </summary>
        private static bool ShouldInterpolateAsCurve(ParsedFreeformNode prev, ParsedFreeformNode curr)
        {
            // The order of these checks matters. Curve always wins, and Corner with Line is forced
            // straight even when controls are present. After that, controls or smooth editing make
            // the segment curved, and Line with Auto is curved too. For example, Line+Auto returns
            // true while Line+Corner returns false.
            if (curr.SegmentType == MsoSegmentCurve)
                return true;

            if (curr.EditingType == MsoEditingCorner && curr.SegmentType == MsoSegmentLine)
                return false;

            if (curr.SegControl1Local.HasValue || curr.SegControl2Local.HasValue)
                return true;

            if (IsSmoothEditing(curr.EditingType))
                return true;

            return curr.SegmentType == MsoSegmentLine && curr.EditingType == MsoEditingAuto;
        }

        #endregion
    }
}
