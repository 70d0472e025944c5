using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Valnetec.Infrastructure.Services;

/// <summary>Read-only diagnostics through WMI, registry and service queries.</summary>
public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    private static async Task<DriverCollection> CollectDriversAsync(CancellationToken ct)
    {
        var entries = new List<DriverEntry>();
        var failures = new List<string>();
        // Merge device status from Win32_PnPEntity with driver details from Win32_PnPSignedDriver.
        // Devices without a signed-driver row are still listed, with an undetermined version.
        var pnpByDevice = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in await QueryWmiAsync(
                "SELECT DeviceID,Name,ConfigManagerErrorCode,Status FROM Win32_PnPEntity",
                ct).ConfigureAwait(false))
            {
                // Later rows with the same DeviceID, compared case-insensitively, overwrite
                // earlier ones, so one status row is kept per device.
                pnpByDevice[Text(p, "DeviceID")] = p;
            }
        }
        catch (Exception ex) when (IsCollectorFailure(ex))
        {
            // No status detail keeps the list available from the signed-driver source.
            failures.Add("Коды устройств недоступны.");
        }
        try
        {
            foreach (var r in await QueryWmiAsync(
                "SELECT DeviceID,DeviceName,Manufacturer,DriverVersion,DriverDate,DeviceClass,IsSigned,InfName,DriverProviderName FROM Win32_PnPSignedDriver",
                ct).ConfigureAwait(false))
            {
                // A missing or failed entity query leaves pnp null, and the entry then gets "not
                // checked" status and a null problem code instead of a guessed value.
                pnpByDevice.TryGetValue(Text(r, "DeviceID"), out var pnp);
                entries.Add(new DriverEntry
                {
                    DeviceId = Text(r, "DeviceID"),
                    DeviceName = Text(r, "DeviceName", pnp is null ? "Устройство без названия" : Text(pnp, "Name", "Устройство без названия")),
                    Manufacturer = Text(r, "Manufacturer", "Не определён"), DriverVersion = Text(r, "DriverVersion", "Не определена"),
                    DriverDate = WmiDate(r), DeviceClass = Text(r, "DeviceClass"),
                    Status = pnp is null ? "Не проверено" : Text(pnp, "Status", "Не проверено"),
                    ProblemCode = pnp is null ? (int?)null : Int(pnp, "ConfigManagerErrorCode"),
                    IsSigned = r.GetValueOrDefault("IsSigned") as bool?,
                    InfName = Text(r, "InfName"), ProviderName = Text(r, "DriverProviderName")
                });
                // Removing matched devices leaves only entity rows with no signed-driver row,
                // which the loop below adds without version details.
                pnpByDevice.Remove(Text(r, "DeviceID"));
            }
        }
        catch (Exception ex) when (IsCollectorFailure(ex))
        {
            failures.Add("Сведения о версиях драйверов недоступны.");
        }
        // If the signed-driver query failed, every device is listed from here, so the collection
        // stays partial instead of empty.
        foreach (var p in pnpByDevice.Values)
        {
            entries.Add(new DriverEntry
            {
                DeviceId = Text(p, "DeviceID"), DeviceName = Text(p, "Name", "Устройство без названия"),
                ProblemCode = Int(p, "ConfigManagerErrorCode"), Status = Text(p, "Status", "Не проверено"),
                DriverVersion = "Не определена"
            });
        }
        // Available only when both queries succeeded; a failure still reports Partial if either
        // source produced any entry, and Unavailable only when the list ended up empty.
        var status = failures.Count == 0 ? CollectorAvailability.Available : entries.Count > 0 ? CollectorAvailability.Partial : CollectorAvailability.Unavailable;
        // Sorting happens after both merges so devices from either source are interleaved by name.
        return new DriverCollection(entries.OrderBy(e => e.DeviceName, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            new CollectorStatus("drivers", "Драйверы и устройства", status,
                failures.Count == 0 ? "Win32_PnPSignedDriver + Win32_PnPEntity. Дата драйвера не определяет его актуальность; обновления и загрузки не выполняются." : string.Join(" ", failures)));
    }

    private static async Task<StartupCollection> CollectStartupAsync(CancellationToken ct)
    {
        // Checked before starting the five sources, so a cancelled call starts no background work.
        ct.ThrowIfCancellationRequested();
        var runTask = Task.Run(() => CollectRegistryRuns(ct), ct);
        var folderTask = Task.Run(() => CollectStartupFolders(ct), ct);
        var scheduledTask = Task.Run(() => CollectScheduledStartTasks(ct), ct);
        var automaticServicesTask = CollectAutomaticServicesAsync(ct);
        var wmiTask = CollectWmiAutostartAsync(ct);
        // All sources run concurrently; any exception or cancellation from one propagates out of
        // this await, and the .Result reads below only run once every task has completed.
        await Task.WhenAll(
            runTask, folderTask, scheduledTask, automaticServicesTask, wmiTask)
            .ConfigureAwait(false);
        // The array order sets merge precedence: Run and folder rows come first, so the WMI rows
        // checked later can find their commands already recorded.
        var collections = new[]
        {
            runTask.Result, folderTask.Result, scheduledTask.Result, automaticServicesTask.Result, wmiTask.Result
        };

        var entries = new List<StartupEntry>();
        var persistentCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var persistentCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var collection in collections)
        {
            foreach (var entry in collection.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var normalizedCommand = NormalizeStartupCommand(entry.Command);
                // A WMI row that repeats a command already owned by a Run or startup-folder entry
                // is skipped; other WMI rows remain additive.
                if (entry.Kind == "WMI inventory" && normalizedCommand.Length > 0 &&
                    persistentCommands.Contains(normalizedCommand))
                {
                    continue;
                }
                // Identical Run or startup-folder rows from different sources are kept only once
                // in the merged snapshot.
                if (entry.Kind is "Run" or "Папка автозагрузки")
                {
                    var candidateKey = $"{entry.Kind}|{entry.Scope}|{entry.Name}|{normalizedCommand}";
                    // The key includes kind, scope, name and normalized command; rows differing in
                    // any of these are all kept.
                    if (!persistentCandidates.Add(candidateKey)) { continue; }
                }
                entries.Add(entry);
                // Only Run and startup-folder commands are recorded, so a WMI row is suppressed
                // only by those, never by tasks or services.
                if (entry.Kind is "Run" or "Папка автозагрузки" && normalizedCommand.Length > 0)
                {
                    persistentCommands.Add(normalizedCommand);
                }
            }
        }
        var statuses = collections.Select(s => s.Status).ToArray();
        // Available needs every source available; Unavailable only when all are unavailable; any
        // other mix is Partial.
        var combined = statuses.All(status => status.Status == CollectorAvailability.Available)
            ? CollectorAvailability.Available
            : statuses.Any(status => status.Status != CollectorAvailability.Unavailable)
                ? CollectorAvailability.Partial
                : CollectorAvailability.Unavailable;
        const string description = "Read-only: Run/RunOnce (HKCU/HKLM, 32/64 bit), папки Startup, задачи с триггером загрузки/входа, авто-службы и WMI. Издатель — только метаданные локального EXE, если его удалось безопасно прочитать; влияние на загрузку не измеряется.";
        var registry = new CollectorStatus("startup", "Автозагрузка", combined, description);
        var sorted = entries.OrderBy(e => e.Kind, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Place the combined startup status first in the source list, followed by each individual source.
        IReadOnlyList<CollectorStatus> allSources = [registry, .. statuses];
        return new StartupCollection(sorted, registry, allSources);
    }
}
