// Replacement for the Tesseract NuGet package over Debian's libtesseract: the error raised when
// the native engine refuses to start or to recognise.
namespace Tesseract;

public sealed class TesseractException : Exception
{
    public TesseractException(string message) : base(message) { }
}
