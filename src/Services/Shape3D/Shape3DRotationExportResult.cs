/*
 * Reports what a rotation export produced: frame and slide counts, plus a path for each requested
 * output.
 */
namespace EVNERIA.Services.Shape3D
{
    internal sealed class Shape3DRotationExportResult
    {
        public int FrameCount { get; set; }
        public int SlideCount { get; set; }
        public string PngFolder { get; set; }
        public string GifPath { get; set; }
        public string Mp4Path { get; set; }
    }
}
