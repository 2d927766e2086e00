// Stand-in of PowerPoint's object model (type GroupShapes).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class GroupShapes : ComObject, IEnumerable
    {
        readonly Shape group;

        internal GroupShapes(Shape group) { this.group = group; Owner = group; }

        public dynamic Parent => group;
        List<Shape> Leaves => group.Leaves().ToList();

        public int Count => Leaves.Count;
        public Shape Item(object Index) => ShapeRange.Pick(Leaves, Index);
        [IndexerName("_Default")] public Shape this[object Index] => Item(Index);
        public ShapeRange Range(object Index) => new ShapeRange(ShapeRange.PickMany(Leaves, Index));
        public IEnumerator GetEnumerator() => Leaves.GetEnumerator();
    }
}
