/*
 * Options for the in-game overlay: where it sits, its font colour and size, its layout, which
 * metrics it shows, and how loading saved preferences went.
 */
namespace Valnetec.Core.Models;

/// <summary>
/// TopLeft is the zero value and so the default.
/// </summary>
public enum GameOverlayAnchor
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Custom
}

public enum GameOverlayFontColor
{
    White,
    Cream,
    Orange
}

public enum GameOverlayFontSize
{
    Small,
    Standard,
    Large
}

public enum GameOverlayLayout
{
    Compact,
    SingleRow,
    Stacked
}

/// <summary>
/// Any subset of these may be shown, depending on the saved preferences.
/// </summary>
public enum GameOverlayMetric
{
    FramesPerSecond,
    OnePercentLow,
    Cpu,
    Gpu,
    Ram,
    Temperature
}

public enum GameOverlayPreferencesLoadStatus
{
    Loaded,
    Normalized,
    Missing,
    InvalidJson,
    UnsupportedSchema
}
