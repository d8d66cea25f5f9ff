/*
 * Keeps a run history as a JSON-lines file with one entry per task run, appended under a static
 * lock and read back in full for each query. ReadEntries filters one task's runs. LoadMerged
 * combines the history with the status file and the configured task list: counts and success times
 * come from the history, while state and message come from the status file.
 */
using System.Text.Json;

namespace SftpTasks.Core;

public sealed class RunHistoryEntry
{
    public DateTimeOffset Timestamp { get; set; }
    public string TaskId { get; set; } = "";
    /// <summary>
    /// info for a successful run, error for a failed one with its cause.
    /// </summary>
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
}

public sealed class RunHistoryStore(AppPaths paths)
{
    private static readonly object Gate = new();

    public void Append(string taskId, bool success, string message)
    {
        // Level depends only on the success flag: true gives "info" and false gives "error".
        // LoadMerged counts runs by exactly these two strings.
        var line = JsonSerializer.Serialize(new RunHistoryEntry { Timestamp = DateTimeOffset.Now, TaskId = taskId, Level = success ? "info" : "error", Message = message }, Json.Line);
        lock (Gate) File.AppendAllText(paths.HistoryFile, line + "\n");
    }

    /// <summary>
    /// One task's runs, newest first.
    /// </summary>
    public List<RunHistoryEntry> ReadEntries(string taskId)
        => ReadAll().Where(x => string.Equals(x.TaskId, taskId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Timestamp).ToList();

    /// <summary>
    /// One status per configured task: state and message from the status file, counts and
    /// first and last success from the history.
    /// </summary>
    public List<TaskRunStatus> LoadMerged(TaskStore store)
    {
        var states = Json.Read<List<TaskRunStatus>>(paths.StatusFile).ToDictionary(x => x.TaskId, StringComparer.OrdinalIgnoreCase);
        var history = ReadAll().ToLookup(x => x.TaskId, StringComparer.OrdinalIgnoreCase);
        return store.Load().Tasks.Select(task =>
        {
            states.TryGetValue(task.Id, out var state);
            // A lookup returns an empty sequence for a task with no history, so that task gets
            // zero counts and null success times.
            var runs = history[task.Id].ToList();
            var successes = runs.Where(x => x.Level == "info").Select(x => x.Timestamp).ToList();
            return new TaskRunStatus
            {
                TaskId = task.Id, State = state?.State, Message = state?.Message,
                FirstSucceededAt = successes.Count > 0 ? successes.Min() : null, LastSucceededAt = successes.Count > 0 ? successes.Max() : null,
                SuccessfulRuns = successes.Count, FailedRuns = runs.Count(x => x.Level == "error")
            };
        }).ToList();
    }

    private IEnumerable<RunHistoryEntry> ReadAll()
    {
        if (!File.Exists(paths.HistoryFile)) return [];
        string[] lines;
        lock (Gate) lines = File.ReadAllLines(paths.HistoryFile);
        // Blank lines are skipped. Every other line must hold one entry, and a line that fails to
        // parse makes the whole read throw.
        return lines.Where(x => x.Trim().Length > 0).Select(x => JsonSerializer.Deserialize<RunHistoryEntry>(x, Json.Options)!).ToList();
    }
}
