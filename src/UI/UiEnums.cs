/*
 * Results and intents returned by UI dialogs, plus slider spectrum styles. First members, value 0,
 * are the defaults.
 */
namespace EVNERIA.UI
{
    internal enum AppUpdatePromptChoice
    {
        UpdateNow,
        RemindLater,
        SkipVersion,
    }

    /// <summary>
    /// Cancel is 0, so an unset or default action reads as Cancel.
    /// </summary>
    internal enum LatheRevolveDialogAction
    {
        Cancel,
        Run,
        StepDebug,
    }

    internal enum LayoutTemplateSaveIntent
    {
        CreateNew,
        UpdateExisting,
    }

    /// <summary>
    /// Cancel is 0. ApplyAndSave (4) is its own member, not a combination of ApplyOnly and a save
    /// member.
    /// </summary>
    internal enum MaterialEditorResult
    {
        Cancel,
        ApplyOnly,
        SaveNew,
        SaveOverwrite,
        ApplyAndSave,
    }

    internal enum SchematicArrowLibraryMode
    {
        Browse,
        PickStyle,
    }

    internal enum UiSliderSpectrum
    {
        None,
        HueRainbow,
        Saturation,
        Lightness,
    }
}
