/*
 * Holds the settings for a rotation export: which axis and total angle to sweep, how many frames,
 * which outputs to produce, PNG resolution and background, and per-slide auto-advance timing.
 */
namespace EVNERIA.Services.Shape3D
{
    internal sealed class Shape3DRotationExportOptions
    {
        public RotationAxis Axis { get; set; } = RotationAxis.Y;
        public float TotalAngleDeg { get; set; } = 360f;
        public int FrameCount { get; set; } = 36;
        public bool CreateSlides { get; set; } = true;
        public bool ExportPngSequence { get; set; }
        public bool ExportGif { get; set; }
        public bool ExportMp4 { get; set; }
        public int PngDpi { get; set; } = 150;
        public bool PngTransparentBackground { get; set; }
        public bool ApplyAutoAdvance { get; set; } = true;
        public float AdvanceSeconds { get; set; } = 0.08f;
    }
}
