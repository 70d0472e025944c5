namespace Valnetec.Core.Models;

/// <summary>
/// Полный отчет об анализе производительности и изученных аномалиях системы.
/// Включает комбинированные метрики, массивы узких мест и ресурсоемких процессов, а также список рекомендуемых действий.
/// </summary>
public sealed record BenchmarkReport
{
    /// <summary>
    /// Режим работы отчета (TCP-Focus, QoS-Diagnostic, Multi-Core-Starvation, WiFi-Interference, ASPM-Power-Analysis и др.).
    /// </summary>
    public string Mode { get; init; } = "Deep";

    /// <summary>
    /// Время формирования отчета в формате ISO 8601.
    /// </summary>
    public string Timestamp { get; init; } = "";

    /// <summary>
    /// Точное время выполнения в секундах.
    /// </summary>
    public double DurationSeconds { get; init; }

    /// <summary>
    /// Итоговый интегральный балл системы (0–100).
    /// </summary>
    public int OverallScore { get; init; } = 80;

    /// <summary>
    /// Общий итоговый вердикт для быстрой оценки (Optimal / Minor tweaks / Critical issues / Неоптимальная).
    /// </summary>
    public string Verdict { get; init; } = "";

    /// <summary>
    /// Массив найденных узких мест с указанием обнаруженных факторов риска и штрафов.
    /// </summary>
    public IReadOnlyList<BenchmarkWeakSpot> WeakSpots { get; init; } = Array.Empty<BenchmarkWeakSpot>();

    /// <summary>
    /// Список процессов, потенциально вызывающих замедление или занимающих аномально много ресурсов.
    /// </summary>
    public IReadOnlyList<BenchmarkResourceHog> ResourceHogs { get; init; } = Array.Empty<BenchmarkResourceHog>();

    /// <summary>
    /// Список рекомендуемых действий для устранения проблем.
    /// </summary>
    public List<BenchmarkRecommendedAction> RecommendedActions { get; init; } = new();

    /// <summary>
    /// Многомерный словарь с детальными технически параметрами метрик для экспорта и вывода.
    /// </summary>
    public Dictionary<string, object> Metrics { get; init; } = new();
}

// ==========================================
// ЭКЗЕМПЛЯРЫ МОДЕЛЕЙ ДЛЯ BENCHMARKREPORT
// ==========================================

/// <summary>
/// Узкое место системы или сети.
/// </summary>
/// <param name="Category">Категория проблемы (напр. "TCP/WiFi", "PnP/ASPM", "Ресурсы").</param>
/// <param name="Title">Заголовок проблемы.</param>
/// <param name="Problem">Факт найденной аномалии в цифрах (напр. "107 ошибок MAC/PHY за 100с").</param>
/// <param name="Impact">Влияние на производительность системы.</param>
/// <param name="Fix">Инструкции по исправлению.</param>
/// <param name="Score">Итоговый (или базовый) штраф за эту проблему.</param>
public sealed partial record BenchmarkWeakSpot(
    string Category,
    string Title,
    string Problem,
    string Impact,
    string Fix,
    int Score
);

/// <summary>
/// Ресурсоемкий фоновый процесс, тормозящий игровую производительность.
/// </summary>
/// <param name="Name">Имя исполняемого файла процесса.</param>
/// <param name="CpuTotalSec">Нагрузка на ядро CPU в секундах.</param>
/// <param name="RamMb">Потребление памяти в мегабайтах.</param>
public sealed partial record BenchmarkResourceHog(
    string Name,
    double CpuTotalSec,
    int RamMb
);

/// <summary>
/// Рекомендованное действие для оптимизации среды (QoS, TCP Tuning).
/// </summary>
/// <param name="Target">Объект оптимизации.</param>
/// <param name="Action">Конкретное выполняемое предписание.</param>
/// <param name="Details">Технические детали и ссылки для отката.</param>
public sealed record BenchmarkRecommendedAction(
    string Target,
    string Action,
    string Details
);

/// <summary>
/// Структура асинхронного прогресса тестов сетевой конфигурации для UI-слоя.
/// </summary>
/// <param name="StageNumber">Порядковый текущий номер теста (напр. 1/4).</param>
/// <param name="TotalStages">Общее количество тестов в пакете.</param>
/// <param name="StageName">Название тестового этапа.</param>
/// <param name="Percent">Текущий процент выполнения пакета тестов (0–100).</param>
/// <param name="LogMessage">Идентификатор или статус лога.</param>
/// <param name="ElapsedFormatted">Отформатированное время выполнения на старте этапа.</param>
public sealed record BenchmarkProgressStep(
    int StageNumber,
    int TotalStages,
    string StageName,
    int Percent,
    string LogMessage,
    string ElapsedFormatted
);
