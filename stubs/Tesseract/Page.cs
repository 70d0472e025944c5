// Replacement for the Tesseract NuGet package over Debian's libtesseract: the result of one
// recognition, read from the TessBaseAPI that produced it.
using System.Runtime.InteropServices;

namespace Tesseract;

public sealed class Page : IDisposable
{
    private readonly TesseractEngine _engine;
    private readonly IntPtr _api;
    private bool _disposed;

    internal Page(TesseractEngine engine, IntPtr api)
    {
        _engine = engine;
        _api = api;
    }

    public string GetText()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var text = Native.TessBaseAPIGetUTF8Text(_api);
        if (text == IntPtr.Zero) return "";
        try { return Marshal.PtrToStringUTF8(text) ?? ""; }
        finally { Native.TessDeleteText(text); }
    }

    /// <summary>
    /// Mean word confidence as a fraction 0..1 (the C API reports 0..100).
    /// </summary>
    public float GetMeanConfidence()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Native.TessBaseAPIMeanTextConf(_api) / 100f;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _engine.Release(this);
    }
}
