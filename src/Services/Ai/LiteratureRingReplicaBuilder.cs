/*
 * Names the integer values for Office's tri-state flags, oval shape, horizontal text, corner edit
 * points and line segments.
 */
namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private const int MsoFalse = 0;
        /// <summary>
        /// Office tri-state true is -1, not 1.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoShapeOval = 9;
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
    }
}
