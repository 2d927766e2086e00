// Stand-in for Windows.Storage.Streams.InMemoryRandomAccessStream: a seekable stream in memory.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Stream { get; } = new MemoryStream();

        public void Seek(ulong position)
        {
            Stream.Position = (long)position;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}
