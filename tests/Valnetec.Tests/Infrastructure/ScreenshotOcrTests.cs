using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

/// <summary>
/// Runs the real OCR: Debian's libtesseract5 through stubs/Tesseract, with the eng/rus models of
/// tesseract-ocr-eng/-rus, whose SHA-256 equal the values the service pins.
/// </summary>
public sealed class ScreenshotOcrTests : IDisposable
{
    private const string DebianModels = "/usr/share/tesseract-ocr/5/tessdata";
    private static readonly string Screenshot = Path.Combine(AppContext.BaseDirectory, "Infrastructure", "windows-update-0x80070005.png");
    private readonly string _temp = Directory.CreateTempSubdirectory("valnetec-ocr-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task ErrorScreenshotIsReadAndMatchedToWindowsUpdateGuidance()
    {
        var result = await new LocalScreenshotOcrService(DebianModels).AnalyzeAsync(Screenshot);

        Assert.Equal(CollectorAvailability.Ok, result.Availability);
        Assert.Contains("0x80070005", result.Text);
        Assert.InRange(result.Confidence!.Value, 0.5, 1.0);
        Assert.Equal(ErrorAnalysisInputOrigin.LocalScreenshotOcr, result.Analysis.InputOrigin);
        Assert.Contains(result.Recommendations, r => r.Id == "WIN-UPDATE-ACCESS-DENIED");
    }

    [Fact]
    public async Task UnusableInputsAndModelsAreRefusedWithTheirMessages()
    {
        var gif = Path.Combine(_temp, "error.gif");
        File.WriteAllBytes(gif, File.ReadAllBytes(Screenshot));
        var notAnImage = Path.Combine(_temp, "error.png");
        File.WriteAllText(notAnImage, "Windows Update error 0x80070005");
        var empty = Directory.CreateDirectory(Path.Combine(_temp, "empty")).FullName;
        var tampered = Directory.CreateDirectory(Path.Combine(_temp, "tampered")).FullName;
        foreach (var name in new[] { "eng", "rus" })
            File.WriteAllBytes(Path.Combine(tampered, name + ".traineddata"), [1, 2, 3]);

        var cases = new (string Models, string Image, string Detail)[]
        {
            (DebianModels, Path.Combine(_temp, "missing.png"), "Файл не найден. Выберите существующий скриншот."),
            (DebianModels, gif, "Поддерживаются PNG, JPEG, BMP и TIFF."),
            (empty, Screenshot, "Локальные модели rus/eng отсутствуют. Переустановите полный комплект VALNETEC."),
            (tampered, Screenshot, "Контрольная сумма локальной модели OCR не совпадает. Переустановите полный комплект VALNETEC."),
            // Leptonica judges the content: text named .png passes the extension check but not the decoder.
            (DebianModels, notAnImage, "Локальный OCR недоступен: IOException. Проверьте модели и компоненты Tesseract из комплекта приложения.")
        };
        foreach (var (models, image, detail) in cases)
        {
            var result = await new LocalScreenshotOcrService(models).AnalyzeAsync(image);
            Assert.Equal(CollectorAvailability.AccessDenied, result.Availability);
            Assert.Equal(detail, result.Detail);
            Assert.Empty(result.Recommendations);
        }
    }
}
