// Stand-in for the Windows Runtime off Windows: the foundation types that src/ calls (Rect, Size,
// PropertyType, Color) and the AsBuffer and AsTask bridges, over plain .NET types. On Windows the
// Windows SDK projection gives the real ones.
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    internal readonly record struct Rect(double X, double Y, double Width, double Height);

    internal readonly record struct Size(double Width, double Height);

    internal enum PropertyType { Single }
}

namespace Windows.UI
{
    internal struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    internal static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace System
{
    internal static class WindowsRuntimeSystemExtensions
    {
        // The stand-in's asynchronous operations are tasks already.
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
    }
}
