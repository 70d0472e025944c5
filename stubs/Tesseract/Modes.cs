// Replacement for the Tesseract NuGet package over Debian's libtesseract: the engine and page
// segmentation modes in use, valued as the C API's TessOcrEngineMode and TessPageSegMode.
namespace Tesseract;

public enum EngineMode
{
    /// <summary>OEM_LSTM_ONLY: the neural-network recogniser only.</summary>
    LstmOnly = 1
}

public enum PageSegMode
{
    /// <summary>PSM_AUTO: fully automatic page segmentation, without orientation detection.</summary>
    Auto = 3
}
