/*
 * Turns one collected system snapshot, plus startup and driver lists, into a list of diagnostic
 * findings by running a fixed series of independent threshold rules. Each rule first asks
 * SourceUsable whether its collector was reported unavailable, then tests values already in the
 * snapshot, and appends a Finding with evidence strings formatted in invariant or current culture.
 * The rules share only the findings list and the physicalAdapters array, which both network rules
 * read. The returned list follows rule order, and a rule that matches several items adds one
 * finding per item.
 */
using System.Globalization;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.Rules;

/// <summary>
/// Holds no state, so one instance can evaluate any number of snapshots; the only constant is the
/// byte count of one GiB, used both as a threshold and as a divisor for display.
/// </summary>
public sealed class QuickRuleEngine : IRuleEngine
{
    private const ulong Gib = 1024UL * 1024UL * 1024UL;

    /// <summary>
    /// Never throws for an empty collection: no matching disks, observations, drivers, adapters or
    /// startup entries simply produce no findings, and an empty result means no rule matched.
    /// </summary>
    public IReadOnlyList<Finding> Evaluate(SystemSnapshot snapshot, IReadOnlyList<StartupEntry> startupEntries, IReadOnlyList<DriverEntry> drivers)
    {
        var findings = new List<Finding>();

        // Only fixed volumes with a positive total size are checked, so removable, network or
        // unreported-size drives never produce this finding.
        foreach (var disk in snapshot.Disks.Where(d => SourceUsable(snapshot, "disk-space") && d.TotalBytes > 0 && d.DriveType == "Fixed"))
        {
            // A volume is skipped if either limit is met, so both must fail: a 1 TB volume with 50
            // GiB free (4.9%) is skipped, while a 100 GiB volume with 8 GiB free (8%) is reported.
            if (disk.FreePercent >= 10 || disk.FreeBytes >= 20L * 1024 * 1024 * 1024) continue;
            findings.Add(new Finding
            {
                Id = "DISK-SPACE-001",
                Category = "Накопители",
                Title = $"Мало свободного места на {disk.Name}",
                Description = "На локальном томе осталось менее 10% и менее 20 ГБ. Это может ограничить обновления и запись файлов; причина замедления этим не подтверждается.",
                Severity = disk.FreePercent < 3 ? FindingSeverity.Critical : FindingSeverity.Warning,
                Confidence = FindingConfidence.Confirmed,
                Evidence =
                [
                    new EvidenceItem("Свободное место", $"{disk.FreeBytes / (double)Gib:F1} ГБ ({disk.FreePercent:F1}%)", "System.IO.DriveInfo.AvailableFreeSpace"),
                    new EvidenceItem("Объём тома", $"{disk.TotalBytes / (double)Gib:F1} ГБ", "System.IO.DriveInfo.TotalSize")
                ],
                Recommendation = "Просмотрите использование хранилища в параметрах Windows и выберите ненужные файлы самостоятельно. VALNETEC ничего не удаляет."
            });
        }

        // IsDirty is compared with true, so volumes whose dirty flag is false or unknown (null)
        // are not reported.
        foreach (var disk in snapshot.Disks.Where(d => SourceUsable(snapshot, "storage-volume-health") && d.IsDirty == true))
        {
            findings.Add(new Finding
            {
                Id = "DISK-DIRTY-001",
                Category = "Накопители",
                Title = $"Том {disk.Name} ожидает проверку файловой системы",
                Description = "Windows выставила флаг VolumeDirty. Это подтверждает, что том требует проверки, но не устанавливает причину, исправность накопителя или необходимость замены диска.",
                Severity = FindingSeverity.Warning,
                Confidence = FindingConfidence.Confirmed,
                Evidence = [new EvidenceItem("VolumeDirty", "true", "Win32_LogicalDisk.VolumeDirty"), new EvidenceItem("Том", disk.Name, "Win32_LogicalDisk.DeviceID")],
                Recommendation = "Сохраните важные данные и откройте проверку диска в Windows. VALNETEC не запускает CHKDSK и не исправляет файловую систему автоматически."
            });
        }

        // Each observation with PredictFailure set yields its own Critical finding, and a missing
        // reason code is shown as a fixed placeholder instead of failing.
        foreach (var smart in snapshot.SmartStatusObservations.Where(s => SourceUsable(snapshot, "storage-smart") && s.PredictFailure))
        {
            findings.Add(new Finding
            {
                Id = "DISK-SMART-001",
                Category = "Накопители",
                Title = "Windows сообщает прогноз отказа накопителя",
                Description = "Драйвер хранения Windows передал PredictFailure. Это сильный сигнал сохранить данные и перепроверить устройство штатными средствами производителя; провайдер не раскрывает все SMART-атрибуты и не всегда сопоставляет экземпляр с буквой тома.",
                Severity = FindingSeverity.Critical,
                Confidence = FindingConfidence.Confirmed,
                Evidence = [new EvidenceItem("Экземпляр хранения", smart.InstanceName, smart.Source), new EvidenceItem("Код причины", smart.ReasonCode?.ToString(CultureInfo.InvariantCulture) ?? "не передан", smart.Source)],
                Recommendation = "Немедленно сделайте резервную копию важных данных. Не запускайте очистку, дефрагментацию или обновление прошивки до проверки накопителя."
            });
        }

        // Both conditions must hold, and the positive-total guard skips snapshots where memory was
        // not measured; for example 16 GiB with 0.8 GiB available (95% used) is reported, but 32
        // GiB at 92% still leaves about 2.56 GiB and is not.
        if (SourceUsable(snapshot, "ram") && snapshot.TotalMemoryBytes > 0 && snapshot.MemoryUsagePercent >= 90 && snapshot.AvailableMemoryBytes < Gib)
        {
            findings.Add(new Finding
            {
                Id = "MEMORY-PRESSURE-001",
                Category = "Память",
                Title = "Мало доступной оперативной памяти",
                Description = "Во время измерения доступно менее 1 ГБ и используется не менее 90% физической памяти. Для вывода о постоянной нехватке нужен длительный замер.",
                Severity = FindingSeverity.Warning,
                Confidence = FindingConfidence.Confirmed,
                Evidence = [new EvidenceItem("Использование RAM", snapshot.MemoryUsagePercent.ToString("F1", CultureInfo.InvariantCulture) + "%", "GlobalMemoryStatusEx"), new EvidenceItem("Доступная RAM", $"{snapshot.AvailableMemoryBytes / (double)Gib:F2} ГБ", "GlobalMemoryStatusEx.ullAvailPhys")],
                Recommendation = "Проверьте вкладку «Процессы» в диспетчере задач. Закрывайте только известные приложения и повторите измерение."
            });
        }

        // A zero or negative sample duration means no real measurement was taken, so a high
        // percentage alone is not enough; the body has no braces and is the single Add call.
        if (SourceUsable(snapshot, "cpu") && snapshot.CpuUsagePercent >= 90 && snapshot.CpuSampleDurationSeconds > 0)
            findings.Add(new Finding
            {
                Id = "CPU-SAMPLE-001",
                Category = "Производительность",
                Title = "Высокая загрузка CPU в коротком замере",
                Description = "Короткий замер показывает высокую нагрузку. Одиночный пик и работа игры или приложения не подтверждают проблему CPU в простое.",
                Severity = FindingSeverity.Information,
                Confidence = FindingConfidence.NeedsVerification,
                Evidence = [new EvidenceItem("CPU", $"{snapshot.CpuUsagePercent:F1}% за {snapshot.CpuSampleDurationSeconds:F2} с", "GetSystemTimes")],
                Recommendation = "Повторите измерение в простое и изучите процессы в диспетчере задач. Автоматически завершать процессы нельзя."
            });

        // The pattern "is > 0" excludes both null and zero codes, which is why ProblemCode!.Value
        // below cannot be null.
        foreach (var driver in drivers.Where(d => SourceUsable(snapshot, "drivers") && d.ProblemCode is > 0))
        {
            findings.Add(new Finding
            {
                Id = "DEVICE-PROBLEM-001",
                Category = "Устройства",
                Title = $"Windows сообщает о проблеме: {driver.DeviceName}",
                Description = driver.ProblemCode == 22 ? "Устройство отключено. Это может быть намеренным выбором пользователя; неисправность не установлена." : "У устройства есть ConfigManagerErrorCode. Код подтверждает состояние Windows, но не устанавливает аппаратную причину.",
                Severity = driver.ProblemCode is 22 ? FindingSeverity.Information : FindingSeverity.Warning,
                Confidence = FindingConfidence.Confirmed,
                Evidence = [new EvidenceItem("Код устройства", driver.ProblemCode!.Value.ToString(CultureInfo.InvariantCulture), "Win32_PnPEntity.ConfigManagerErrorCode"), new EvidenceItem("Устройство", driver.DeviceName, "Win32_PnPEntity")],
                Recommendation = "Откройте свойства устройства в диспетчере устройств. Перед обновлением используйте официальный сайт производителя."
            });
        }

        // Only Ethernet and Wi-Fi adapters count, so virtual, loopback or tunnel interfaces cannot
        // hide or trigger the link and APIPA rules.
        var physicalAdapters = snapshot.NetworkAdapters.Where(a => a.Type is "Ethernet" or "Wireless80211").ToArray();
        // Unlike SourceUsable, this rule requires the network collector to be explicitly
        // Available, because "all adapters down" could otherwise come from empty or default
        // adapter data; an empty adapter array also yields no finding.
        if (snapshot.Capabilities.Any(c => c.Id == "network-config" && c.Status == CollectorAvailability.Available) && physicalAdapters.Length > 0 && physicalAdapters.All(a => !a.IsUp))
            findings.Add(new Finding
            {
                Id = "NET-LINK-001",
                Category = "Сеть",
                Title = "Нет активного Ethernet или Wi-Fi подключения",
                Description = "Локальные Ethernet и Wi-Fi адаптеры не имеют активного соединения. Интернет, мобильные и виртуальные соединения не проверялись.",
                Severity = FindingSeverity.Warning,
                Confidence = FindingConfidence.Confirmed,
                Evidence = physicalAdapters.Select(a => new EvidenceItem(a.Name, a.Status, "NetworkInterface.OperationalStatus")).ToArray(),
                Recommendation = "Проверьте кабель или подключение к Wi-Fi. Эта проверка не выполняет сетевой сброс."
            });

        // Adapters that are down are skipped here because the link rule above already covers them.
        foreach (var adapter in physicalAdapters.Where(a => SourceUsable(snapshot, "network-config") && a.IsUp))
        {
            // Addresses that do not parse or are IPv6 are dropped, so only IPv4 addresses decide
            // the outcome.
            var ipv4 = adapter.IpAddresses.Where(ip => System.Net.IPAddress.TryParse(ip, out var parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
            if (ipv4.Length > 0 && ipv4.All(ip => ip.StartsWith("169.254.", StringComparison.Ordinal)))
                findings.Add(new Finding
                {
                    Id = "NET-APIPA-001",
                    Category = "Сеть",
                    Title = $"Локальный IPv4 адрес на {adapter.Name}",
                    Description = "У активного адаптера только IPv4 адреса 169.254.0.0/16. Это может означать, что DHCP не выдал адрес; связь по IPv6 и намеренная локальная адресация не исключены.",
                    Severity = FindingSeverity.Warning,
                    Confidence = FindingConfidence.Probable,
                    Evidence = [new EvidenceItem("IPv4 адреса", string.Join(", ", ipv4), "NetworkInterface.GetIPProperties.UnicastAddresses")],
                    Recommendation = "Проверьте подключение к роутеру и настройки DHCP. Для подтверждения причины нужны дополнительные сетевые проверки."
                });
        }

        // Entries whose IsEnabled is null are counted along with enabled ones, and the Kind
        // pattern accepts only those three exact strings, so other entry kinds never count.
        var enabled = startupEntries.Where(entry => entry.IsEnabled != false && entry.Kind is "Run" or "Папка автозагрузки" or "Запланированная задача").ToArray();
        // The count is built before the collector check, but only an unavailable startup collector
        // or fewer than 12 matching entries suppresses the finding.
        if (SourceUsable(snapshot, "startup") && enabled.Length >= 12)
            findings.Add(new Finding
            {
                Id = "STARTUP-REVIEW-001",
                Category = "Автозагрузка",
                Title = "Стоит просмотреть список автозагрузки",
                Description = "Найдено не менее 12 включённых или неуточнённых записей Run, Startup-папок и задач при входе/загрузке. Их влияние и фактическая стоимость запуска не измерены; количество не подтверждает медленный запуск.",
                Severity = FindingSeverity.Information,
                Confidence = FindingConfidence.NeedsVerification,
                Evidence = [new EvidenceItem("Количество записей", enabled.Length.ToString(CultureInfo.InvariantCulture), "Run, Startup folders, Task Scheduler")],
                Recommendation = "Просмотрите знакомые приложения и задачи. Системные, защитные и корпоративные записи не отключайте без подтверждённой причины."
            });

        // Depends only on the snapshot flag and ignores collector status, so it is added whenever
        // the snapshot marks the configuration as limited.
        if (snapshot.IsLimitedSupport)
            findings.Add(new Finding
            {
                Id = "SUPPORT-MATRIX-001",
                Category = "Совместимость",
                Title = "Ограниченная поддержка конфигурации",
                Description = "Первая целевая матрица — Windows 11 x64. Версия, редакция или архитектура этой системы требуют отдельной проверки.",
                Severity = FindingSeverity.Information,
                Confidence = FindingConfidence.NeedsVerification,
                Evidence = [new EvidenceItem("ОС", snapshot.OperatingSystem, "Windows Registry / RuntimeInformation"), new EvidenceItem("Архитектура", snapshot.OsArchitecture, "RuntimeInformation.OSArchitecture")],
                Recommendation = "Используйте текущий отчёт как инвентаризацию. Поддержка исправлений на этой конфигурации не заявлена."
            });

        return findings;
    }

    /// <summary>
    /// Returns false only when a capability with that id is explicitly Unavailable, so a collector
    /// with no capability entry, or with any other status, still counts as usable.
    /// </summary>
    private static bool SourceUsable(SystemSnapshot snapshot, string collectorId) =>
        !snapshot.Capabilities.Any(c => c.Id == collectorId && c.Status == CollectorAvailability.Unavailable);
}
