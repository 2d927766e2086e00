/*
 * Three output choices for the helix: editable shapes, a render, or both. EditableShapes is 0 and
 * the default.
 */
namespace EVNERIA.Services.Dna
{
    internal enum DnaHelixOutputMode
    {
        EditableShapes,
        EditablePlusOfflineRender,
        OfflineRenderOnly,
    }
}
