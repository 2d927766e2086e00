// Stand-in for Windows.Storage.Streams.DataWriter: buffers bytes and stores them into a stream.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream _stream;
        private readonly MemoryStream _buffer = new MemoryStream();

        public DataWriter(InMemoryRandomAccessStream outputStream)
        {
            _stream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            _buffer.Write(value, 0, value.Length);
        }

        /// <summary>Writes the buffered bytes at the stream's position; the result is their count.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            uint count = (uint)_buffer.Length;
            _buffer.WriteTo(_stream.Stream);
            _buffer.SetLength(0);
            return new TaskAsyncOperation<uint>(Task.FromResult(count));
        }

        /// <summary>Lets go of the stream, so that disposing the writer leaves it open.</summary>
        public InMemoryRandomAccessStream DetachStream()
        {
            InMemoryRandomAccessStream stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
