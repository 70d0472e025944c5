/*
 * Inventories crash-dump files in three standard Windows locations by reading only file-system
 * metadata, adds the WER LocalDumps settings returned by the injected registry reader, and
 * separately pairs dumps with caller-supplied events by how close their timestamps are.
 * CollectAsync runs Collect on a thread-pool task. Collect calls ReadDumpDirectory for the
 * minidump and user-dump folders and ReadSingleDump for MEMORY.DMP; each returns artifacts plus a
 * CollectorStatus, and Collect merges the results. Correlate does not depend on collection: it
 * takes any artifacts and events and, for each timestamped artifact, picks the nearest event
 * inside a window. The only shared state is the locations and registry reader fixed in the
 * constructor.
 */
using System.Security;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Collects metadata-only local crash-dump evidence and correlates it by timestamps supplied by its owner.
///
/// <code>
/// var service = new CrashEvidenceService();
/// var inventory = await service.CollectAsync();
/// var report = service.Correlate(events, inventory.Artifacts);
/// </code>
/// </summary>
public sealed class CrashEvidenceService : ICrashEvidenceService
{
    /// <summary>
    /// Window used by Correlate when the caller passes no maximumDifference.
    /// </summary>
    private const int DefaultCorrelationWindowMinutes = 5;
    private readonly CrashEvidenceLocations _locations;
    private readonly IWerLocalDumpRegistryReader _registryReader;

    public CrashEvidenceService(CrashEvidenceLocations? locations = null, IWerLocalDumpRegistryReader? registryReader = null)
    {
        _locations = locations ?? new CrashEvidenceLocations();
        // Bounds the size of the per-directory priority queue in ReadDumpDirectory, since that
        // many artifacts can be held in memory at once.
        if (_locations.MaxArtifactsPerDirectory is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(locations), "MaxArtifactsPerDirectory должен быть от 1 до 500.");
        }

        // The examined-files cap may not be below the retained cap, so a directory can fill the
        // retained set before the scan stops. For example, 50 retained with 40 examined throws.
        if (_locations.MaxFilesExaminedPerDirectory is < 1 or > 2_000 ||
            _locations.MaxFilesExaminedPerDirectory < _locations.MaxArtifactsPerDirectory)
        {
            throw new ArgumentOutOfRangeException(nameof(locations), "MaxFilesExaminedPerDirectory должен быть от MaxArtifactsPerDirectory до 2000.");
        }

        _registryReader = registryReader ?? new WindowsWerLocalDumpRegistryReader();
    }

    /// <summary>
    /// The token goes to Task.Run, which can cancel before the work starts, and to Collect, which
    /// checks it again between files.
    /// </summary>
    public Task<CrashEvidenceInventory> CollectAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Collect(cancellationToken), cancellationToken);

    public CrashEvidenceCorrelationReport Correlate(
        IEnumerable<CrashEvidenceEvent> events,
        IEnumerable<CrashDumpArtifact> artifacts,
        TimeSpan? maximumDifference = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(artifacts);
        // Accepted windows lie in (0, 1 hour]; zero, negative and longer windows throw.
        var window = maximumDifference ?? TimeSpan.FromMinutes(DefaultCorrelationWindowMinutes);
        if (window <= TimeSpan.Zero || window > TimeSpan.FromHours(1))
        {
            throw new ArgumentOutOfRangeException(nameof(maximumDifference), "Окно сопоставления должно быть больше нуля и не превышать 60 минут.");
        }

        // Events whose OccurredAt is the default value are dropped. The ordinal Id tie-break keeps
        // the order deterministic.
        var sortedEvents = events
            .Where(e => e.OccurredAt != default)
            .OrderBy(e => e.OccurredAt)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToArray();
        // Artifacts without a LastWriteAt are dropped, so LastWriteAt!.Value below always holds a
        // value.
        var sortedArtifacts = artifacts
            .Where(a => a.LastWriteAt.HasValue)
            .OrderBy(a => a.LastWriteAt)
            .ThenBy(a => a.Id, StringComparer.Ordinal)
            .ToArray();
        var correlations = new List<CrashEvidenceCorrelation>();
        foreach (var artifact in sortedArtifacts)
        {
            // Uses the absolute gap and an inclusive window. Ties go to the later event, then to
            // the smaller Id. Example: for an artifact at 10:03 and events at 10:00 and 10:06,
            // both gaps are 3 minutes, so 10:06 wins. One event may match several artifacts.
            var best = sortedEvents
                .Select(e => new { Event = e, Difference = (artifact.LastWriteAt!.Value - e.OccurredAt).Duration() })
                .Where(x => x.Difference <= window)
                .OrderBy(x => x.Difference)
                .ThenByDescending(x => x.Event.OccurredAt)
                .ThenBy(x => x.Event.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // An artifact with no event inside the window gets no correlation entry.
            if (best is not null)
            {
                correlations.Add(new CrashEvidenceCorrelation
                {
                    Event = best.Event,
                    Artifact = artifact,
                    AbsoluteTimeDifference = best.Difference,
                    Detail = "Временная близость: " + FormatDifference(best.Difference) + ". " +
                        "Метка файла не доказывает, что это событие создало дамп: файл мог быть скопирован или изменён позднее."
                });
            }
        }

        return new CrashEvidenceCorrelationReport
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            MaximumDifference = window,
            Correlations = correlations,
            Notes = new[]
            {
                "Сопоставление использует только время события и LastWriteTime файла; содержимое дампа не читается.",
                "Временная близость не устанавливает причину, виновный драйвер или связь с конкретной игрой/приложением.",
                "Дампы без доступной метки времени и события без времени не участвуют в сопоставлении."
            }
        };
    }

    /// <summary>
    /// Runs the collectors in a fixed order: minidump, MEMORY.DMP, user dumps, then registry. The
    /// Collectors array keeps that same order.
    /// </summary>
    private CrashEvidenceInventory Collect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var minidump = ReadDumpDirectory("crash-minidump", "Стандартные минидампы Windows", _locations.MinidumpDirectory,
            CrashDumpArtifactKind.WindowsMinidump, "%SystemRoot%\\Minidump", cancellationToken);
        var memory = ReadSingleDump("crash-memory-dump", "Стандартный MEMORY.DMP Windows", _locations.MemoryDumpPath,
            CrashDumpArtifactKind.WindowsMemoryDump, "%SystemRoot%\\MEMORY.DMP", cancellationToken);
        var userDumps = ReadDumpDirectory("crash-user-dumps", "Дампы приложений текущего пользователя", _locations.UserCrashDumpsDirectory,
            CrashDumpArtifactKind.UserCrashDump, "%LOCALAPPDATA%\\CrashDumps", cancellationToken);
        var settings = _registryReader.Read(cancellationToken);
        return new CrashEvidenceInventory
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            Artifacts = minidump.Artifacts.Concat(memory.Artifacts).Concat(userDumps.Artifacts).ToArray(),
            LocalDumpSettings = settings.Settings,
            Collectors = new[] { minidump.Collector, memory.Collector, userDumps.Collector, settings.Collector },
            Notes = new[]
            {
                "Инвентарь ограничен метаданными и количеством файлов на источник; VALNETEC не открывает и не разбирает содержимое дампов.",
                "Проверяются только стандартные пути %SystemRoot%\\Minidump, %SystemRoot%\\MEMORY.DMP и %LOCALAPPDATA%\\CrashDumps. Настроенные нестандартные папки WER не обходятся.",
                "Отсутствие доступного дампа не доказывает, что сбоя не было: создание дампа зависит от типа сбоя, настроек Windows, места и прав доступа.",
                "Параметры WER LocalDumps читаются только из HKLM. Microsoft не поддерживает LocalDumps в HKCU; VALNETEC не трактует пользовательские ключи как действующую конфигурацию."
            }
        };
    }

    /// <summary>
    /// Keeps the N most recent dumps using a min-priority queue keyed by write time, so its head is
    /// always the oldest retained artifact and is the one evicted first.
    /// </summary>
    private DirectoryReadResult ReadDumpDirectory(string id, string name, string directory, CrashDumpArtifactKind kind, string source, CancellationToken cancellationToken)
    {
        var retained = new PriorityQueue<CrashDumpArtifact, long>();
        var metadataUnavailableCount = 0;
        var exceededTopBoundary = false;
        var scanStopped = false;
        try
        {
            var examined = 0;
            // Only top-level *.dmp files are scanned. Enumeration is lazy, so access errors can
            // arise mid-loop, and the catch below then returns whatever was retained so far.
            foreach (var path in Directory.EnumerateFiles(directory, "*.dmp", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cap is checked before a file is counted, so exactly the maximum number of
                // files is examined. The scan counts as stopped only if a further file exists; a
                // directory with exactly the maximum number of files is not marked stopped.
                if (examined >= _locations.MaxFilesExaminedPerDirectory)
                {
                    scanStopped = true;
                    break;
                }

                examined++;
                // Expected read errors do not throw here. Instead they yield a Degraded artifact
                // without a write time or size.
                var artifact = ReadDumpMetadata(path, kind, source);
                if (artifact.Availability != CollectorAvailability.Available)
                {
                    metadataUnavailableCount++;
                }

                // An artifact without a timestamp scores long.MinValue. It is evicted first and
                // can never displace an artifact that has a timestamp.
                var score = artifact.LastWriteAt?.UtcTicks ?? long.MinValue;
                if (retained.Count < _locations.MaxArtifactsPerDirectory)
                {
                    retained.Enqueue(artifact, score);
                    continue;
                }

                // Once the queue is full, every further file marks the boundary as exceeded, even
                // if that file is not kept.
                exceededTopBoundary = true;
                // The head is replaced only by a strictly newer file. Example: with a cap of 2 and
                // retained ticks 100 and 200, a file at 150 evicts 100, while a later file at 100
                // is ignored.
                if (retained.TryPeek(out _, out var worstScore) && score > worstScore)
                {
                    retained.Dequeue();
                    retained.Enqueue(artifact, score);
                }
            }

            // UnorderedItems has no defined order, so the result is re-sorted newest first. A null
            // LastWriteAt compares below any value and lands last; equal times are ordered by
            // path, ignoring case.
            var artifacts = retained.UnorderedItems
                .Select(item => item.Element)
                .OrderByDescending(a => a.LastWriteAt)
                .ThenBy(a => a.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Any missing metadata, overflow of the retained set or early stop marks the source
            // Degraded even when artifacts were found.
            var status = metadataUnavailableCount > 0 || exceededTopBoundary || scanStopped ? CollectorAvailability.Degraded : CollectorAvailability.Available;
            var detail = artifacts.Count == 0
                ? $"Стандартная папка {source} доступна, файлов *.dmp не найдено. Это не доказывает отсутствие сбоев."
                : $"Найдены метаданные {artifacts.Count} файлов *.dmp в стандартной папке {source}. Содержимое файлов не читалось.";
            // A stopped scan takes precedence over the overflow message, because it already says
            // that unseen files may be newer.
            if (scanStopped)
            {
                detail += $" Обход остановлен после {examined} файлов; показаны до {artifacts.Count} наиболее поздних среди этой ограниченной выборки. Необойденные файлы могут быть новее.";
            }
            else if (exceededTopBoundary)
            {
                detail += $" Показаны {artifacts.Count} наиболее поздних по времени записи из {examined} перечисленных файлов; записи без доступного времени могут не попасть в список.";
            }
            if (metadataUnavailableCount > 0)
            {
                detail += $" Для {metadataUnavailableCount} файлов часть метаданных недоступна.";
            }
            return new DirectoryReadResult(artifacts, new CollectorStatus(id, name, status, detail));
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder is a normal empty result, reported as Available. This catch must
            // stay ahead of the filtered catch, because DirectoryNotFoundException is an
            // IOException.
            return new DirectoryReadResult([], new CollectorStatus(id, name, CollectorAvailability.Available,
                $"Стандартная папка {source} отсутствует. Дампы из неё не обнаружены; это не доказывает отсутствие сбоев."));
        }
        catch (Exception ex) when (IsExpectedReadFailure(ex))
        {
            // Returns the artifacts retained before the failure, unsorted. The source is
            // Unavailable only if nothing was retained.
            var artifacts = retained.UnorderedItems.Select(item => item.Element).ToArray();
            return new DirectoryReadResult(artifacts, new CollectorStatus(id, name,
                artifacts.Length == 0 ? CollectorAvailability.Unavailable : CollectorAvailability.Degraded,
                $"Стандартная папка {source} недоступна для полной инвентаризации. {FailureDetail(ex)}"));
        }
    }

    private static DirectoryReadResult ReadSingleDump(string id, string name, string path, CrashDumpArtifactKind kind, string source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Probing the path first lets a missing file or folder reach the not-found catches
            // below. Inside ReadDumpMetadata the same IOException would instead produce a Degraded
            // artifact.
            _ = File.GetAttributes(path);
            var artifact = ReadDumpMetadata(path, kind, source);
            // A file that exists but whose metadata could not be fully read makes the collector
            // Degraded rather than Available.
            var availability = artifact.Availability == CollectorAvailability.Available ? CollectorAvailability.Available : CollectorAvailability.Degraded;
            return new DirectoryReadResult([artifact], new CollectorStatus(id, name, availability,
                $"Стандартный файл {source} обнаружен. Собраны только имя, путь, размер и время записи; содержимое не читалось."));
        }
        catch (FileNotFoundException)
        {
            return new DirectoryReadResult([], new CollectorStatus(id, name, CollectorAvailability.Available,
                $"Стандартный файл {source} не найден. Это не доказывает отсутствие BSOD или иной нестабильности."));
        }
        catch (DirectoryNotFoundException)
        {
            return new DirectoryReadResult([], new CollectorStatus(id, name, CollectorAvailability.Available,
                $"Папка стандартного файла {source} не найдена. Это не доказывает отсутствие BSOD или иной нестабильности."));
        }
        catch (Exception ex) when (IsExpectedReadFailure(ex))
        {
            // With only one file there is nothing partial to return, so the source is reported
            // Unavailable.
            return new DirectoryReadResult([], new CollectorStatus(id, name, CollectorAvailability.Unavailable,
                $"Метаданные стандартного файла {source} недоступны. {FailureDetail(ex)}"));
        }
    }

    /// <summary>
    /// The Id combines kind and path, so the same path under different kinds yields different Ids.
    /// On failure, LastWriteAt and SizeBytes stay unset.
    /// </summary>
    private static CrashDumpArtifact ReadDumpMetadata(string path, CrashDumpArtifactKind kind, string source)
    {
        try
        {
            // FileInfo reads file data when a property is first accessed, so failures surface on
            // the property reads and are caught below.
            var info = new FileInfo(path);
            return new CrashDumpArtifact
            {
                Id = $"{kind}|{path}",
                Kind = kind,
                Path = path,
                LastWriteAt = new DateTimeOffset(info.LastWriteTimeUtc),
                SizeBytes = info.Length,
                Source = source,
                Availability = CollectorAvailability.Available,
                Detail = "Получены только метаданные файла; содержимое дампа не читалось."
            };
        }
        catch (Exception ex) when (IsExpectedReadFailure(ex))
        {
            return new CrashDumpArtifact
            {
                Id = $"{kind}|{path}",
                Kind = kind,
                Path = path,
                Source = source,
                Availability = CollectorAvailability.Degraded,
                Detail = "Файл найден при перечислении, но часть метаданных недоступна. " + FailureDetail(ex)
            };
        }
    }

    /// <summary>
    /// Only these exception types become degraded or unavailable results. Anything else, including
    /// OperationCanceledException, propagates to the caller.
    /// </summary>
    private static bool IsExpectedReadFailure(Exception ex) =>
        ex is UnauthorizedAccessException or SecurityException or IOException or ArgumentException or NotSupportedException;

    /// <summary>
    /// PathTooLongException is an IOException, so it must be matched before the catch-all arm.
    /// </summary>
    private static string FailureDetail(Exception ex) => ex switch
    {
        UnauthorizedAccessException or SecurityException => "Отказано в доступе; отсутствующие данные не считаются отсутствующими дампами.",
        PathTooLongException => "Путь слишком длинный для чтения метаданных; отсутствующие данные не считаются отсутствующими дампами.",
        _ => "Операция чтения метаданных не завершилась; отсутствующие данные не считаются отсутствующими дампами."
    };

    /// <summary>
    /// A gap of one minute or more shows minutes to one decimal, so 90 seconds gives 1.5 in the
    /// current culture's format. Shorter gaps show whole seconds, so 42.6 seconds gives 43.
    /// </summary>
    private static string FormatDifference(TimeSpan difference) =>
        difference.TotalMinutes >= 1 ? $"{difference.TotalMinutes:0.#} мин" : $"{Math.Max(0, difference.TotalSeconds):0} с";

    /// <summary>
    /// Pairs one source's artifacts with its status so that directory and single-file readers
    /// return the same shape to Collect.
    /// </summary>
    private sealed record DirectoryReadResult(IReadOnlyList<CrashDumpArtifact> Artifacts, CollectorStatus Collector);
}
