/*
 * Settings for exporting slides as composite images; resolution defaults to 300 dpi.
 */
namespace EVNERIA.Services
{
  internal sealed class SlideCompositeExportOptions
  {
    public SlideCompositeExportFormat Format { get; set; }

    public int Dpi { get; set; } = 300;

    public bool PngTransparentBackground { get; set; }
  }
}
