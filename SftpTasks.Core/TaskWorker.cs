namespace SftpTasks.Core;

// SKELETON
public sealed class TaskWorker(AppPaths paths, TaskStore store, TaskImporter importer, WinScpTransferEngine engine, JsonLog log, string semaphoreName) : IDisposable
{
    public event EventHandler? StatusChanged;
    public bool OwnsWorkerLoop { get; private set; }
    public IReadOnlyList<TaskRunStatus> Statuses => throw new NotImplementedException();
    public Task RunAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    /// <summary>
    /// A null taskId runs every enabled task.
    /// </summary>
    public Task RunNowAsync(string? taskId, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void ReloadConfiguration() => throw new NotImplementedException();
    public SafetyAssignment? GetSafetyAssignment(string taskId) => throw new NotImplementedException();
    public void Dispose() { }
}
