// Replacement for the Tesseract NuGet package over Debian's libtesseract: an image decoded by
// Leptonica (liblept.so.5) from the file's bytes.
namespace Tesseract;

public sealed class Pix : IDisposable
{
    private IntPtr _handle;

    private Pix(IntPtr handle) => _handle = handle;

    internal IntPtr Handle => _handle != IntPtr.Zero ? _handle : throw new ObjectDisposedException(nameof(Pix));

    public int Width => Native.pixGetWidth(Handle);

    public int Height => Native.pixGetHeight(Handle);

    /// <summary>
    /// Leptonica judges the content, not a file name; bytes it cannot decode are an IOException,
    /// as for any unreadable image file.
    /// </summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var handle = bytes.Length == 0 ? IntPtr.Zero : Native.pixReadMem(bytes, (nuint)bytes.Length);
        if (handle == IntPtr.Zero) throw new IOException("Не удалось декодировать изображение.");
        return new Pix(handle);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.pixDestroy(ref _handle);
    }
}
