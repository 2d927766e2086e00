/*
 * Holds the connector drawing settings: look, library arrow index, route, arrow style, thickness,
 * OLE colour, and the bevel, dash and recolour flags. Normalize pulls stored or user values back
 * into range. It should run after Look is set, since the allowed thickness depends on it. Clone
 * copies all nine properties into a new instance.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;


namespace EVNERIA.Services
{
    /// <summary>过程连线样式。</summary>
    internal enum SchematicConnectorLook
    {
        /// <summary>
        /// Normalize checks looks by their numbers 0..3, so these values have to stay contiguous.
        /// </summary>
        ThinLine = 0,
        Library = 1,
        BlockArrow = 2,
        BlockDouble = 3
    }

    /// <summary>折线方式：肘形 / 直线。</summary>
    internal enum SchematicConnectorRoute
    {
        Elbow = 0,
        Straight = 1
    }

    /// <summary>箭头样式。</summary>
    internal enum SchematicConnectorArrowStyle
    {
        None = 0,
        /// <summary>终点三角</summary>
        EndTriangle = 1,
        EndStealth = 2,
        BothTriangle = 3
    }

    internal sealed class SchematicConnectorOptions
    {
        /// <summary>连线外观。</summary>
        public SchematicConnectorLook Look { get; set; } = SchematicConnectorLook.Library;

        /// <summary>库箭头编号。</summary>
        public int LibraryShapeIndex { get; set; } = 5;

        /// <summary>折线方式。</summary>
        public SchematicConnectorRoute Route { get; set; } = SchematicConnectorRoute.Elbow;

        public SchematicConnectorArrowStyle ArrowStyle { get; set; } = SchematicConnectorArrowStyle.EndTriangle;
        /// <summary>
        /// The default 22 pt fits the 8..56 range of the thick looks; under ThinLine, Normalize
        /// cuts it to 8.
        /// </summary>
        public float ThicknessPt { get; set; } = 22f;
        /// <summary>
        /// OLE colour order is 0xBBGGRR, so this default holds red 0x2B and blue 0xB0.
        /// </summary>
        public int ColorOleRgb { get; set; } = 0xB06C2B;
        /// <summary>
        /// 库 Preset 外观效果。
        /// </summary>
        public bool FancyBevel { get; set; } = true;

        /// <summary>所有连线是否使用虚线。</summary>
        public bool Dashed { get; set; }

        /// <summary>
        /// 是否对库箭头重新着色为 <see cref="ColorOleRgb"/>。
        /// </summary>
        public bool RecolorLibraryArrow { get; set; }

        /// <summary>将各项数值限制到合法范围。</summary>
        public void Normalize()
        {
            // Casting to int catches numbers outside the declared members, such as 7 cast into the
            // enum; they fall back to Library.
            if ((int)Look < 0 || (int)Look > 3)
                Look = SchematicConnectorLook.Library;
            // Only a lower bound is enforced; a large index passes through unchanged.
            if (LibraryShapeIndex < 1) LibraryShapeIndex = 1;
            if ((int)Route < (int)SchematicConnectorRoute.Elbow || (int)Route > (int)SchematicConnectorRoute.Straight)
                Route = SchematicConnectorRoute.Elbow;
            if ((int)ArrowStyle < 0 || (int)ArrowStyle > 3)
                ArrowStyle = SchematicConnectorArrowStyle.EndTriangle;
            // Thin lines are clamped to 0.5..8 pt and all other looks to 8..56 pt, so 22 becomes 8
            // for ThinLine and 60 becomes 56 otherwise.
            if (Look == SchematicConnectorLook.ThinLine)
                ThicknessPt = Math.Max(0.5f, Math.Min(8f, ThicknessPt));
            else
                ThicknessPt = Math.Max(8f, Math.Min(56f, ThicknessPt));
        }

        /// <summary>复制一份设置。</summary>
        public SchematicConnectorOptions Clone()
        {
            return new SchematicConnectorOptions
            {
                Look = Look,
                LibraryShapeIndex = LibraryShapeIndex,
                            Route = Route,
                            ArrowStyle = ArrowStyle,
                ThicknessPt = ThicknessPt,
                ColorOleRgb = ColorOleRgb,
                FancyBevel = FancyBevel,
                Dashed = Dashed,
                RecolorLibraryArrow = RecolorLibraryArrow,
            };
        }
    }
}
