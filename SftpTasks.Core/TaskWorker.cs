using System.Collections.Concurrent;

namespace SftpTasks.Core;

/// <summary>
/// Runs the tasks: change watching, daily prime-interval and fixed safety runs, inbox imports and
/// run requests. Only the holder of the named semaphore runs the loop.
/// </summary>
public sealed class TaskWorker(AppPaths paths, TaskStore store, TaskImporter importer, WinScpTransferEngine engine, JsonLog log, string semaphoreName) : IDisposable
{
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(1.5);
    private readonly Semaphore semaphore = new(1, 1, semaphoreName);
    private readonly object gate = new();
    private readonly Dictionary<string, TaskRunStatus> statuses = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SafetyAssignment> assignments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FileSystemWatcher> watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (HashSet<string> Files, DateTime LastChange)> changes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null files means a full comparison; a null task id means every enabled task.
    /// </summary>
    private readonly ConcurrentQueue<(string? TaskId, IReadOnlyCollection<string>? Files)> queue = new();
    private readonly RunHistoryStore history = new(paths);
    private TaskBundle bundle = new();
    private DateTime assignedDay;
    private HashSet<string> dailyTasks = new(StringComparer.OrdinalIgnoreCase);
    private bool holdsSemaphore;

    public event EventHandler? StatusChanged;

    public bool OwnsWorkerLoop { get; private set; }

    public IReadOnlyList<TaskRunStatus> Statuses { get { lock (gate) return statuses.Values.ToList(); } }

    public SafetyAssignment? GetSafetyAssignment(string taskId) { lock (gate) return assignments.TryGetValue(taskId, out var x) ? x : null; }

    /// <summary>
    /// Returns at once with OwnsWorkerLoop false when another holder runs the loop; otherwise runs
    /// until cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (!semaphore.WaitOne(0)) return;
        holdsSemaphore = OwnsWorkerLoop = true;
        ReloadConfiguration();
        foreach (var task in bundle.Tasks.Where(x => x.Enabled && x.ExecutionMode == TaskExecutionMode.OnStart)) queue.Enqueue((task.Id, null));
        while (true)
        {
            try { await CycleAsync(cancellationToken); }
            catch (Exception error) when (error is not OperationCanceledException) { log.Error("worker", error.ToString()); }
            await Task.Delay(500, cancellationToken);
        }
    }

    private async Task CycleAsync(CancellationToken cancellationToken)
    {
        if (importer.ImportInbox() > 0) ReloadConfiguration();
        foreach (var file in Directory.GetFiles(paths.Requests, "*.request"))
        {
            var id = File.ReadAllText(file).Trim();
            File.Delete(file);
            queue.Enqueue((id.Length == 0 ? null : id, null));
        }
        var now = DateTimeOffset.Now;
        lock (gate)
        {
            if (SafetyDay(now.LocalDateTime) != assignedDay) BuildAssignments(now, renew: true);
            foreach (var settled in changes.Where(x => DateTime.UtcNow - x.Value.LastChange >= Settle).ToList())
            {
                changes.Remove(settled.Key);
                queue.Enqueue((settled.Key, settled.Value.Files));
            }
            foreach (var due in assignments.Values.Where(x => x.NextRunAt <= now).ToList())
            {
                // Pushed back until the run's end sets the real next time.
                assignments[due.TaskId] = new() { TaskId = due.TaskId, IntervalMinutes = due.IntervalMinutes, NextRunAt = DateTimeOffset.MaxValue };
                queue.Enqueue((due.TaskId, null));
            }
        }
        while (queue.TryDequeue(out var request))
            foreach (var task in Select(request.TaskId)) await RunTaskAsync(task, request.Files, cancellationToken);
    }

    /// <summary>
    /// The loop owner queues the run; with no loop anywhere the run happens here and is awaited;
    /// when another process owns the loop, a request file is left for it.
    /// </summary>
    public async Task RunNowAsync(string? taskId, CancellationToken cancellationToken)
    {
        if (OwnsWorkerLoop) { queue.Enqueue((taskId, null)); return; }
        if (!semaphore.WaitOne(0))
        {
            File.WriteAllText(Path.Combine(paths.Requests, Guid.NewGuid().ToString("N") + ".request"), taskId ?? "");
            return;
        }
        try
        {
            ReloadConfiguration();
            var tasks = Select(taskId);
            if (taskId is not null && tasks.Count == 0) throw new InvalidOperationException($"Aufgabe '{taskId}' wurde nicht gefunden.");
            foreach (var task in tasks) await RunTaskAsync(task, null, cancellationToken);
        }
        finally { semaphore.Release(); }
    }

    private List<TransferTask> Select(string? taskId)
    {
        lock (gate) return bundle.Tasks.Where(x => taskId is null ? x.Enabled : string.Equals(x.Id, taskId, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async Task RunTaskAsync(TransferTask task, IReadOnlyCollection<string>? files, CancellationToken cancellationToken)
    {
        SetStatus(task.Id, "running", files is null ? "Vollvergleich läuft …" : $"{files.Count} geänderte Dateien werden übertragen …", null);
        ConnectionProfile? profile;
        lock (gate) profile = bundle.Profiles.FirstOrDefault(x => string.Equals(x.Id, task.ProfileId, StringComparison.OrdinalIgnoreCase));
        var result = profile is null
            ? new UploadResult(false, 0, 0, $"Profil '{task.ProfileId}' wurde nicht gefunden.")
            : await engine.UploadAsync(profile, task, files, cancellationToken);
        history.Append(task.Id, result.Success, result.Message);
        if (result.Success) log.Info("worker", $"{task.Name}: {result.Message}"); else log.Error("worker", $"{task.Name}: {result.Message}");
        SetStatus(task.Id, result.Success ? "ok" : "error", result.Message, result.Success);
        if (files is not null) return;
        lock (gate)
        {
            // Every full comparison counts as a safety run: fixed and daily intervals count from its end.
            if (assignments.TryGetValue(task.Id, out var current))
                assignments[task.Id] = new() { TaskId = task.Id, IntervalMinutes = current.IntervalMinutes, NextRunAt = DateTimeOffset.Now.AddMinutes(current.IntervalMinutes) };
            WriteSchedule();
        }
    }

    private void SetStatus(string taskId, string state, string message, bool? success)
    {
        lock (gate)
        {
            if (!statuses.TryGetValue(taskId, out var status)) statuses[taskId] = status = new TaskRunStatus { TaskId = taskId };
            status.State = state;
            status.Message = message;
            if (success == true)
            {
                status.LastSucceededAt = DateTimeOffset.Now;
                status.FirstSucceededAt ??= status.LastSucceededAt;
                status.SuccessfulRuns++;
            }
            if (success == false) status.FailedRuns++;
            Json.Write(paths.StatusFile, statuses.Values.ToList());
        }
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-reads the store and, in the loop owner, rebuilds watchers and safety assignments.
    /// </summary>
    public void ReloadConfiguration()
    {
        lock (gate)
        {
            bundle = store.Load();
            // No status file while no task is active.
            if (!bundle.Tasks.Any(x => x.Enabled) && File.Exists(paths.StatusFile)) File.Delete(paths.StatusFile);
            if (!OwnsWorkerLoop) return;
            foreach (var watcher in watchers.Values) watcher.Dispose();
            watchers.Clear();
            foreach (var task in bundle.Tasks.Where(x => x.Enabled && x.ExecutionMode is TaskExecutionMode.Automatic or TaskExecutionMode.ChangesOnly && Directory.Exists(x.LocalPath)))
                watchers[task.Id] = Watch(task.Id, task.LocalPath);
            BuildAssignments(DateTimeOffset.Now, renew: false);
        }
    }

    private FileSystemWatcher Watch(string taskId, string folder)
    {
        var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
        void Changed(string path)
        {
            lock (gate)
            {
                var files = changes.TryGetValue(taskId, out var pending) ? pending.Files : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                files.Add(path);
                changes[taskId] = (files, DateTime.UtcNow);
            }
        }
        watcher.Created += (_, e) => Changed(e.FullPath);
        watcher.Changed += (_, e) => Changed(e.FullPath);
        watcher.Renamed += (_, e) => Changed(e.FullPath);
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    /// <summary>
    /// Daily tasks get today's primes; fixed tasks count from now. Unless renewed, a daily task that
    /// holds a prime of the current safety day keeps it, and a task whose interval did not change
    /// keeps its next run.
    /// </summary>
    private void BuildAssignments(DateTimeOffset now, bool renew)
    {
        var eligible = bundle.Tasks.Where(x => x.Enabled && x.ExecutionMode is TaskExecutionMode.Automatic or TaskExecutionMode.IntervalOnly && x.SafetyIntervalMode != SafetyIntervalMode.None).ToList();
        var daily = new HashSet<string>(eligible.Where(x => x.SafetyIntervalMode == SafetyIntervalMode.Daily).Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
        var sameDay = !renew && SafetyDay(now.LocalDateTime) == assignedDay;
        var held = assignments.Where(x => sameDay && dailyTasks.Contains(x.Key) && daily.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value.IntervalMinutes, StringComparer.OrdinalIgnoreCase);
        (assignedDay, dailyTasks) = (SafetyDay(now.LocalDateTime), daily);
        var primes = DailyPrimes(daily, now.LocalDateTime, held);
        var previous = new Dictionary<string, SafetyAssignment>(assignments, StringComparer.OrdinalIgnoreCase);
        assignments.Clear();
        foreach (var task in eligible)
        {
            var minutes = task.SafetyIntervalMode == SafetyIntervalMode.Fixed ? task.FixedSafetyIntervalMinutes : primes[task.Id];
            var next = !renew && previous.TryGetValue(task.Id, out var kept) && kept.IntervalMinutes == minutes ? kept.NextRunAt : now.AddMinutes(minutes);
            assignments[task.Id] = new() { TaskId = task.Id, IntervalMinutes = minutes, NextRunAt = next };
        }
        WriteSchedule();
    }

    private void WriteSchedule() => Json.Write(paths.SafetyScheduleFile, new { Assignments = assignments.Values.ToList() });

    /// <summary>
    /// The safety day begins at 01:13 local time.
    /// </summary>
    internal static DateTime SafetyDay(DateTime localTime) => localTime.AddMinutes(-73).Date;

    /// <summary>
    /// Gives each task a prime number of minutes (31 to 241), different tasks different primes while
    /// they last, the same for the same task set on the same safety day. Kept tasks keep theirs; the
    /// others take the day's next primes that no kept task holds.
    /// </summary>
    internal static Dictionary<string, int> DailyPrimes(IEnumerable<string> taskIds, DateTime localTime, IReadOnlyDictionary<string, int>? kept = null)
    {
        var day = SafetyDay(localTime);
        var primes = Enumerable.Range(31, 211).Where(n => Enumerable.Range(2, (int)Math.Sqrt(n) - 1).All(d => n % d != 0)).ToList();
        var random = new Random(day.Year * 1000 + day.DayOfYear);
        for (var index = primes.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (primes[index], primes[other]) = (primes[other], primes[index]);
        }
        var held = kept ?? new Dictionary<string, int>();
        var order = primes.Except(held.Values).Concat(primes).ToList();
        return taskIds.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Where(x => !held.ContainsKey(x)).Select((id, index) => (id, minutes: order[index % order.Count]))
            .Concat(held.Select(x => (id: x.Key, minutes: x.Value))).ToDictionary(x => x.id, x => x.minutes, StringComparer.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        lock (gate)
        {
            foreach (var watcher in watchers.Values) watcher.Dispose();
            watchers.Clear();
        }
        if (holdsSemaphore) semaphore.Release();
        holdsSemaphore = false;
        semaphore.Dispose();
    }
}
