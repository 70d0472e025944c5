/*
 * Reads text from a screenshot file on disk and returns the analysis.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IScreenshotOcrService
{
    Task<ScreenshotAnalysisResult> AnalyzeAsync(
        string imagePath,
        CancellationToken cancellationToken = default);
}
