/*
 * Shared helpers for the diagnostics service. They make late-bound COM calls and read COM
 * properties into nullable values, run WMI queries that turn each result object into a
 * case-insensitive name-to-value dictionary, and parse typed values out of those dictionaries.
 * They also merge GPU lists and attach disk temperature sensors to storage devices.
 * CollectDisplayDriversAsync chains QueryWmiAsync with the Text and WmiDate readers. The readers
 * return null instead of throwing on missing or malformed values, so callers can record gaps
 * rather than fail.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Authentication;
using System.Net.Security;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using LibreHardwareMonitor.Hardware;
using System.Runtime.CompilerServices;


using Tesseract;

namespace Valnetec.Infrastructure.Services;

public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// Bounds each WMI enumeration step; QueryWmiAsync also adds one second to it as the outer wait
    /// limit, so a stalled query gives up after six seconds.
    /// </summary>
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Calls a method by name through reflection. OptionalParamBinding lets callers leave out
    /// trailing optional COM parameters, and a null return becomes an InvalidOperationException,
    /// which IsCollectorFailure accepts.
    /// </summary>
    private static object InvokeCom(object target, string name, params object[] arguments) =>
        target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, binder: null, target, arguments)
        ?? throw new InvalidOperationException($"COM-метод {name} не вернул объект.");

    /// <summary>
    /// Same binding as InvokeCom, but the result is discarded, so a null return is not an error
    /// here.
    /// </summary>
    private static void InvokeComVoid(object target, string name, params object[] arguments) =>
        target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, binder: null, target, arguments);

    /// <summary>
    /// Unlike InvokeCom, a null property value is passed back as null rather than raising.
    /// </summary>
    private static object GetComProperty(object target, string name, params object[] arguments) =>
        target.GetType().InvokeMember(name, BindingFlags.GetProperty, binder: null, target, arguments);

    /// <summary>
    /// A null target gives null, and exceptions that IsComReadFailure accepts also give null; any
    /// other exception propagates.
    /// </summary>
    private static string? ComString(object? target, string property)
    {
        if (target is null) return null;
        try { return GetComProperty(target, property)?.ToString(); } catch (Exception ex) when (IsComReadFailure(ex)) { return null; }
    }

    /// <summary>
    /// Convert.ToInt32 turns a null property value into 0, not null, so only a null target, a read
    /// failure or a bad conversion (text, overflow) yields null.
    /// </summary>
    private static int? ComInt(object? target, string property)
    {
        if (target is null) return null;
        try { return Convert.ToInt32(GetComProperty(target, property), CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException || IsComReadFailure(ex)) { return null; }
    }

    /// <summary>
    /// As with ComInt, a null property value converts to false rather than null.
    /// </summary>
    private static bool? ComBool(object? target, string property)
    {
        if (target is null) return null;
        try { return Convert.ToBoolean(GetComProperty(target, property), CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException || IsComReadFailure(ex)) { return null; }
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object at once; non-COM
    /// values are ignored, and errors from an already released object are swallowed.
    /// </summary>
    private static void ReleaseCom(object? value)
    {
        if (value is null || !Marshal.IsComObject(value)) return;
        try { Marshal.FinalReleaseComObject(value); }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException) { }
    }


    /// <summary>
    /// Example: a 305-character message with maximum 300 becomes its first 300 characters plus an
    /// ellipsis, 301 characters in all.
    /// </summary>
    private static string Truncate(string value, int maximum) =>
        value.Length <= maximum ? value : string.Concat(value.AsSpan(0, maximum), "…");

    /// <summary>
    /// Display adapters only, with their signed driver version; the GPU inventory is built from
    /// these rows. The full device list is CollectDriversAsync.
    /// </summary>
    private static async Task<DisplayDriverCollection> CollectDisplayDriversAsync(CancellationToken ct)
    {
        IReadOnlyList<Dictionary<string, object?>> drivers;
        try
        {
            drivers = await QueryWmiAsync(
                    "SELECT DeviceName,DriverVersion,DriverDate FROM Win32_PnPSignedDriver WHERE DeviceClass = 'DISPLAY'",
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or TimeoutException or OperationCanceledException)
        {
            // Every listed failure, cancellation included, is reported as an empty list with a
            // shortened message instead of being thrown.
            return new DisplayDriverCollection([], Truncate(ex.Message, 300));
        }

        // The null fallback makes a missing DriverVersion read as null so the Where below drops
        // that row, while a missing device name becomes "Graphics adapter".
        var values = drivers
            .Select(row => new HardwareDriverObservation(
                Text(row, "DeviceName", "Graphics adapter"),
                Text(row, "DriverVersion", null!),
                WmiDate(row)))
            .Where(static row => row.DriverVersion is not null)
            .ToArray();

        // An empty result still carries a message, so the caller can tell "no rows" apart from a
        // query failure.
        return new DisplayDriverCollection(values, values.Length == 0 ? "Signed display driver row was empty." : null);
    }

    private static async Task<IReadOnlyList<Dictionary<string, object?>>> QueryWmiAsync(
        string query,
        CancellationToken ct,
        string scopePath = @"root\cimv2")
    {
        // The blocking WMI enumeration runs on the thread pool. WaitAsync throws TimeoutException
        // after WmiTimeout plus one second even if the enumeration itself has not returned.
        return await Task.Run(() =>
        {
            List<Dictionary<string, object?>> rows = [];
            ManagementScope scope = new(scopePath);
            ObjectQuery objectQuery = new(query);
            System.Management.EnumerationOptions options = new()
            {
                Timeout = WmiTimeout,
                ReturnImmediately = false
            };

            using ManagementObjectSearcher searcher = new(scope, objectQuery, options);
            using ManagementObjectCollection objects = searcher.Get();
            foreach (ManagementBaseObject item in objects)
            {
                // Each WMI object is disposed once its properties are copied into the dictionary.
                using var _ = item;
                // Cancellation is checked per row, so a long result set stops between objects.
                ct.ThrowIfCancellationRequested();
                // Keys ignore case, so the readers below find "DriverVersion" whatever casing WMI
                // reports.
                rows.Add(item.Properties.Cast<PropertyData>().ToDictionary(
                    static property => property.Name,
                    static property => property.Value,
                    StringComparer.OrdinalIgnoreCase));
            }

            return rows;
        }, ct).WaitAsync(WmiTimeout + TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells the nullable analysis that the result is non-null whenever a non-null fallback is
    /// passed.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(fallback))]
    private static string? Text(Dictionary<string, object?> row, string key, string? fallback)
    {
        string? value = row.GetValueOrDefault(key)?.ToString();
        // Only a missing or empty value takes the fallback; a whitespace-only value trims to ""
        // rather than falling back.
        return string.IsNullOrEmpty(value) ? fallback : value.Trim();
    }
    /// <summary>For keys and ids: a missing value reads as "", never null.</summary>
    private static string Text(Dictionary<string, object?> row, string key) => Text(row, key, "");
    /// <summary>
    /// The length test runs before trimming, so "  " yields "" while a missing or empty value
    /// yields null.
    /// </summary>
    private static string? TextOrNull(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key)?.ToString() is { Length: > 0 } value ? value.Trim() : null;

    private static bool? Bool(Dictionary<string, object?> row, string key)
    {
        // Accepts a real boolean, or text such as "True" or "false" parsed by bool.TryParse;
        // anything else is null.
        if (row.GetValueOrDefault(key) is bool exact) return exact;
        return bool.TryParse(row.GetValueOrDefault(key)?.ToString(), out bool value) ? value : null;
    }

    /// <summary>
    /// Invariant-culture integers only, so "1.5", "" or a missing key give null.
    /// </summary>
    private static long? Long(Dictionary<string, object?> row, string key) =>
        long.TryParse(row.GetValueOrDefault(key)?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : null;

    /// <summary>
    /// NaN and infinities are rejected as well as unparseable text.
    /// </summary>
    private static double? Double(Dictionary<string, object?> row, string key) =>
        double.TryParse(row.GetValueOrDefault(key)?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// Values outside 0 to 60 seconds are treated as implausible: 0.25 gives 250 ms, while 61 or -1
    /// gives null.
    /// </summary>
    private static double? SecondsToMilliseconds(double? seconds) =>
        seconds is >= 0 and <= 60 ? seconds.Value * 1000.0 : null;
    /// <summary>
    /// An inventory GPU takes the measured record only when exactly one measured and exactly one
    /// inventory entry share its name, ignoring case; the merged entry keeps the inventory
    /// DriverVersion. Measured GPUs whose name appears nowhere in the inventory are appended.
    /// Example: two inventory cards named "X" and one measured "X" stay as the two inventory
    /// entries, and the measured one is dropped.
    /// </summary>
    private static IReadOnlyList<GpuInfo> MergeGpus(IReadOnlyList<GpuInfo> inventory, IReadOnlyList<GpuInfo> measured)
    {
        return inventory.Select(gpu =>
        {
            GpuInfo[] matches = measured.Where(g => string.Equals(g.Name, gpu.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            GpuInfo? entry = matches.Length == 1 && inventory.Count(g => string.Equals(g.Name, gpu.Name, StringComparison.OrdinalIgnoreCase)) == 1
                ? matches[0]
                : null;
            return entry is null ? gpu : entry with { DriverVersion = gpu.DriverVersion };
        }).Concat(measured.Where(g => !inventory.Any(i => string.Equals(i.Name, g.Name, StringComparison.OrdinalIgnoreCase)))).ToArray();
    }
    private static int? Int(Dictionary<string, object?> row, string key) =>
        int.TryParse(row.GetValueOrDefault(key)?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;

    /// <summary>
    /// Negative text fails uint.TryParse and reads as null.
    /// </summary>
    private static uint? UInt(Dictionary<string, object?> row, string key) =>
        uint.TryParse(row.GetValueOrDefault(key)?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value)
            ? value
            : null;

    private static DateTimeOffset? WmiDate(Dictionary<string, object?> row)
    {
        string? raw = row.GetValueOrDefault("DriverDate")?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // DriverDate is a WMI datetime string converted by ManagementDateTimeConverter; a
        // malformed or out-of-range value reads as null.
        try { return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(raw)); }
        catch (ArgumentOutOfRangeException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Exception types that callers treat as an unavailable collector rather than a crash.
    /// </summary>
    private static bool IsCollectorFailure(Exception ex) =>
        ex is ManagementException or COMException or UnauthorizedAccessException or TimeoutException or Win32Exception or InvalidOperationException or System.Security.SecurityException;

    /// <summary>
    /// Example: " 0000_0000_0000_0000_ABCD_1234. " trims to "0000_0000_0000_0000_ABCD_1234", loses
    /// the prefix to give "ABCD_1234", and returns "ABCD1234". Blank input gives null.
    /// </summary>
    private static string? CleanSerialNumber(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Whitespace is trimmed before the trailing dots, so a dot followed by spaces is still
        // removed.
        string value = raw.Trim().TrimEnd('.');
        const string prefix = "0000_0000_0000_0000_";
        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            value = value[prefix.Length..];

        return value.Replace("_", "");
    }

    /// <summary>
    /// Different physical disks can expose identical WMI model names. Only pair
    /// a temperature sensor with a WMI record that maps to exactly one volume;
    /// ambiguity is worse than an honestly unavailable temperature.
    /// </summary>
    internal static IReadOnlyList<StorageDeviceInfo> EnrichStorageDevices(
        IReadOnlyList<StorageDeviceInfo> devices,
        IReadOnlyList<SensorReading> sensors)
    {
        // With nothing on one side there is nothing to pair, so the input list is returned as is.
        if (devices.Count == 0 || sensors.Count == 0) return devices;

        return devices.Select(candidate =>
        {
            if (candidate.ActiveVolumes.Count != 1) return candidate;

            SensorReading[] matches = sensors.Where(sensor => MatchesDevice(candidate, sensor)).ToArray();
            // Zero or several matching sensors leave the device without a temperature.
            if (matches.Length != 1) return candidate;

            SensorReading sensor = matches[0];
            // Value, range, source and timestamp all come from the same single sensor, so they
            // stay consistent with each other.
            return candidate with
            {
                TemperatureCelsius = sensor.Value,
                TemperatureTelemetryMode = sensor.TelemetryMode,
                TemperatureMinimumCelsius = sensor.MinimumValue,
                TemperatureMaximumCelsius = sensor.MaximumValue,
                TemperatureSourceName = sensor.Name,
                TemperatureSourceIdentifier = sensor.HardwareId,
                TemperatureSampledAt = sensor.Timestamp
            };
        }).ToArray();
    }

    /// <summary>
    /// A sensor matches when its hardware name contains the device model or name, ignoring case.
    /// Blank fields are skipped because Contains with an empty string would match every sensor.
    /// </summary>
    internal static bool MatchesDevice(StorageDeviceInfo candidate, SensorReading sensor) =>
        !string.IsNullOrWhiteSpace(candidate.Model) &&
            sensor.HardwareName.Contains(candidate.Model, StringComparison.OrdinalIgnoreCase) ||
        !string.IsNullOrWhiteSpace(candidate.Name) &&
            sensor.HardwareName.Contains(candidate.Name, StringComparison.OrdinalIgnoreCase);

    private sealed record HardwareInventory(
        string? CpuName,
        int? CoreCount,
        uint? MaxClockMhz,
        string OperatingSystem,
        int WindowsBuild,
        bool IsLimitedSupport,
        IReadOnlyList<GpuInfo> Gpus,
        IReadOnlyList<CollectorStatus> Capabilities);

    private sealed partial record StorageCollection(
        IReadOnlyList<DiskInfo> Volumes,
        IReadOnlyList<StorageDeviceInfo> Devices,
        IReadOnlyList<SmartStatusObservation> SmartObservations,
        IReadOnlyList<SafeCleanupCategory> CleanupCategories,
        IReadOnlyList<CollectorStatus> Statuses);

}
