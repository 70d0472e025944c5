/*
 * Parses Windows shell link (.lnk) files down to a local .exe target and checks an executable's
 * signing certificate through WindowsPublisherVerifier. It also snapshots registry values as JSON
 * so they can be written back with their original kind. The path-based reader checks the
 * extension, ActionSafePaths and the size, then hands the bytes to the span parser. The parser
 * walks the shell link header, skips the optional ID list and reads the LinkInfo local base path
 * and suffix.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Valnetec.Infrastructure.Services;

internal static class ActionShortcutReader
{
    public static string? ReadLocalTarget(string path)
    {
        if (!Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
            !ActionSafePaths.IsSafeTree(path))
            return null;
        var info = new FileInfo(path);
        // Links are limited to 76 bytes (the fixed header) up to 1 MiB. The span parser checks the
        // same limits.
        if (info.Length is < 76 or > 1_048_576)
            return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return ReadLocalTarget(data);
    }
    internal static string? ReadLocalTarget(ReadOnlySpan<byte> data)
    {
        // Requires a header size of 76 and the shell link CLSID from the MS-SHLLINK format.
        if (data.Length is < 76 or > 1_048_576 || UInt(data, 0) != 76 ||
            new Guid(data.Slice(4, 16)) != new Guid("00021401-0000-0000-c000-000000000046"))
            return null;
        var flags = UInt(data, 0x14);
        // Requires HasLinkInfo (0x2). Rejects ForceNoLinkInfo, HasExpString and HasDarwinID
        // (0x100, 0x200, 0x1000), whose targets are not plain LinkInfo paths.
        if ((flags & 2) == 0 || (flags & 0x1300) != 0) return null;
        var offset = 76;
        if ((flags & 1) != 0)
        {
            if (data.Length < offset + 2) return null;
            // Skips the target ID list, which is a 2-byte length followed by that many bytes. For
            // example, a length of 0x14 moves the offset from 76 to 98.
            offset += 2 + BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
        }
        if (offset < 76 || data.Length - offset < 0x1c) return null;
        var size = UInt(data, offset);
        var header = UInt(data, offset + 4);
        // The LinkInfo size must fit in the remaining data. Its header is 0x1c bytes, or 0x24 when
        // it adds Unicode offsets.
        if ((long)size > data.Length - offset || size < 0x1c || header is not (0x1c or 0x24) || size < header) return null;
        var link = data.Slice(offset, (int)size);
        var linkFlags = UInt(link, 8);
        // Accepts only VolumeIDAndLocalBasePath and rejects network-relative links.
        if ((linkFlags & 1) == 0 || (linkFlags & 2) != 0) return null;
        var basePathOffset = UInt(link, 0x10);
        var suffixOffset = UInt(link, 0x18);
        var unicode = false;
        // A nonzero Unicode base-path offset in a 0x24 header replaces the ANSI offsets.
        if (header >= 0x24 && UInt(link, 0x1c) != 0)
        {
            basePathOffset = UInt(link, 0x1c);
            suffixOffset = UInt(link, 0x20);
            unicode = true;
        }
        var basePath = StringAt(link, basePathOffset, header, unicode);
        var suffix = StringAt(link, suffixOffset, header, unicode);
        // Rejects UNC or non-absolute base paths, and any suffix that is rooted or contains "..".
        if (string.IsNullOrWhiteSpace(basePath) || suffix is null || basePath.StartsWith(@"\\", StringComparison.Ordinal) ||
            !Path.IsPathFullyQualified(basePath) ||
            suffix.Contains("..", StringComparison.Ordinal) || suffix.StartsWith('\\') || Path.IsPathRooted(suffix))
            return null;
        // For example, base C:\Tools with suffix app.exe gives C:\Tools\app.exe. Base
        // C:\Tools\app.exe with an empty suffix is used as is.
        var target = suffix.Length == 0 || basePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? basePath
            : Path.Combine(basePath, suffix);
        return Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase) && ActionSafePaths.IsSafeTree(target)
            ? Path.GetFullPath(target) : null;
    }
    public static bool HasTrustedSignature(string executable)
    {
        try
        {
            // Holding the file open with FileShare.Read stops other writers while the certificate
            // is read and verified.
            using var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(executable);
            // Passes the uppercase hex SHA-256 of the raw signing certificate. Only the listed
            // exception types become false; any other exception propagates.
            WindowsPublisherVerifier.Verify(executable, Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException) { return false; }
    }
    private static uint UInt(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
    private static string? StringAt(ReadOnlySpan<byte> data, uint offset, uint header, bool unicode)
    {
        // A string offset must lie past the LinkInfo header and inside the LinkInfo slice.
        if (offset < header || offset >= (uint)data.Length) return null;
        var value = data[(int)offset..];
        if (!unicode)
        {
            var end = value.IndexOf((byte)0);
            // An ANSI string must end with a zero byte within 32,767 bytes, and any non-ASCII byte
            // rejects it.
            if (end < 0 || end > 32_767) return null;
            value = value[..end];
            foreach (var byteValue in value) if (byteValue > 127) return null;
            return System.Text.Encoding.ASCII.GetString(value);
        }
        // Scans 2-byte units for a zero terminator, up to 65,536 bytes, and decodes little-endian
        // without a BOM. Invalid sequences throw.
        for (var end = 0; end + 1 < value.Length && end < 65_536; end += 2)
            if (value[end] == 0 && value[end + 1] == 0) return new System.Text.UnicodeEncoding(false, false, true).GetString(value[..end]);
        return null;
    }
}

public sealed record ActionRegistryValue(bool Exists, RegistryValueKind Kind, string Data)
{
    public static ActionRegistryValue Missing { get; } = new(false, RegistryValueKind.None, "");
    public static ActionRegistryValue Capture(RegistryKey key, string name)
    {
        // Names are matched ordinally. An absent value yields Missing, whose Exists is false.
        if (!key.GetValueNames().Contains(name, StringComparer.Ordinal)) return Missing;
        var kind = key.GetValueKind(name);
        // DoNotExpandEnvironmentNames keeps ExpandString data unexpanded, so a restore writes back
        // the original text.
        var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new(true, kind, System.Text.Json.JsonSerializer.Serialize(raw));
    }
    /// <summary>
    /// Converts the JSON back to the CLR type for Kind. DWord becomes int, QWord becomes long, and
    /// None is treated as bytes.
    /// </summary>
    public object RestoreValue() => Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => System.Text.Json.JsonSerializer.Deserialize<string>(Data) ?? throw new InvalidDataException("Пустая резервная копия реестра."),
        RegistryValueKind.MultiString => System.Text.Json.JsonSerializer.Deserialize<string[]>(Data) ?? throw new InvalidDataException("Пустая резервная копия реестра."),
        RegistryValueKind.Binary or RegistryValueKind.None => System.Text.Json.JsonSerializer.Deserialize<byte[]>(Data) ?? throw new InvalidDataException("Пустая резервная копия реестра."),
        RegistryValueKind.DWord => System.Text.Json.JsonSerializer.Deserialize<int>(Data),
        RegistryValueKind.QWord => System.Text.Json.JsonSerializer.Deserialize<long>(Data),
        _ => throw new InvalidDataException("Неподдерживаемый тип значения реестра.")
    };
}

/// <summary>
/// Holds one startup entry plus snapshots of its run value and approval value, so both can be
/// restored.
/// </summary>
public sealed record ActionStartupRecord
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Source { get; init; } = "";
    public bool? IsEnabled { get; init; }
    public bool CanDisable { get; init; }
    public string ProtectionReason { get; init; } = "";
    public string Publisher { get; init; } = "";
    public RegistryView RegistryView { get; init; } = RegistryView.Registry64;
    public string RegistryValueName { get; init; } = "";
    public ActionRegistryValue RegistryValue { get; init; } = ActionRegistryValue.Missing;
    public ActionRegistryValue ApprovalValue { get; init; } = ActionRegistryValue.Missing;
    public string FilePath { get; init; } = "";
}
