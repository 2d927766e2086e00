using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Models;

/// <summary>
/// Values match the style combo's item order: 0 ghost copies, 1 comet blob.
/// </summary>
internal enum ShapeTrailStyle {
    GhostCopies,
    CometBlob,
}
