// Replacement for the Tesseract NuGet package over Debian's libtesseract: one TessBaseAPI
// instance of libtesseract.so.5, loaded with the given traineddata folder and languages.
namespace Tesseract;

public sealed class TesseractEngine : IDisposable
{
    private IntPtr _handle;
    private Page? _page;

    /// <summary>
    /// dataPath is the folder holding "&lt;lang&gt;.traineddata"; language may join several with
    /// '+', e.g. "rus+eng".
    /// </summary>
    public TesseractEngine(string dataPath, string language, EngineMode engineMode)
    {
        ArgumentNullException.ThrowIfNull(dataPath);
        ArgumentNullException.ThrowIfNull(language);
        _handle = Native.TessBaseAPICreate();
        if (_handle == IntPtr.Zero) throw new TesseractException("Не удалось создать экземпляр Tesseract.");
        if (Native.TessBaseAPIInit2(_handle, Native.Utf8z(dataPath), Native.Utf8z(language), (int)engineMode) != 0)
        {
            Native.TessBaseAPIDelete(_handle);
            _handle = IntPtr.Zero;
            throw new TesseractException($"Tesseract не загрузил модели '{language}' из '{dataPath}'.");
        }
    }

    /// <summary>
    /// Recognises the whole image. The engine holds one image at a time, so the previous page must
    /// be disposed before the next Process.
    /// </summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        ArgumentNullException.ThrowIfNull(image);
        ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
        if (_page is not null) throw new InvalidOperationException("Предыдущая страница ещё не освобождена.");
        Native.TessBaseAPISetPageSegMode(_handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(_handle, image.Handle);
        if (Native.TessBaseAPIRecognize(_handle, IntPtr.Zero) != 0)
        {
            Native.TessBaseAPIClear(_handle);
            throw new TesseractException("Tesseract не смог распознать изображение.");
        }
        return _page = new Page(this, _handle);
    }

    internal void Release(Page page)
    {
        if (!ReferenceEquals(_page, page)) return;
        Native.TessBaseAPIClear(_handle);
        _page = null;
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        _page?.Dispose();
        Native.TessBaseAPIEnd(_handle);
        Native.TessBaseAPIDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
