namespace SftpTasks.Core;

public sealed class AppPaths
{
    public string Home { get; }
    public string ConfigFile => Path.Combine(Home, "tasks.json");
    public string StatusFile => Path.Combine(Home, "status.json");
    public string SafetyScheduleFile => Path.Combine(Home, "safety-schedule.json");
    public string HistoryFile => Path.Combine(Home, "history.jsonl");
    public string FolderCacheFile => Path.Combine(Home, "remote-folders.json");
    public string Inbox => Path.Combine(Home, "inbox");
    public string Logs => Path.Combine(Home, "logs");
    /// <summary>
    /// Run requests left by processes that do not own the worker loop.
    /// </summary>
    public string Requests => Path.Combine(Home, "requests");

    private AppPaths(string home) => Home = Path.GetFullPath(home);

    public static AppPaths Discover(string? dataDir)
    {
        var paths = new AppPaths(dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SftpTasks"));
        foreach (var folder in new[] { paths.Home, paths.Inbox, paths.Logs, paths.Requests }) Directory.CreateDirectory(folder);
        return paths;
    }
}
