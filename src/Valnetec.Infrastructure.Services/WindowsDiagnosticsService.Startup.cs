/*
 * Builds an inventory of what Windows starts at boot or logon from five sources: the registry Run
 * and RunOnce keys, the per-user and common Startup folders, services set to start automatically,
 * WMI startup commands with permanent WMI subscriptions, and Task Scheduler tasks that have boot
 * or logon triggers. Each collector returns a StartupSourceCollection that pairs its StartupEntry
 * list with a CollectorStatus. The status is Available when every read succeeded and is otherwise
 * Limited or Unavailable, by rules that differ per collector. Shared helpers fill publisher and
 * approval fields: DescribeStartupCommand finds a fully qualified local .exe through
 * ExtractLocalExecutable and reads its CompanyName, and ReadStartupApproval reads Explorer's
 * StartupApproved values. Fixed caps bound the work: 500 files per folder, 500 subscriptions, 2000
 * task entries, 8 seconds and a folder depth of 12. Every loop checks the cancellation token, and
 * no catch filter here accepts cancellation exceptions.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// Visits every hive, view and bucket combination, which is 8 reads on a 64-bit OS (2 hives × 2
    /// views × 2 buckets) and 4 on a 32-bit OS. Registry keys are opened read-only. A combination
    /// that throws an access or IO error adds one to the failure count, and the remaining
    /// combinations are still read.
    /// </summary>
    private static StartupSourceCollection CollectRegistryStartup(CancellationToken ct)
    {
        var entries = new List<StartupEntry>();
        var failedRegistryReads = 0;
        // IsRunOnce selects the one-time trigger text and skips the approval lookup, because
        // RunOnce entries are always reported as enabled.
        var buckets = new[] { (Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", Name: "Run", IsRunOnce: false), (Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", Name: "RunOnce", IsRunOnce: true) };
        // On a 64-bit OS both views are read, so entries that the 32-bit registry view redirects
        // elsewhere are also found. A 32-bit OS has only the 32-bit view.
        var views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in views)
                foreach (var bucket in buckets)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Each combination opens and disposes its own base key, so an exception in
                        // one combination leaves no key open for the next.
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                        using var key = baseKey.OpenSubKey(bucket.Path, false);
                        // A missing Run or RunOnce key means there are no entries. It is not
                        // counted as a failed read.
                        if (key is null) continue;
                        foreach (var valueName in key.GetValueNames())
                        {
                            ct.ThrowIfCancellationRequested();
                            // DoNotExpandEnvironmentNames keeps an expandable string exactly as
                            // stored, so Command shows the raw text. ExtractLocalExecutable
                            // expands it later only to locate the file. Values that are not
                            // strings, such as binary, DWORD or multi-string values, are skipped.
                            if (key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) continue;
                            var (publisher, publisherDetail) = DescribeStartupCommand(command);
                            // Approval of a machine-wide Run entry seen in the 32-bit view is kept
                            // in the native view's separate Run32 bucket.
                            var enabled = bucket.IsRunOnce ? true : hive == RegistryHive.LocalMachine && view == RegistryView.Registry32 && Environment.Is64BitOperatingSystem
                                ? ReadStartupApproval(hive, RegistryView.Registry64, "Run32", valueName)
                                : ReadStartupApproval(hive, view, bucket.Name, valueName);
                            // The current-user hive is labelled per-user scope and the machine
                            // hive is labelled all-users scope.
                            var scope = hive == RegistryHive.CurrentUser ? "Текущий пользователь" : "Все пользователи";
                            // The unnamed default value gets a placeholder name. Location reads,
                            // for example, "LocalMachine (32
                            // бит)\SOFTWARE\Microsoft\Windows\CurrentVersion\Run". When approval
                            // is unknown (null), Detail gets a prefix saying the StartupApproved
                            // format was not supported.
                            entries.Add(new StartupEntry
                            {
                                Name = string.IsNullOrWhiteSpace(valueName) ? "(по умолчанию)" : valueName,
                                Command = command,
                                Scope = scope,
                                Location = $"{hive} ({(view == RegistryView.Registry64 ? "64" : "32")} бит)\\{bucket.Path}",
                                IsEnabled = enabled,
                                Publisher = publisher,
                                Kind = "Run",
                                Trigger = bucket.IsRunOnce ? "При следующем входе, однократно" : "При входе пользователя",
                                Detail = enabled is null ? $"Windows вернул неподдерживаемый формат StartupApproved; включение не определяется. {publisherDetail}" : publisherDetail,
                                Impact = "Не измерено: наличие записи не доказывает влияние на время загрузки."
                            });
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                        // Entries added from this combination before the exception are kept. Only
                        // the rest of this combination's values are lost.
                        failedRegistryReads++;
                    }
                }
        // Status is Available with zero failures. Otherwise it is Limited if anything was
        // collected, else Unavailable. For example, 2 failed combinations with 5 entries give
        // Limited, and 2 failures with 0 entries give Unavailable.
        return new StartupSourceCollection(entries, new CollectorStatus(
            "startup-registry",
            "Run и RunOnce",
            failedRegistryReads == 0 ? CollectorAvailability.Available : entries.Count > 0 ? CollectorAvailability.Limited : CollectorAvailability.Unavailable,
            failedRegistryReads == 0 ? "Прочитаны Run и RunOnce HKCU/HKLM в доступных 32/64-битных представлениях. Для Run учтён StartupApproved, если Windows его предоставил." : "Часть ключей Run/RunOnce недоступна; доступные записи сохранены."));
    }

    /// <summary>
    /// Scans the current user's and the common Startup folder, up to 500 files each. The folder's
    /// hive chooses where its StartupFolder approval is read: the current-user hive for the
    /// per-user folder and the machine hive for the common folder. Files are only read; shortcuts
    /// are resolved by ActionShortcutReader, not run.
    /// </summary>
    private static StartupSourceCollection CollectStartupFolders(CancellationToken ct)
    {
        var entries = new List<StartupEntry>();
        var failedFolderReads = 0;
        var folders = new[] { (Path: Environment.GetFolderPath(Environment.SpecialFolder.Startup), Scope: "Текущий пользователь", Hive: RegistryHive.CurrentUser), (Path: Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Scope: "Все пользователи", Hive: RegistryHive.LocalMachine) };
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            // GetFolderPath can return an empty string when the folder is not defined. An empty or
            // missing folder is skipped without counting as a failure.
            if (string.IsNullOrWhiteSpace(folder.Path) || !Directory.Exists(folder.Path)) continue;
            try
            {
                var scanned = 0;
                // Take(500) caps enumeration per folder. scanned counts every file enumerated,
                // including the skipped desktop.ini, so it shows whether the cap was reached.
                foreach (var file in Directory.EnumerateFiles(folder.Path).Take(500))
                {
                    ct.ThrowIfCancellationRequested();
                    scanned++;
                    var name = Path.GetFileName(file);
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // Returns the shortcut target for .lnk files, the path itself for .exe files
                    // and null otherwise. A null result falls back to the file path for Command
                    // and for the publisher lookup.
                    var resolved = TryReadStartupFolderTarget(file);
                    var (publisher, publisherDetail) = DescribeStartupCommand(resolved ?? file);
                    // Approval is read from the StartupFolder key of the folder's own hive, the
                    // machine hive for the common folder, and only in the native registry view.
                    var enabled = ReadStartupApproval(folder.Hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32, "StartupFolder", name);
                    // When the path fails the safe-tree check, Detail gets the inventory-only
                    // message whatever the approval or publisher result.
                    var safeTree = ActionSafePaths.IsSafeTree(file);
                    entries.Add(new StartupEntry {
                        Name = name,
                        Command = resolved ?? file,
                        Scope = folder.Scope,
                        Location = folder.Path,
                        IsEnabled = enabled,
                        Publisher = publisher,
                        Kind = "Папка автозагрузки",
                        Trigger = "При входе пользователя",
                        Detail = safeTree ? enabled is null ? $"Windows вернул неподдерживаемый формат StartupApproved; включение не определяется. {publisherDetail}" : publisherDetail : "Путь содержит ссылку или недоступен для безопасной проверки; показан только как инвентаризация.",
                        Impact = "Не измерено: наличие ярлыка или файла не доказывает влияние на время загрузки."
                    });
                }
                // Reaching the cap marks the folder as truncated. It counts as a failure, so the
                // status turns Limited even though no read threw.
                if (scanned >= 500) failedFolderReads++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An exception partway through enumeration keeps the entries already added from
                // this folder and moves on to the next folder.
                failedFolderReads++;
            }
        }
        return new StartupSourceCollection(entries, new CollectorStatus(
            "startup-folders",
            "Папки Startup",
            failedFolderReads == 0 ? CollectorAvailability.Available : entries.Count > 0 ? CollectorAvailability.Limited : CollectorAvailability.Unavailable,
            failedFolderReads == 0 ? "Прочитаны папки Startup текущего пользователя и всех пользователей. Ярлыки не запускаются и не разрешаются через Shell." : "Часть папок Startup недоступна или список ограничен 500 файлами на папку."));
    }

    /// <summary>
    /// Runs one WMI query for services whose StartMode is Auto. Each service becomes an entry that
    /// is always enabled and always marked managed or protected. Its trigger text depends on the
    /// service's DelayedAutostart registry value.
    /// </summary>
    private static async Task<StartupSourceCollection> CollectAutomaticServicesAsync(CancellationToken ct)
    {
        try
        {
            var results = await QueryWmiAsync("SELECT Name,DisplayName,StartMode,State,PathName,StartName FROM Win32_Service WHERE StartMode = 'Auto'", ct: ct).ConfigureAwait(false);
            var entries = new List<StartupEntry>();
            foreach (var service in results)
            {
                ct.ThrowIfCancellationRequested();
                var name = Text(service, "Name", "Не определено");
                // An empty PathName gives an empty command. DescribeStartupCommand then returns no
                // publisher and its "executable not extracted" detail.
                var command = Text(service, "PathName", "");
                var (publisher, commandDetail) = DescribeStartupCommand(command);
                // Only a true result gives the delayed trigger text. Both false and unknown (null)
                // give the plain automatic trigger text.
                var delayedAutoStart = ReadDelayedAutoStart(name);
                var state = Text(service, "State", "Не определено");
                entries.Add(new StartupEntry {
                    Name = Text(service, "DisplayName", name),
                    Command = command,
                    Scope = "Система",
                    Location = $"Win32_Service/{name}",
                    IsEnabled = true,
                    Publisher = publisher,
                    Kind = "Служба Windows",
                    Trigger = delayedAutoStart == true ? "Автоматически, отложенный запуск" : "Автоматически",
                    Detail = $"Состояние сейчас: {state}. {commandDetail}",
                    IsManagedOrProtected = true,
                    Impact = "Не измерено: автоматический запуск службы не означает, что она замедляет вход пользователя."
                });
            }
            // Available whenever the query returned, whatever the number of rows.
            return new StartupSourceCollection(entries, new CollectorStatus("startup-services", "Автоматические службы", CollectorAvailability.Available, "Win32_Service: службы с StartMode=Auto. Службы инвентаризируются и не отключаются VALNETEC."));
        }
        catch (Exception exception) when (IsCollectorFailure(exception))
        {
            // The entries list lives inside the try, so a failure accepted by IsCollectorFailure
            // drops any rows already mapped and reports an empty list.
            return new StartupSourceCollection(Array.Empty<StartupEntry>(), new CollectorStatus("startup-services", "Автоматические службы", CollectorAvailability.Unavailable, "Win32_Service недоступен или не завершился; автоматические службы не перечислены."));
        }
    }

    /// <summary>
    /// Runs two independent WMI queries and records each one's success in its own flag. A failure
    /// in one query does not stop the other, and entries from both go into one list.
    /// </summary>
    private static async Task<StartupSourceCollection> CollectWmiAutostartAsync(CancellationToken ct)
    {
        var entries = new List<StartupEntry>();
        var startupCommandsSucceeded = false;
        var subscriptionsSucceeded = false;
        try
        {
            var commands = await QueryWmiAsync("SELECT Name,Command,Location,User FROM Win32_StartupCommand", ct: ct).ConfigureAwait(false);
            // The flag is set as soon as the query returns, before its rows are mapped.
            startupCommandsSucceeded = true;
            foreach (var item in commands)
            {
                ct.ThrowIfCancellationRequested();
                var command = Text(item, "Command", "");
                var (publisher, commandDetail) = DescribeStartupCommand(command);
                entries.Add(new StartupEntry {
                    Name = Text(item, "Name", "WMI startup command"),
                    Command = command,
                    Scope = Text(item, "User", "Не определено"),
                    Location = Text(item, "Location", "Win32_StartupCommand"),
                    Publisher = publisher,
                    Kind = "WMI inventory",
                    Trigger = "Определяется Windows",
                    Detail = commandDetail,
                    Impact = "Не измерено: WMI-инвентарь не сообщает фактическую стоимость запуска."
                });
            }
        }
        catch (Exception exception) when (IsCollectorFailure(exception)) { }

        // Runs whatever the first query's outcome. The first query's failure shows only in its
        // flag, and the entries it already added stay.
        try
        {
            // The third argument selects the root\subscription namespace in place of the default
            // used by the first query.
            var subscriptions = await QueryWmiAsync("SELECT Filter,Consumer FROM __FilterToConsumerBinding", ct, "root\\subscription").ConfigureAwait(false);
            subscriptionsSucceeded = true;
            // Only the first 500 bindings become entries. The full Count is checked afterwards to
            // decide whether to add a marker entry.
            foreach (var item in subscriptions.Take(500))
            {
                ct.ThrowIfCancellationRequested();
                // Filter and consumer references are cut to 320 characters so a long reference
                // cannot inflate Detail.
                var filter = Truncate(Text(item, "Filter", "Не определено"), 320);
                var consumer = Truncate(Text(item, "Consumer", "Не определено"), 320);
                entries.Add(new StartupEntry
                {
                    Name = "Постоянная подписка WMI",
                    Command = "Команда не раскрыта в обзорной инвентаризации",
                    Scope = "Система",
                    Location = "root\\subscription/__FilterToConsumerBinding",
                    Kind = "WMI постоянная подписка",
                    Trigger = "Событие WMI; не обязательно при загрузке",
                    Detail = $"Фильтр: {filter} | потребитель: {consumer}",
                    IsManagedOrProtected = true,
                    Impact = "Не измерено: подписка может не запускаться во время входа пользователя."
                });
            }
            // One extra marker entry says the list was capped. It has no command or trigger.
            if (subscriptions.Count > 500) entries.Add(new StartupEntry { Name = "Постоянные подписки WMI", Location = "root\\subscription", Kind = "WMI постоянная подписка", Detail = "Список ограничен 500 записями." });
        }
        catch (Exception exception) when (IsCollectorFailure(exception)) { }

        // Both queries succeeding gives Available, exactly one gives Limited and neither gives
        // Unavailable. For example, a failed subscription query after a successful startup-command
        // query gives Limited.
        var availability = startupCommandsSucceeded && subscriptionsSucceeded ? CollectorAvailability.Available : startupCommandsSucceeded || subscriptionsSucceeded ? CollectorAvailability.Limited : CollectorAvailability.Unavailable;
        var detail = availability switch
        {
            CollectorAvailability.Available => "Win32_StartupCommand и root\\subscription: постоянные WMI-подписки. Содержимое скриптов и команд потребителей не читается.",
            CollectorAvailability.Limited => "Доступен только один из WMI-провайдеров автозагрузки; недоступные объекты не считаются отсутствующими.",
            _ => "WMI-провайдеры Win32_StartupCommand и root\\subscription недоступны или не завершились."
        };
        return new StartupSourceCollection(entries, new CollectorStatus("startup-wmi", "WMI автозапуск", availability, detail));
    }

    /// <summary>
    /// Binds late to the Task Scheduler COM service and walks folders breadth-first from the root.
    /// Each folder's tasks, hidden ones included, go through ReadStartupTask. The walk stops at
    /// 2000 collected entries or after 8 seconds. Only tasks with boot or logon triggers count
    /// toward the 2000, so more tasks than that can be scanned. Every COM object obtained is passed
    /// to ReleaseCom in a finally block.
    /// </summary>
    private static StartupSourceCollection CollectScheduledTasks(CancellationToken ct)
    {
        var entries = new List<StartupEntry>();
        var scanWatch = Stopwatch.StartNew();
        var limitReached = false;
        var folderLimitReached = false;
        var taskReadFailed = false;
        // Declared outside the try so the outer finally can release the service on every path,
        // including early returns.
        object? service = null;
        try
        {
            // With throwOnError false, a ProgID that is not registered returns null instead of
            // throwing. The collector then reports Unavailable.
            var serviceType = Type.GetTypeFromProgID("Schedule.Service", false);
            if (serviceType is null) return new StartupSourceCollection(Array.Empty<StartupEntry>(), new CollectorStatus("startup-tasks", "Задачи при загрузке и входе", CollectorAvailability.Unavailable, "COM-интерфейс Планировщика заданий Windows не зарегистрирован."));
            service = Activator.CreateInstance(serviceType) ?? throw new InvalidOperationException("Не удалось создать COM-интерфейс Планировщика заданий.");
            // Connect with all four arguments missing connects to the local scheduler with the
            // caller's own credentials.
            InvokeComVoid(service, "Connect", Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // The folder queue drives the breadth-first walk. Subfolders are appended after the
            // current folder's tasks are read.
            var folders = new Queue<string>();
            folders.Enqueue("\\");
            // Depth is measured as the number of backslashes in a folder path. For example,
            // "\Microsoft\Windows\Defrag" has 3.
            const int maximumFolderDepth = 12;
            while (folders.Count > 0 && entries.Count < 2000 && scanWatch.Elapsed < TimeSpan.FromSeconds(8))
            {
                ct.ThrowIfCancellationRequested();
                var folderPath = folders.Dequeue();
                object? folder = null;
                try
                {
                    folder = InvokeCom(service, "GetFolder", folderPath);
                    object? tasks = null;
                    try
                    {
                        // The flag value 1 asks GetTasks to include hidden tasks.
                        tasks = InvokeCom(folder, "GetTasks", 1);
                        var count = ComInt(tasks, "Count") ?? 0;
                        // Scheduler collections are 1-based. The budget is rechecked per task, so
                        // a very large folder can stop partway through.
                        for (var index = 1; index <= count && entries.Count < 2000 && scanWatch.Elapsed < TimeSpan.FromSeconds(8); index++)
                        {
                            ct.ThrowIfCancellationRequested();
                            object? task = null;
                            try
                            {
                                task = GetComProperty(tasks, "Item", index);
                                if (task is null) continue;
                                // A null result means the task has no boot or logon trigger. It is
                                // skipped and does not count against the entry cap.
                                var entry = ReadStartupTask(task);
                                if (entry is not null) entries.Add(entry);
                            }
                            catch (Exception exception) when (IsComReadFailure(exception))
                            {
                                // A failure on one task marks the result as partial, and the loop
                                // continues with the next index.
                                taskReadFailed = true;
                            }
                            finally { ReleaseCom(task); }
                        }
                    }
                    finally { ReleaseCom(tasks); }

                    object? subfolders = null;
                    try
                    {
                        // Subfolders are listed even when the task budget ran out inside this
                        // folder. The outer loop condition then stops before they are visited, and
                        // they are reported as unvisited.
                        subfolders = InvokeCom(folder, "GetFolders", 0);
                        var count = ComInt(subfolders, "Count") ?? 0;
                        for (var index = 1; index <= count; index++)
                        {
                            object? subfolder = null;
                            try
                            {
                                subfolder = GetComProperty(subfolders, "Item", index);
                                var subfolderPath = ComString(subfolder, "Path");
                                if (!string.IsNullOrWhiteSpace(subfolderPath))
                                {
                                    // A path with up to 12 backslashes is queued. A deeper path is
                                    // dropped and flagged, so its whole subtree is absent from the
                                    // inventory.
                                    if (subfolderPath.Count(static character => character == '\\') <= maximumFolderDepth) folders.Enqueue(subfolderPath);
                                    else folderLimitReached = true;
                                }
                            }
                            catch (Exception exception) when (IsComReadFailure(exception))
                            {
                                taskReadFailed = true;
                            }
                            finally { ReleaseCom(subfolder); }
                        }
                    }
                    finally { ReleaseCom(subfolders); }
                }
                catch (Exception exception) when (IsComReadFailure(exception))
                {
                    // GetFolder or GetTasks failures land here, because their inner try blocks
                    // have only finally clauses. Both this folder's tasks and its subfolders are
                    // then skipped.
                    taskReadFailed = true;
                }
                finally { ReleaseCom(folder); }
            }

            // Any folder left in the queue, a full entry cap, an exhausted time budget or a
            // dropped deep folder means coverage is incomplete.
            limitReached = folders.Count > 0 || entries.Count >= 2000 || scanWatch.Elapsed >= TimeSpan.FromSeconds(8) || folderLimitReached;
            // When a limit was hit, the depth message takes priority over the cap message. A read
            // failure is reported only when no limit was hit. The full-coverage message appears
            // only when neither happened.
            return new StartupSourceCollection(entries, new CollectorStatus("startup-tasks", "Задачи при загрузке и входе", limitReached || taskReadFailed ? CollectorAvailability.Limited : CollectorAvailability.Available, limitReached ? folderLimitReached ? "Планировщик заданий: часть папок глубже 12 уровней пропущена; покрытие неполное. Показаны только прочитанные задачи с триггером загрузки или входа." : "Планировщик заданий: список ограничен 2 000 задачами или 8 секундами. Показаны только задачи с триггером загрузки или входа." : taskReadFailed ? "Часть папок, задач или их метаданных Планировщика заданий недоступна. Показаны только прочитанные задачи с триггером загрузки или входа." : "Планировщик заданий: прочитаны задачи с триггером загрузки или входа, включая скрытые. Задачи не запускаются и не изменяются."));
        }
        catch (Exception exception) when (IsComReadFailure(exception))
        {
            // Reached when creating or connecting to the service fails, including the
            // InvalidOperationException thrown for a null instance. Entries gathered before the
            // failure are kept and decide between Limited and Unavailable.
            return new StartupSourceCollection(entries, new CollectorStatus("startup-tasks", "Задачи при загрузке и входе", entries.Count > 0 ? CollectorAvailability.Limited : CollectorAvailability.Unavailable, entries.Count > 0 ? "Часть Планировщика заданий недоступна; доступные задачи сохранены." : "Планировщик заданий недоступен или не разрешил чтение задач."));
        }
        finally { ReleaseCom(service); }
    }

    /// <summary>
    /// Returns null unless at least one trigger has type 8 (labelled boot) or type 9 (labelled
    /// logon), and only then reads the actions, path, enabled state and author. A missing
    /// definition or trigger list throws InvalidOperationException. IsComReadFailure accepts that
    /// exception, so the caller records it as a task read failure.
    /// </summary>
    private static StartupEntry? ReadStartupTask(object task)
    {
        object? definition = null;
        object? triggers = null;
        object? actions = null;
        try
        {
            definition = GetComProperty(task, "Definition") ?? throw new InvalidOperationException("Задача не вернула определение.");
            triggers = GetComProperty(definition, "Triggers") ?? throw new InvalidOperationException("Задача не вернула триггеры.");
            var labels = new List<string>();
            var triggerCount = ComInt(triggers, "Count") ?? 0;
            for (var index = 1; index <= triggerCount; index++)
            {
                object? trigger = null;
                try
                {
                    trigger = GetComProperty(triggers, "Item", index);
                    // A null Type from ComInt, and any other trigger type, adds no label.
                    switch (ComInt(trigger, "Type"))
                    {
                        case 8: labels.Add("При загрузке"); break;
                        case 9: labels.Add("При входе"); break;
                    }
                }
                finally { ReleaseCom(trigger); }
            }
            // Returning here leaves actions null. The finally block still releases the definition
            // and triggers.
            if (labels.Count == 0) return null;
            actions = GetComProperty(definition, "Actions");
            // For example, an exec action gives "C:\Tools\sync.exe /quiet". That string becomes
            // Command and is also parsed for the publisher detail.
            var command = DescribeTaskActions(actions);
            var path = ComString(task, "Path") ?? "Задача без пути";
            // A null result from ComBool leaves IsEnabled unknown.
            var enabled = ComBool(task, "Enabled");
            object? registrationInfo = null;
            // Declared outside the try so it is still in scope after the finally releases the
            // registration info.
            string? author;
            try
            {
                registrationInfo = GetComProperty(definition, "RegistrationInfo");
                author = ComString(registrationInfo, "Author");
            }
            finally { ReleaseCom(registrationInfo); }
            // Only the detail text is used. Tasks get no Publisher value, and any recorded author
            // is placed in Detail.
            var publisherDetail = DescribeStartupCommand(command).Detail;
            return new StartupEntry
            {
                Name = path,
                Command = command,
                Scope = "Система или зарегистрированный пользователь",
                Location = $"Планировщик заданий: {path}",
                IsEnabled = enabled,
                Kind = "Запланированная задача",
                Trigger = string.Join(", ", labels.Distinct(StringComparer.Ordinal)),
                Detail = string.IsNullOrWhiteSpace(author) ? publisherDetail : $"Автор: {author}. {publisherDetail}",
                IsManagedOrProtected = path.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase),
                Impact = "Не измерено: триггер указывает на момент запуска, но не на длительность или использование ресурсов."
            };
        }
        finally
        {
            // Releases in the reverse order of acquisition. A null that was never obtained is
            // passed the same way.
            ReleaseCom(actions);
            ReleaseCom(triggers);
            ReleaseCom(definition);
        }
    }

    /// <summary>
    /// Describes at most the first three actions, joined with "; ". Only type 0, the exec action,
    /// is shown as an executable path with its arguments. Other types are shown by their number,
    /// and a null type is shown as unknown.
    /// </summary>
    private static string DescribeTaskActions(object? actions)
    {
        if (actions is null) return "Действие задачи не прочитано";
        var descriptions = new List<string>();
        var count = ComInt(actions, "Count") ?? 0;
        // With 5 actions, Math.Min limits the loop to indexes 1 to 3. A null Count is treated as 0
        // and leads to the "no executable action" text.
        for (var index = 1; index <= Math.Min(count, 3); index++)
        {
            object? action = null;
            try
            {
                action = GetComProperty(actions, "Item", index);
                var type = ComInt(action, "Type");
                if (type == 0)
                {
                    var executable = ComString(action, "Path") ?? "(EXE не указан)";
                    var arguments = ComString(action, "Arguments");
                    // Arguments are appended after a single space only when they are not blank.
                    // For example, "C:\a.exe" and "-x" give "C:\a.exe -x".
                    descriptions.Add(string.IsNullOrWhiteSpace(arguments) ? executable : executable + " " + arguments);
                }
                else descriptions.Add(type is null ? "Действие неизвестного типа" : $"Действие Планировщика, тип {type}");
            }
            catch (Exception exception) when (IsComReadFailure(exception))
            {
                // A failure on one action adds a placeholder and the remaining actions are still
                // described.
                descriptions.Add("Действие недоступно");
            }
            finally { ReleaseCom(action); }
        }
        return descriptions.Count == 0 ? "У задачи нет исполняемого действия" : string.Join("; ", descriptions);
    }

    /// <summary>
    /// Returns true when no StartupApproved key exists or the value name is absent, because absence
    /// is treated as enabled. It returns null when the value is not exactly 12 bytes with bytes 1
    /// to 3 zero, and on access errors. Otherwise the first byte decides: 2 or 6 give true, 3 or 7
    /// give false, and any other value, such as 5, gives null.
    /// </summary>
    private static bool? ReadStartupApproval(RegistryHive hive, RegistryView view, string bucket, string valueName)
    {
        // RunOnce has no approval bucket here and is always reported as enabled.
        if (bucket == "RunOnce") return true;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var approvalKey = baseKey.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\{bucket}", false);
            // The value name must match exactly, with an ordinal, case-sensitive comparison.
            if (approvalKey is null || !approvalKey.GetValueNames().Contains(valueName, StringComparer.Ordinal)) return true;
            if (approvalKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not byte[] state || state.Length != 12 || state[1] != 0 || state[2] != 0 || state[3] != 0) return null;
            return state[0] is 2 or 6 ? true : state[0] is 3 or 7 ? false : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the service's registry key under the machine hive in the process's default view. It
    /// returns true for a non-zero DWORD, false for zero and null when the answer cannot be read.
    /// </summary>
    private static bool? ReadDelayedAutoStart(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", false);
            // DelayedAutostart is a DWORD; a missing key or value, or another type, is unknown.
            return key?.GetValue("DelayedAutostart") is int value ? value != 0 : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            // An unreadable service key or a name Windows rejects is unknown, never a failure.
            return null;
        }
    }

    /// <summary>
    /// Returns a target path only for files inside a safe tree. A .lnk yields its local target from
    /// ActionShortcutReader, a .exe yields its own path and every other extension yields null. A
    /// read or format error from the shortcut reader also yields null.
    /// </summary>
    private static string? TryReadStartupFolderTarget(string path)
    {
        try
        {
            if (!ActionSafePaths.IsSafeTree(path)) return null;
            if (Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)) return ActionShortcutReader.ReadLocalTarget(path);
            return Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a publisher and a detail sentence. The publisher is the trimmed CompanyName from the
    /// executable's version resource, or null when it is blank or unreadable. The detail always
    /// states that no signature was checked, so the publisher is descriptive metadata only.
    /// </summary>
    private static (string? Publisher, string Detail) DescribeStartupCommand(string command)
    {
        var executable = ExtractLocalExecutable(command);
        if (string.IsNullOrWhiteSpace(executable)) return (null, "Локальный исполняемый файл не выделен из команды; издатель не определён.");
        try
        {
            // A file that is missing or outside a safe tree gets no publisher and its version
            // resource is never read.
            if (!File.Exists(executable) || !ActionSafePaths.IsSafeTree(executable)) return (null, "Локальный исполняемый файл отсутствует, является ссылкой или недоступен; издатель не определён.");
            var publisher = FileVersionInfo.GetVersionInfo(executable).CompanyName;
            return (string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(), string.IsNullOrWhiteSpace(publisher) ? "Метаданные EXE не содержат издателя; подпись не проверялась." : "Издатель получен из метаданных EXE; доверенность подписи этой инвентаризацией не подтверждается.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return (null, "Метаданные локального EXE недоступны; издатель не определён.");
        }
    }

    /// <summary>
    /// Finds a fully qualified local .exe path in a command line, or returns null. For example,
    /// "\"C:\Program Files\App\app.exe\" -min" and "C:\Program Files\App\app.exe -min" both yield
    /// C:\Program Files\App\app.exe. "rundll32 shell32.dll" yields "rundll32", which is not fully
    /// qualified, so the result is null.
    /// </summary>
    private static string? ExtractLocalExecutable(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Environment variables are expanded here, so a stored "%ProgramFiles%\App\app.exe"
        // resolves to a real path.
        var expanded = Environment.ExpandEnvironmentVariables(command).Trim();
        string executable;
        if (expanded.StartsWith('"'))
        {
            var end = expanded.IndexOf('"', 1);
            // A missing closing quote (-1) or empty quotes (1) cannot bound a path, so the result
            // is null.
            if (end <= 1) return null;
            executable = expanded.Substring(1, end - 1);
        }
        else
        {
            var exeEnd = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Without quotes, the path ends after the first ".exe" found, which keeps paths with
            // spaces whole. Otherwise the first whitespace-separated token is used. The trimmed,
            // non-blank input guarantees that token exists.
            executable = exeEnd >= 0 ? expanded.Substring(0, exeEnd + 4) : expanded.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries)[0];
        }
        // Relative paths, UNC paths starting with \\ and non-.exe files are all rejected, so only
        // local absolute executables are examined.
        if (!Path.IsPathFullyQualified(executable) || executable.StartsWith(@"\\", StringComparison.Ordinal) || !Path.GetExtension(executable).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        // GetFullPath normalizes the path. For example, "C:\App\..\b.exe" becomes "C:\b.exe".
        try { return Path.GetFullPath(executable); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>
    /// Null or blank input gives an empty string. Otherwise the text is trimmed and forward slashes
    /// become backslashes, so "C:/App/a.exe " becomes "C:\App\a.exe".
    /// </summary>
    private static string NormalizeStartupCommand(string? command) => string.IsNullOrWhiteSpace(command) ? "" : command.Trim().Replace('/', '\\');

    /// <summary>
    /// A drive root such as "C:\" becomes "C:". Any other root has only its trailing separator
    /// removed, so "\\server\share\" becomes "\\server\share".
    /// </summary>
    private static string ToLogicalDiskId(string root)
    {
        if (root.Length < 2 || root[1] != ':') return Path.TrimEndingDirectorySeparator(root);
        return root[..2];
    }

    /// <summary>
    /// Lists the exceptions the task collector treats as a partial read failure instead of letting
    /// them propagate. InvalidOperationException is included, so the null-object throws in this
    /// file count as read failures. Cancellation exceptions are not listed and so propagate.
    /// </summary>
    private static bool IsComReadFailure(Exception ex)
        => ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or InvalidOperationException or System.Reflection.TargetInvocationException or MissingMethodException or NotSupportedException;
}
