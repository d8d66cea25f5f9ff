namespace SftpTasks.Core;

public sealed record ProbeResult(bool Success, string Message);
public sealed record DirectoryListResult(bool Success, IReadOnlyList<string> Directories, string Message);
public sealed record DirectoryCheckResult(bool Success, bool Exists, string Message);
public sealed record UploadResult(bool Success, int Uploaded, int Skipped, string Message);

// SKELETON: to be written on the WinSCP .NET API.
public sealed class WinScpTransferEngine(JsonLog log)
{
    public Task<ProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<DirectoryListResult> ListDirectoriesAsync(ConnectionProfile profile, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<DirectoryCheckResult> CheckDirectoryAsync(ConnectionProfile profile, string remoteDir, CancellationToken cancellationToken) => throw new NotImplementedException();
    /// <summary>
    /// Null changedFiles means a full comparison of LocalPath against the server.
    /// </summary>
    public Task<UploadResult> UploadAsync(ConnectionProfile profile, TransferTask task, IReadOnlyCollection<string>? changedFiles, CancellationToken cancellationToken) => throw new NotImplementedException();
    public static string CombineRemote(string root, string path) => throw new NotImplementedException();
}
