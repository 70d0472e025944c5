using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// The one JSON shape of stored scans, passports and experiments. Enums are written as their names
/// so stored rows survive reordering of enum members; computed get-only members (for example
/// SystemSnapshot.MemoryUsagePercent) are skipped because they are rebuilt from the stored values;
/// NaN and infinities are written as named literals so every double reads back as it was.
/// </summary>
internal static class ReportJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.General)
    {
        IgnoreReadOnlyProperties = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };
}
