// Stand-in for the Windows Runtime off Windows: Windows.Storage and Windows.Storage.Streams, the
// members that src/ calls, over System.IO streams.
namespace Windows.Storage
{
    internal enum FileAccessMode { Read, ReadWrite }

    internal enum StorageOpenOptions { None }
}

namespace Windows.Storage.Streams
{
    internal interface IBuffer { }

    internal sealed record ArrayBuffer(byte[] Data) : IBuffer;

    internal interface IInputStream { }

    internal interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        IInputStream GetInputStreamAt(ulong position);
        Task<uint> WriteAsync(IBuffer buffer);
        Task<bool> FlushAsync();
    }

    internal enum FileOpenDisposition { OpenExisting, CreateAlways }

    // A random-access stream over a System.IO stream; the rest of the stand-in reads and writes
    // through Inner.
    internal class ManagedStream(Stream inner) : IRandomAccessStream
    {
        internal Stream Inner => inner;
        public ulong Size => (ulong)inner.Length;
        public void Seek(ulong position) => inner.Position = (long)position;
        public IInputStream GetInputStreamAt(ulong position) => new InputStream(this, position);

        public async Task<uint> WriteAsync(IBuffer buffer)
        {
            var data = ((ArrayBuffer)buffer).Data;
            await inner.WriteAsync(data);
            return (uint)data.Length;
        }

        public async Task<bool> FlushAsync()
        {
            await inner.FlushAsync();
            return true;
        }

        public void Dispose() => inner.Dispose();

        // The whole content, wherever the position stands.
        internal byte[] ReadAll()
        {
            var copy = new MemoryStream();
            inner.Position = 0;
            inner.CopyTo(copy);
            return copy.ToArray();
        }
    }

    internal sealed record InputStream(ManagedStream Source, ulong Position) : IInputStream;

    internal sealed class InMemoryRandomAccessStream() : ManagedStream(new MemoryStream());

    internal sealed class FileRandomAccessStream(FileStream file) : ManagedStream(file)
    {
        public static Task<IRandomAccessStream> OpenAsync(string filePath, FileAccessMode accessMode) =>
            OpenAsync(filePath, accessMode, StorageOpenOptions.None, FileOpenDisposition.OpenExisting);

        public static Task<IRandomAccessStream> OpenAsync(string filePath, FileAccessMode accessMode,
            StorageOpenOptions sharingOptions, FileOpenDisposition openDisposition) =>
            Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(new FileStream(filePath,
                openDisposition == FileOpenDisposition.CreateAlways ? FileMode.Create : FileMode.Open,
                accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite)));
    }

    internal sealed class DataReader(IInputStream inputStream) : IDisposable
    {
        private byte[] loaded = [];
        private int read;

        public async Task<uint> LoadAsync(uint count)
        {
            var (source, position) = (InputStream)inputStream;
            source.Inner.Position = (long)position;
            loaded = new byte[count];
            read = 0;
            return (uint)await source.Inner.ReadAtLeastAsync(loaded, (int)count, throwOnEndOfStream: false);
        }

        public void ReadBytes(byte[] value)
        {
            loaded.AsSpan(read, value.Length).CopyTo(value);
            read += value.Length;
        }

        public void Dispose() { }
    }
}
