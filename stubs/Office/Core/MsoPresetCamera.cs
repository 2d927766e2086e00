// Stand-in of PowerPoint's object model (type MsoPresetCamera).
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Office's enumeration goes on past the isometric presets with further off-axis, oblique and
    /// perspective cameras; this stub stops at 27.
    /// </summary>
    public enum MsoPresetCamera
    {
        msoPresetCameraMixed = -2,
        msoCameraLegacyObliqueTopLeft = 1,
        msoCameraLegacyObliqueTop = 2,
        msoCameraLegacyObliqueTopRight = 3,
        msoCameraLegacyObliqueLeft = 4,
        msoCameraLegacyObliqueFront = 5,
        msoCameraLegacyObliqueRight = 6,
        msoCameraLegacyObliqueBottomLeft = 7,
        msoCameraLegacyObliqueBottom = 8,
        msoCameraLegacyObliqueBottomRight = 9,
        msoCameraLegacyPerspectiveTopLeft = 10,
        msoCameraLegacyPerspectiveTop = 11,
        msoCameraLegacyPerspectiveTopRight = 12,
        msoCameraLegacyPerspectiveLeft = 13,
        msoCameraLegacyPerspectiveFront = 14,
        msoCameraLegacyPerspectiveRight = 15,
        msoCameraLegacyPerspectiveBottomLeft = 16,
        msoCameraLegacyPerspectiveBottom = 17,
        msoCameraLegacyPerspectiveBottomRight = 18,
        msoCameraOrthographicFront = 19,
        msoCameraIsometricTopUp = 20,
        msoCameraIsometricTopDown = 21,
        msoCameraIsometricBottomUp = 22,
        msoCameraIsometricBottomDown = 23,
        msoCameraIsometricLeftUp = 24,
        msoCameraIsometricLeftDown = 25,
        msoCameraIsometricRightUp = 26,
        msoCameraIsometricRightDown = 27,
    }
}
