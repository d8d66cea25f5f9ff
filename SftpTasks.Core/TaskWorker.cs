namespace SftpTasks.Core;

// SKELETON
public sealed class TaskWorker(AppPaths paths, TaskStore store, TaskImporter importer, WinScpTransferEngine engine, JsonLog log, string semaphoreName) : IDisposable
{
    public event EventHandler? StatusChanged;
    public bool OwnsWorkerLoop { get; private set; }
    public IReadOnlyList<TaskRunStatus> Statuses => [];
    public Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// A null taskId runs every enabled task.
    /// </summary>
    public Task RunNowAsync(string? taskId, CancellationToken cancellationToken) => Task.CompletedTask;
    public void ReloadConfiguration() { }
    public SafetyAssignment? GetSafetyAssignment(string taskId) => null;
    public void Dispose() { }
}
