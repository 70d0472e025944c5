namespace Valnetec.Infrastructure.Services;

/// <summary>Уровень SystemInsight: от справочного до критического.</summary>
public enum InsightLevel
{
    Info,
    Warning,
    Critical
}
