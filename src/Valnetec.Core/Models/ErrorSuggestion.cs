/*
 * Immutable record pairing a suggestion's code and title with category and description.
 */
namespace Valnetec.Core.Models;

public sealed record ErrorSuggestion(string Code, string Title, string Category, string Description);
