/*
 * Immutable record holding text read from a screenshot by local OCR, with its confidence, an error
 * analysis and recommendations.
 */
namespace Valnetec.Core.Models;

public sealed record ScreenshotAnalysisResult
{
    public CollectorAvailability Availability { get; init; }

    public string Detail { get; init; } = "";

    public string Text { get; init; } = "";

    public double? Confidence { get; init; }

    public string Source { get; init; } =
        "Tesseract 5 / rus+eng, локально";

    /// <summary>
    /// The default analysis is already tagged with the local screenshot OCR origin, so a record
    /// built without one keeps that origin.
    /// </summary>
    public ErrorAnalysisResult Analysis { get; init; } =
        new()
        {
            InputOrigin = ErrorAnalysisInputOrigin.LocalScreenshotOcr
        };

    public IReadOnlyList<ErrorRecommendation> Recommendations { get; init; } =
        Array.Empty<ErrorRecommendation>();
}
