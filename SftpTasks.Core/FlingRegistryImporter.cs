using Microsoft.Win32;

namespace SftpTasks.Core;

public sealed record FlingTaskPreview(string Name, bool IsFtpTask, string LocalPath, string RemotePath, TaskExecutionMode ExecutionMode);
public sealed record FlingImportResult(int ImportedFtpTasks, int SkippedLocalTasks);

/// <summary>
/// Reads Fling's folder tasks from HKCU\Software\NCH Software\Fling\Folders, one subkey per task.
/// Fling itself is only read, never written or started.
/// </summary>
public sealed class FlingRegistryImporter(TaskStore store, JsonLog log)
{
    private const string FoldersKey = @"Software\NCH Software\Fling\Folders";

    public static bool IsAvailable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(FoldersKey);
        return key is not null;
    }

    public IReadOnlyList<FlingTaskPreview> Preview() => ReadTasks().Select(x => x.Task).ToList();

    /// <summary>
    /// New FTP tasks start disabled. A repeated import updates what Fling defines and keeps the
    /// activation, filters and safety settings chosen here.
    /// </summary>
    public FlingImportResult Import(string profileId)
    {
        var bundle = store.Load();
        var profile = bundle.Profiles.Find(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Das SFTP-Profil '{profileId}' existiert nicht.");
        var fling = ReadTasks();
        foreach (var (id, source) in fling.Where(x => x.Task.IsFtpTask))
        {
            var task = Find(bundle, id);
            if (task is null) bundle.Tasks.Add(task = new TransferTask { Id = id, Enabled = false, IncludeMask = "*" });
            task.Name = source.Name;
            task.ProfileId = profile.Id;
            task.LocalPath = source.LocalPath;
            task.RemotePath = source.RemotePath;
            task.ExecutionMode = source.ExecutionMode;
        }
        store.Save(bundle);
        var result = new FlingImportResult(fling.Count(x => x.Task.IsFtpTask), fling.Count(x => !x.Task.IsFtpTask));
        log.Info("import", $"Fling: {result.ImportedFtpTasks} FTP-Aufgaben in Profil '{profile.Id}' übernommen, {result.SkippedLocalTasks} lokale Aufgaben übersprungen.");
        return result;
    }

    public int RefreshExecutionModes()
    {
        var bundle = store.Load();
        var count = 0;
        foreach (var (id, source) in ReadTasks())
        {
            if (Find(bundle, id) is not { } task) continue;
            task.ExecutionMode = source.ExecutionMode;
            count++;
        }
        store.Save(bundle);
        log.Info("import", $"Fling: Ausführungsarten für {count} Aufgaben aktualisiert.");
        return count;
    }

    /// <summary>
    /// Lower-case letters, digits, dots and dashes only, so the Id stays the same for the same source.
    /// </summary>
    internal static string StableId(string prefix, string text)
        => prefix + new string(text.Trim().ToLowerInvariant().Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' ? c : '-').ToArray());

    private static TransferTask? Find(TaskBundle bundle, string id) => bundle.Tasks.Find(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

    private static List<(string Id, FlingTaskPreview Task)> ReadTasks()
    {
        using var folders = Registry.CurrentUser.OpenSubKey(FoldersKey) ?? throw new InvalidOperationException("Es wurden keine Fling-Aufgaben in der Registry gefunden.");
        return folders.GetSubKeyNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(name =>
        {
            using var key = folders.OpenSubKey(name)!;
            string Value(string field) => (key.GetValue(field) as string ?? "").Trim();
            var title = Value("Name");
            return (StableId("fling-", name), new FlingTaskPreview(title.Length > 0 ? title : name, Value("Type").Equals("ftp", StringComparison.OrdinalIgnoreCase),
                Value("LocalFolder"), Value("RemoteFolder"), Mode(Value("Mode"))));
        }).ToList();
    }

    private static TaskExecutionMode Mode(string mode) => mode.ToLowerInvariant() switch
    {
        "realtime" => TaskExecutionMode.ChangesOnly,
        "scheduled" => TaskExecutionMode.IntervalOnly,
        "startup" => TaskExecutionMode.OnStart,
        "manual" => TaskExecutionMode.Manual,
        _ => TaskExecutionMode.Automatic
    };
}
