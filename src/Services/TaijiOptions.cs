/*
 * Holds the settings for drawing a yin-yang figure: its size, eye size, rotation, mirroring, three
 * RGB colors, outline width and whether the parts are grouped. Normalize clamps only the three
 * sized values into range and leaves rotation, flip and colors as set. Clone returns a separate
 * object with all nine values copied.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>太極（陰陽魚圖）參數 — 控制陰陽魚圖的視覺配置</summary>
    internal sealed class TaijiOptions
    {
        /// <summary>陰陽魚圖半徑（pt）范围：20-280，默認 80pt（約 2.8cm）</summary>
        public float RadiusPt { get; set; } = 80f;

        /// <summary>白色眼圓直徑百分比：8-40%，默認 25%</summary>
        public float EyeSizePercent { get; set; } = 25f;

        /// <summary>整體旋轉角度（度），默認 0°</summary>
        public float RotationDeg { get; set; } = 0f;

        /// <summary>水平翻轉：true = 水平鏡像，false = 無翻轉</summary>
        public bool FlipHorizontal { get; set; } = false;

        /// <summary>陽極顏色（OLE_COLOR RGB，ARGB&0xFFFFFF）</summary>
        public int YangOleRgb { get; set; } = 9140891;

        /// <summary>陰極顏色（OLE_COLOR RGB，ARGB&0xFFFFFF）</summary>
        public int YinOleRgb { get; set; } = 15250592;

        /// <summary>描邊線寬（pt）范围：0-8pt，默認 1pt</summary>
        public float LineWidthPt { get; set; } = 1f;

        /// <summary>描邊顏色（OLE_COLOR RGB，ARGB&0xFFFFFF）</summary>
        public int LineOleRgb { get; set; } = 2236962; // #222222（深灰）

        /// <summary>處理結果是否構建為 GroupShape（true = 組合形狀，false = 散件）</summary>
        public bool GroupResult { get; set; } = true;

        /// <summary>將參數約束到有效范围</summary>
        public void Normalize()
        {
            // Min caps the value first, then Max raises it to the floor, so 300 becomes 280 and 10
            // becomes 20.
            RadiusPt      = Math.Max(20f,  Math.Min(280f, RadiusPt));
            // Eye size is clamped the same way, so 50 becomes 40 and 5 becomes 8.
            EyeSizePercent = Math.Max(8f,  Math.Min(40f, EyeSizePercent));
            // Zero stays valid; negative widths become 0 and 10 becomes 8.
            LineWidthPt   = Math.Max(0f,   Math.Min(8f, LineWidthPt));
        }

        /// <summary>複製當前參數對象</summary>
        public TaijiOptions Clone() => new TaijiOptions
        {
            RadiusPt       = RadiusPt,
            EyeSizePercent = EyeSizePercent,
            RotationDeg    = RotationDeg,
            FlipHorizontal = FlipHorizontal,
            YangOleRgb     = YangOleRgb,
            YinOleRgb      = YinOleRgb,
            LineWidthPt    = LineWidthPt,
            LineOleRgb     = LineOleRgb,
            GroupResult    = GroupResult
        };
    }
}
