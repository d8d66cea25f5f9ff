namespace SftpTasks.Core;

public sealed record FlingTaskPreview(string Name, bool IsFtpTask, string LocalPath, string RemotePath, TaskExecutionMode ExecutionMode);
public sealed record FlingImportResult(int ImportedFtpTasks, int SkippedLocalTasks);

// SKELETON
public sealed class FlingRegistryImporter(TaskStore store, JsonLog log)
{
    public static bool IsAvailable() => throw new NotImplementedException();
    public IReadOnlyList<FlingTaskPreview> Preview() => throw new NotImplementedException();
    public FlingImportResult Import(string profileId) => throw new NotImplementedException();
    public int RefreshExecutionModes() => throw new NotImplementedException();
}
