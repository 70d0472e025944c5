// Replacement for the Tesseract NuGet package over Debian's libtesseract: the C API entry points
// of libtesseract.so.5 (package libtesseract5) and liblept.so.5 (package liblept5) it calls.
using System.Runtime.InteropServices;

namespace Tesseract;

internal static class Native
{
    private const string Leptonica = "liblept.so.5";
    private const string TesseractLib = "libtesseract.so.5";

    // Leptonica picks the decoder (PNG, JPEG, BMP, TIFF, ...) from the bytes; NULL when it cannot.
    [DllImport(Leptonica)] internal static extern IntPtr pixReadMem(byte[] data, nuint size);
    [DllImport(Leptonica)] internal static extern int pixGetWidth(IntPtr pix);
    [DllImport(Leptonica)] internal static extern int pixGetHeight(IntPtr pix);
    // Takes PIX** and sets the caller's pointer to NULL.
    [DllImport(Leptonica)] internal static extern void pixDestroy(ref IntPtr pix);

    [DllImport(TesseractLib)] internal static extern IntPtr TessBaseAPICreate();
    // Returns 0 on success; datapath is the folder holding the *.traineddata files.
    [DllImport(TesseractLib)] internal static extern int TessBaseAPIInit2(IntPtr handle, byte[] datapath, byte[] language, int oem);
    [DllImport(TesseractLib)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    // The API keeps a reference to the PIX, so it must stay alive until the page is done.
    [DllImport(TesseractLib)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    // Returns 0 on success; the monitor (progress/cancel) is not used.
    [DllImport(TesseractLib)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    // UTF-8 text owned by the caller, freed with TessDeleteText.
    [DllImport(TesseractLib)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(TesseractLib)] internal static extern void TessDeleteText(IntPtr text);
    // Mean word confidence, 0..100.
    [DllImport(TesseractLib)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
    [DllImport(TesseractLib)] internal static extern void TessBaseAPIClear(IntPtr handle);
    [DllImport(TesseractLib)] internal static extern void TessBaseAPIEnd(IntPtr handle);
    [DllImport(TesseractLib)] internal static extern void TessBaseAPIDelete(IntPtr handle);

    /// <summary>Null-terminated UTF-8, as the C API expects for paths and language codes.</summary>
    internal static byte[] Utf8z(string value) => System.Text.Encoding.UTF8.GetBytes(value + "\0");
}
