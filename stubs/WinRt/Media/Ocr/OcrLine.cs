// Stand-in for Windows.Media.Ocr.OcrLine: one recognised line of words.
using System.Collections.Generic;
using System.Linq;

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words)
        {
            Words = words;
        }

        public IReadOnlyList<OcrWord> Words { get; }

        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }
}
