// Stand-in for Windows.Graphics.Imaging.BitmapDecoder: decodes an image stream (through Leptonica, from the Tesseract package).
using System.IO;
using System.Threading.Tasks;
using Tesseract;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private readonly byte[] _data;

        private BitmapDecoder(byte[] data)
        {
            _data = data;
        }

        /// <summary>Reads the image from the stream's position to its end.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var data = new MemoryStream();
            stream.Stream.CopyTo(data);
            return new TaskAsyncOperation<BitmapDecoder>(Task.FromResult(new BitmapDecoder(data.ToArray())));
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return new TaskAsyncOperation<SoftwareBitmap>(Task.Run(() => new SoftwareBitmap(Pix.LoadFromMemory(_data))));
        }
    }
}
