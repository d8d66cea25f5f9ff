namespace SftpTasks.Core;

public enum TaskExecutionMode { Automatic, ChangesOnly, IntervalOnly, OnStart, Manual, OnDemand }

public enum SafetyIntervalMode { Daily, Fixed, None }

public sealed class ConnectionProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string RemoteRoot { get; set; } = "/";
    public string HostKeyFingerprint { get; set; } = "";
    /// <summary>
    /// Name of an existing Windows credential; empty means the app's own entry for this profile.
    /// </summary>
    public string? CredentialTarget { get; set; }
}

public sealed class TransferTask
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string ProfileId { get; set; } = "";
    public string LocalPath { get; set; } = "";
    /// <summary>
    /// Relative to the profile's RemoteRoot.
    /// </summary>
    public string RemotePath { get; set; } = "";
    public string IncludeMask { get; set; } = "*";
    public string ExcludeMask { get; set; } = "";
    public TaskExecutionMode ExecutionMode { get; set; }
    public SafetyIntervalMode SafetyIntervalMode { get; set; }
    public int FixedSafetyIntervalMinutes { get; set; } = 60;
}

/// <summary>
/// Profiles and tasks as stored in the config file and in import files.
/// </summary>
public sealed class TaskBundle
{
    public List<ConnectionProfile> Profiles { get; set; } = [];
    public List<TransferTask> Tasks { get; set; } = [];
}

public sealed class TaskRunStatus
{
    public string TaskId { get; set; } = "";
    /// <summary>
    /// running, ok or error; null while the task waits.
    /// </summary>
    public string? State { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset? FirstSucceededAt { get; set; }
    public DateTimeOffset? LastSucceededAt { get; set; }
    public int SuccessfulRuns { get; set; }
    public int FailedRuns { get; set; }
}

public sealed class SafetyAssignment
{
    public string TaskId { get; init; } = "";
    public int IntervalMinutes { get; init; }
    public DateTimeOffset NextRunAt { get; init; }
}
