// Stand-in for Windows.Graphics.Imaging.SoftwareBitmap: decoded pixels, held as a Leptonica image for Tesseract.
using System;
using Tesseract;

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Pix pix)
        {
            Pix = pix;
        }

        internal Pix Pix { get; }

        public void Dispose()
        {
            Pix.Dispose();
        }
    }
}
