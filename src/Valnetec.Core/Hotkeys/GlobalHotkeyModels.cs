namespace Valnetec.Core.Hotkeys;

/// <summary>
/// Flags enum, so values combine bitwise; each named modifier holds a distinct single bit so
/// combinations like Control | Shift stay unambiguous.
/// </summary>
[Flags]
public enum GlobalHotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Windows = 0x0008,
    /// <summary>
    /// Unlike the other members this is not a key, it asks for no repeated trigger while the
    /// combination is held.
    /// </summary>
    NoRepeat = 0x4000
}

/// <summary>
/// Valid is the zero value, so a default-initialized status reads as valid.
/// </summary>
public enum GlobalHotkeyValidationStatus
{
    Valid,
    UnsupportedModifier,
    InvalidVirtualKey
}

/// <summary>Safe native RegisterHotKey failure categories exposed without Win32 secrets or system text.</summary>
public enum GlobalHotkeyNativeFailure
{
    None,
    CombinationAlreadyRegistered,
    InvalidParameter,
    AccessDenied,
    Other
}
