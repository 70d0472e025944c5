/*
 * Analyses error text locally against a knowledge catalog and offers suggestions for a typed
 * prefix.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface ILocalErrorAnalysisService
{
    IReadOnlyList<ErrorKnowledgeRule> GetKnowledgeCatalog();

    ErrorAnalysisResult Analyze(
        string text,
        ErrorAnalysisInputOrigin origin = ErrorAnalysisInputOrigin.ManualText);

    /// <summary>
    /// maxCount caps the suggestions; it defaults to ten.
    /// </summary>
    IReadOnlyList<ErrorSuggestion> GetSuggestions(string prefix, int maxCount = 10);
}
