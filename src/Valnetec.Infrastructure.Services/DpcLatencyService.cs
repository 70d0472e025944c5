/*
 * Estimates scheduler and interrupt latency by timing many short sleeps with the high-resolution
 * Stopwatch, then adds system-wide DPC and interrupt time shares from performance counters and a
 * list of known driver groups parsed from driverquery output. MeasureDpcLatencyAsync runs these
 * steps in that order on a thread-pool task and rates the result in three bands by peak overshoot.
 * MeasureLatencyAsync reports one progress message and delegates to it. DriverAssistanceService
 * maps a driver entry to vendor and Windows support links.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using Microsoft.Win32;

namespace Valnetec.Infrastructure.Services;

public static class DpcLatencyService
{
    /// <summary>
    /// Largest peak overshoot, in microseconds, of any run so far in this process; each run can
    /// only raise it through Math.Max.
    /// </summary>
    private static double _highestMeasuredPeak;

    /// <summary>
    /// Measures how far each of sampleCount sleeps of intervalMs overshoots. The run takes at least
    /// sampleCount × intervalMs plus the 50 ms counter window, so the default 300 × 1 ms takes about
    /// 0.35 s or more.
    /// </summary>
    public static async Task<DpcLatencySnapshot> MeasureDpcLatencyAsync(int sampleCount = 300, CancellationToken cancellationToken = default, int intervalMs = 1)
    {
        // Task.Run keeps the blocking Thread.Sleep loop off the caller's thread; if the token is
        // already cancelled, the task is cancelled before the loop starts.
        return await Task.Run(async () =>
        {
            // A negative sampleCount throws here as an invalid list capacity; zero gives an empty
            // list and all-zero statistics.
            var samples = new System.Collections.Generic.List<double>(sampleCount);
            long stopwatchFreq = Stopwatch.Frequency;

            for (int i = 0; i < sampleCount; i++)
            {
                // Cancellation is checked once per sample, so a request is seen within about one
                // sleep.
                cancellationToken.ThrowIfCancellationRequested();
                // Замер задержки пробуждения потока по таймеру QPC
                long t0 = Stopwatch.GetTimestamp();
                
                // Запрос паузы intervalMs мс
                Thread.Sleep(intervalMs);
                
                long t1 = Stopwatch.GetTimestamp();
                
                // Example: at 10,000,000 ticks per second, a 15,000-tick gap is 15,000 × 1,000,000
                // / 10,000,000 = 1,500 µs, which leaves 500 µs of latency for a 1 ms interval.
                double elapsedMicroseconds = ((t1 - t0) * 1000000.0) / stopwatchFreq;
                
                // Базовый отрезок intervalMs мс = intervalMs × 1000 мкс. Реальное отклонение планировщика ядра:
                double latencyMicros = elapsedMicroseconds - intervalMs * 1000.0;
                // A wake-up at or before the interval's end counts as 0 instead of a negative value, so
                // it cannot pull the average down.
                if (latencyMicros < 0) latencyMicros = 0;
                samples.Add(latencyMicros);
            }

            // The count checks keep Max and Average from throwing on an empty sequence when
            // sampleCount is 0.
            double peak = samples.Count > 0 ? samples.Max() : 0;
            double avg = samples.Count > 0 ? samples.Average() : 0;
            // Current is the mean of the last 10 samples, or of all samples when fewer than 10
            // were taken.
            double current = samples.Count > 0 ? samples.TakeLast(10).Average() : 0;

            _highestMeasuredPeak = Math.Max(_highestMeasuredPeak, peak);

            // Снимаем реальную загрузку системных прерываний DPC/ISR
            double? dpcTime = null;
            double? interruptTime = null;
            // Any counter failure, such as a missing category or no access, leaves both shares
            // unmeasured (null).
            try
            {
                // The _Total instance sums all processors, so both shares are system-wide rather
                // than per core.
                using var dpcCounter = new PerformanceCounter("Processor", "% DPC Time", "_Total");
                using var intrCounter = new PerformanceCounter("Processor", "% Interrupt Time", "_Total");
                // A rate counter's first NextValue only sets a baseline and returns 0, so these
                // reads prime the counters, and the real values come from the second reads after
                // the 50 ms wait.
                dpcCounter.NextValue();
                intrCounter.NextValue();
                // Cancellation during this wait throws inside the try and is caught like any
                // counter error, which leaves both shares null.
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                dpcTime = Math.Round(dpcCounter.NextValue(), 2);
                interruptTime = Math.Round(intrCounter.NextValue(), 2);
            }
            catch { /* Perf counters may be restricted */ }

            // Поиск известных драйверов-виновников в списке драйверов: StorNVMe, NDIS, AMD/NVIDIA GPU Drivers
            var driversDetected = await ScanKnownCulpritDriversAsync(cancellationToken).ConfigureAwait(false);

            string rating;
            string badgeColor;
            string verdict;

            // Bands compare the unrounded peak strictly: 449.9 µs rates ideal, exactly 450 µs
            // rates moderate and exactly 1000 µs rates critical. The verdict prints the peak
            // rounded to whole microseconds.
            if (peak < 450)
            {
                rating = "Идеально (0–450 мкс)";
                badgeColor = "#2B8A3E";
                verdict = $"Максимальная задержка {peak:0} мкс. ПК идеально настроен для соревновательного киберспорта: нулевой Input Lag, мышь отзывчива, микрофризы ядра отсутствуют.";
            }
            else if (peak < 1000)
            {
                rating = "Умеренно (450–1000 мкс)";
                badgeColor = "#E67700";
                verdict = $"Задержка прерываний {peak:0} мкс. Допустимо для большинства игр, но при резких тиках возможны кратковременные колебания Frame Time.";
            }
            else
            {
                rating = "Критично (> 1000 мкс)";
                badgeColor = "#C92A2A";
                verdict = $"Обнаружен всплеск задержки прерываний {peak:0} мкс! Это вызывает плавание курсора мыши (Input Lag), просадки 1% Low FPS и треск звука.";
            }

            // Timestamp is taken after sampling, the counter window and the driver scan. The three
            // latency figures are rounded to 0.1 µs.
            return new DpcLatencySnapshot
            {
                Timestamp = DateTimeOffset.Now,
                CurrentLatencyUs = Math.Round(current, 1),
                PeakLatencyUs = Math.Round(peak, 1),
                AverageLatencyUs = Math.Round(avg, 1),
                SampleCount = sampleCount,
                Rating = rating,
                StatusBadgeColor = badgeColor,
                Verdict = verdict,
                DpcPercentTime = dpcTime,
                InterruptPercentTime = interruptTime,
                CulpritDriversDetected = driversDetected
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs driverquery with CSV output and no header row, then matches each lowercased line,
    /// across all its columns, against five driver groups. A group is added at most once, checked
    /// by looking for part of its label among entries already listed. The continue statements stop
    /// a line after its first match.
    /// </summary>
    private static async Task<System.Collections.Generic.IReadOnlyList<string>> ScanKnownCulpritDriversAsync(CancellationToken ct)
    {
        var list = new System.Collections.Generic.List<string>();
        // Any failure starting or reading driverquery is swallowed, including cancellation, and
        // the drivers matched so far, possibly none, are returned.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "driverquery.exe",
                Arguments = "/fo csv /nh",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            // Process.Start can return null, and the list then stays empty.
            using var p = Process.Start(psi);
            if (p != null)
            {
                // Output is read to the end before waiting for exit, so the child cannot block on
                // a full output pipe while this code waits for it.
                string output = await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
                await p.WaitForExitAsync(ct).ConfigureAwait(false);
                foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    string l = line.ToLowerInvariant();
                    if (l.Contains("nvlddmkm") && !list.Any(x => x.Contains("nvlddmkm"))) { list.Add("nvlddmkm.sys (NVIDIA Display Driver — основной обработчик графики и буферов)"); continue; }
                    if (l.Contains("amdkmdag") && !list.Any(x => x.Contains("amdkmdag"))) { list.Add("amdkmdag.sys (AMD Radeon Graphics Driver)"); continue; }
                    if ((l.Contains("ndis") || l.Contains("e1d") || l.Contains("rt640")) && !list.Any(x => x.Contains("Сетевой драйвер"))) { list.Add("ndis.sys / Сетевой драйвер LAN (обработка пакетов сетевой карты)"); continue; }
                    if ((l.Contains("stornvme") || l.Contains("iastor")) && !list.Any(x => x.Contains("stornvme"))) { list.Add("stornvme.sys (Microsoft Standard NVMe Storage Controller Driver)"); continue; }
                    if (l.Contains("acpi") && !list.Any(x => x.Contains("ACPI"))) list.Add("ACPI.sys (Управление питанием и состояниями процессора C-States)");
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// The inner method takes the token before intervalMs, so the positional arguments follow that
    /// order.
    /// </summary>
    public static async Task<DpcLatencySnapshot> MeasureLatencyAsync(int sampleCount = 300, int intervalMs = 1, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report($"Выполняется {sampleCount} калиброванных замеров таймера ядра QPC…");
        return await MeasureDpcLatencyAsync(sampleCount, cancellationToken, intervalMs);
    }
}

/// <summary>
/// Picks at most one vendor link, by the first check that matches in a fixed order on the PCI
/// vendor ID in DeviceId or a case-insensitive vendor name in the manufacturer, provider and device
/// text. It then always adds a Windows Device Manager rollback link, so each result holds one or
/// two links.
/// </summary>
public sealed class DriverAssistanceService : IDriverAssistanceService
{
    public DriverSupportResult GetSupport(DriverEntry driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        var text = $"{driver.Manufacturer} {driver.ProviderName} {driver.DeviceName}";
        var links = new System.Collections.Generic.List<DriverSupportLink>();
        if (driver.DeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase) || text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) links.Add(new("NVIDIA", "Официальный подбор драйвера NVIDIA", "https://www.nvidia.com/en-us/drivers/", $"Выберите {driver.DeviceName}, Windows и нужную ветку драйвера. Установленная версия: {driver.DriverVersion}."));
        else if (driver.DeviceId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase) || driver.DeviceId.Contains("VEN_1022", StringComparison.OrdinalIgnoreCase) || text.Contains("AMD", StringComparison.OrdinalIgnoreCase) || text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)) links.Add(new("AMD", "Официальная поддержка AMD", "https://www.amd.com/en/support/download/drivers.html", "Сверьте поддержку устройства " + driver.DeviceName + " и ОС; драйверы GPU и чипсета — разные пакеты."));
        else if (driver.DeviceId.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase) || text.Contains("Intel", StringComparison.OrdinalIgnoreCase)) links.Add(new("Intel", "Официальный центр загрузок Intel", "https://www.intel.com/content/www/us/en/download-center/home.html", "Сверьте точную модель " + driver.DeviceName + "; для ноутбука приоритет может иметь пакет производителя ПК."));
        else if (text.Contains("Realtek", StringComparison.OrdinalIgnoreCase)) links.Add(new("Realtek", "Официальные загрузки Realtek", "https://www.realtek.com/Download/Index", "Для аудио и сетевых устройств сначала сверяйте драйвер с сайтом производителя материнской платы или ноутбука."));
        // This link is added unconditionally, so it always comes last, even when no vendor
        // matched.
        links.Add(new("Microsoft", "Обновление и откат драйвера Windows", "https://support.microsoft.com/en-us/windows/update-drivers-through-device-manager-in-windows-ec62f46c-ff14-c91d-eead-d7126dc1f7b6", "В Диспетчере устройств: устройство → Свойства → Драйвер → Откатить. Доступность определяет Windows по сохранённому предыдущему пакету."));
        // DeviceId and InfName are passed through from the input; Detail is fixed text naming the
        // data source.
        return new()
        {
            Links = links,
            DeviceId = driver.DeviceId,
            InfName = driver.InfName,
            Detail = "Источник установленного пакета: Win32_PnPSignedDriver. Дата не используется для вывода об актуальности. По ссылке нужно сверить модель, ОС и release notes. Автоматическое обновление и гарантированный откат без проверенного пакета не заявляются."
        };
    }
}
