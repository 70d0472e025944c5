namespace Valnetec.Infrastructure.Services;

/// <summary>État d'alimentation : sur batterie ou secteur, niveau de charge et détail.</summary>
public sealed record PowerState(
    bool? IsOnBattery,
    int? BatteryPercent,
    string Detail);
