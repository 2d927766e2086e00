using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Models;

/// <summary>
/// GhostCopies is the only defined value, so it is the default 0.
/// </summary>
internal enum ShapeTrailStyle {
    GhostCopies,
}
