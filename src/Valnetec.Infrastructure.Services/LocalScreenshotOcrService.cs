/*
 * Runs offline text recognition on a screenshot and passes the recognized text to the shared error
 * analyzer. AnalyzeAsync first rejects bad input cheaply: a missing file, a file over 25 MiB, an
 * unsupported extension, or absent rus/eng model files. Each rejection returns an AccessDenied
 * result with a message instead of throwing. It then takes a one-slot gate, checks both model
 * files against fixed SHA-256 digests, and runs decoding, OCR and analysis on a thread-pool task.
 * The gate is held until that task finishes and is released in finally on every path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed class LocalScreenshotOcrService : IScreenshotOcrService
{
    private static readonly ILocalErrorAnalysisService ErrorAnalyzer = Valnetec.Core.ErrorAnalysis.LocalErrorAnalysisService.Shared;
    private readonly string _modelDirectory;
    /// <summary>
    /// One permit, so concurrent AnalyzeAsync calls queue here and model hashing and OCR never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public LocalScreenshotOcrService(string? modelDirectory = null) => _modelDirectory = modelDirectory ?? Path.Combine(AppContext.BaseDirectory, "TelemetryAssets", "tessdata");
    public async Task<ScreenshotAnalysisResult> AnalyzeAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        var file = new FileInfo(imagePath);
        if (!file.Exists) return Unavailable("Файл не найден. Выберите существующий скриншот.");
        // 25 × 1024 × 1024 = 26,214,400 bytes, checked before reading so an oversized file is
        // never loaded.
        if (file.Length > 25 * 1024 * 1024) return Unavailable("Размер изображения превышает 25 МБ.");
        string[] supported = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];
        // The extension includes the dot and is compared case-insensitively, so photo.PNG passes.
        if (!supported.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)) return Unavailable("Поддерживаются PNG, JPEG, BMP и TIFF.");
        if (!File.Exists(Path.Combine(_modelDirectory, "rus.traineddata")) || !File.Exists(Path.Combine(_modelDirectory, "eng.traineddata"))) return Unavailable("Локальные модели rus/eng отсутствуют. Переустановите полный комплект VALNETEC.");
        // Awaited before the try, so a cancellation during the wait throws without releasing a
        // permit it never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var (name, expected) in new[] { ("eng", "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2"), ("rus", "E16E5E036CCE1D9EC2B00063CF8B54472625B9E14D893A169E2B0DEDEB4DF225") })
                await using (var model = File.OpenRead(Path.Combine(_modelDirectory, name + ".traineddata")))
                {
                    // ToHexString yields uppercase hex, so the ordinal comparison against
                    // uppercase digests works; both files are rehashed on every call.
                    var actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(model, cancellationToken).ConfigureAwait(false));
                    if (!actual.Equals(expected, StringComparison.Ordinal))
                        return Unavailable("Контрольная сумма локальной модели OCR не совпадает. Переустановите полный комплект VALNETEC.");
                }
            return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var image = Tesseract.Pix.LoadFromMemory(File.ReadAllBytes(file.FullName));
                // Cast to long so the product cannot overflow int; 8000×6000 gives 48,000,000 and
                // is rejected.
                if ((long)image.Width * image.Height > 40_000_000L) return Unavailable("Изображение превышает 40 мегапикселей.");
                using var engine = new Tesseract.TesseractEngine(_modelDirectory, "rus+eng", Tesseract.EngineMode.LstmOnly);
                using var page = engine.Process(image, Tesseract.PageSegMode.Auto);
                var text = page.GetText().Trim();
                var confidence = page.GetMeanConfidence();
                // OperationCanceledException is outside the catch filter, so it propagates instead
                // of becoming a result.
                cancellationToken.ThrowIfCancellationRequested();
                var analysis = ErrorAnalyzer.Analyze(text, ErrorAnalysisInputOrigin.LocalScreenshotOcr);
                // Empty text yields NotApplicable rather than Ok, still carrying the analysis of
                // the empty string.
                return new ScreenshotAnalysisResult { Availability = text.Length == 0 ? CollectorAvailability.NotApplicable : CollectorAvailability.Ok, Text = text, Confidence = confidence, Analysis = analysis, Recommendations = analysis.Recommendations, Detail = text.Length == 0 ? "Текст не распознан. Выберите чёткий скриншот с сообщением ошибки." : "Изображение обработано локально. OCR может ошибаться; сверяйте распознанный код с исходным изображением. Рекомендации — проверяемые гипотезы, а не диагноз оборудования." };
            }
            catch (Exception exception) when (exception is Tesseract.TesseractException or IOException or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException or InvalidOperationException)
            { return Unavailable("Локальный OCR недоступен: " + exception.GetType().Name + ". Проверьте модели и компоненты Tesseract из комплекта приложения."); }
        }, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Only Availability and Detail are set; Text, Confidence and Analysis stay at their defaults.
    /// </summary>
    private static ScreenshotAnalysisResult Unavailable(string detail) => new() { Availability = CollectorAvailability.AccessDenied, Detail = detail };
}
