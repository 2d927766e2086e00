// Stand-in for Windows.Media.Ocr.OcrResult: the lines recognised in an image.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows.Media.Ocr
{
    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines)
        {
            Lines = lines;
        }

        public IReadOnlyList<OcrLine> Lines { get; }

        public string Text => string.Join(Environment.NewLine, Lines.Select(l => l.Text));
    }
}
