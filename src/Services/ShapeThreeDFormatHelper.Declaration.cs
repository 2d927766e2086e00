namespace EVNERIA.Services;

/// <summary>
/// Empty static class with no members.
/// </summary>
internal static partial class ShapeThreeDFormatHelper {
}
