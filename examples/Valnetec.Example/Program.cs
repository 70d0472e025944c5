/*
 * Analyzes an error given either as text from the arguments or as a screenshot read by OCR, then
 * prints every recommendation with its steps. Returns 2 when no arguments are given and 0
 * otherwise.
 */
using Valnetec.Core.ErrorAnalysis;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using Valnetec.Infrastructure.Services;

// Разбор ошибки теми же классами, что вызывает приложение: текст идёт в локальный анализатор,
// скриншот (--image) сначала в локальный OCR, который передаёт распознанный текст анализатору.
if (args.Length == 0)
{
    Console.Error.WriteLine("Использование: Valnetec.Example \"текст ошибки\"");
    Console.Error.WriteLine("               Valnetec.Example --image скриншот.png [--models папка-tessdata]");
    return 2;
}

IReadOnlyList<ErrorRecommendation> recommendations;
// A lone "--image" with no path fails this test and is analyzed as literal text in the else
// branch.
if (args[0] == "--image" && args.Length >= 2)
{
    int modelsFlag = Array.IndexOf(args, "--models");
    // For "--image a.png --models tess", modelsFlag is 2 and "tess" is passed. A trailing
    // "--models" with nothing after it gives null.
    IScreenshotOcrService ocr = new LocalScreenshotOcrService(modelsFlag > 0 && modelsFlag + 1 < args.Length ? args[modelsFlag + 1] : null);
    ScreenshotAnalysisResult result = await ocr.AnalyzeAsync(args[1]);
    Console.WriteLine($"OCR: {result.Availability}. {result.Detail}");
    if (result.Text.Length > 0) Console.WriteLine("Распознано: " + result.Text);
    recommendations = result.Recommendations;
}
else
{
    ILocalErrorAnalysisService analyzer = LocalErrorAnalysisService.Shared;
    // Joining with spaces lets an unquoted error message spread over several arguments.
    ErrorAnalysisResult analysis = analyzer.Analyze(string.Join(' ', args));
    Console.WriteLine(analysis.Detail);
    recommendations = analysis.Recommendations;
}

foreach (ErrorRecommendation recommendation in recommendations)
{
    Console.WriteLine($"{recommendation.Id}: {recommendation.Title}");
    foreach (string step in recommendation.Steps) Console.WriteLine("  - " + step);
}
return 0;
