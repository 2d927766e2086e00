// Stand-in of PowerPoint's object model (type Adjustments).
using System;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Adjustments : ComObject
    {
        float[] Values
        {
            get
            {
                if (Props.TryGetValue("Values", out var v)) return (float[])v;
                switch (((Shape)Owner).AutoShapeType)
                {
                    case MsoAutoShapeType.msoShapeRoundedRectangle: return new[] { 0.16667f };
                    case MsoAutoShapeType.msoShapeDonut: case MsoAutoShapeType.msoShapeCan: case MsoAutoShapeType.msoShapeCube: return new[] { 0.25f };
                    case MsoAutoShapeType.msoShapeIsoscelesTriangle: return new[] { 0.5f };
                    case MsoAutoShapeType.msoShapeBlockArc: return new[] { 180f, 0f, 0.25f };
                    case MsoAutoShapeType.msoShapeArc: return new[] { -90f, 0f };
                    case MsoAutoShapeType.msoShapePie: return new[] { 0f, 270f };
                    case MsoAutoShapeType.msoShapeChord: return new[] { 45f, 270f };
                    case MsoAutoShapeType.msoShapeRightArrow: case MsoAutoShapeType.msoShapeLeftArrow: case MsoAutoShapeType.msoShapeLeftRightArrow: return new[] { 0.5f, 0.5f };
                    // Unlisted shapes such as the hexagon or up arrow get no adjustments here,
                    // while PowerPoint gives them default values.
                    default: return new float[0];
                }
            }
        }

        public dynamic Parent => Owner;
        public int Count => Values.Length;

        [IndexerName("Item")]
        public float this[int Index]
        {
            get => Values[Index - 1];
            set
            {
                var v = (float[])Values.Clone();
                // An index past Count grows the list here, but PowerPoint refuses it.
                if (Index > v.Length) Array.Resize(ref v, Index);
                v[Index - 1] = value;
                Props["Values"] = v;
            }
        }
    }
}
