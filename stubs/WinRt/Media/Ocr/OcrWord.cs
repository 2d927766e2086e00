// Stand-in for Windows.Media.Ocr.OcrWord: one recognised word and its box in image pixels.
using Windows.Foundation;

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect boundingRect)
        {
            Text = text;
            BoundingRect = boundingRect;
        }

        public string Text { get; }

        public Rect BoundingRect { get; }
    }
}
