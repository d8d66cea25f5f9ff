/*
 * Appends each log message as one compact JSON line, with timestamp, level and category, to a file
 * named for the local date; Info and Error share one writer.
 */
using System.Text.Json;

namespace SftpTasks.Core;

/// <summary>
/// Writes one JSON object per line into a daily file under Logs.
/// </summary>
public sealed class JsonLog(AppPaths paths)
{
    private static readonly object Gate = new();

    public void Info(string category, string message) => Write("info", category, message);

    public void Error(string category, string message) => Write("error", category, message);

    private void Write(string level, string category, string message)
    {
        var line = JsonSerializer.Serialize(new { Timestamp = DateTimeOffset.Now, Level = level, Category = category, Message = message }, Json.Line);
        // The static lock serializes appends from every instance in this process.
        lock (Gate) File.AppendAllText(Path.Combine(paths.Logs, $"sftp-tasks-{DateTime.Now:yyyy-MM-dd}.jsonl"), line + "\n");
    }
}
