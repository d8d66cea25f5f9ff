namespace SftpTasks.Core;

/// <summary>
/// Remembers the remote folders last listed for each profile, for the task editor's choice.
/// </summary>
public sealed class FolderCacheStore(AppPaths paths)
{
    public void RememberRemote(string profileId, IEnumerable<string> directories)
    {
        var cache = Load();
        cache[profileId] = directories.ToList();
        Json.Write(paths.FolderCacheFile, cache);
    }

    public IReadOnlyList<string> GetRemote(string profileId) => Load().TryGetValue(profileId, out var folders) ? folders : [];

    private Dictionary<string, List<string>> Load() => new(Json.Read<Dictionary<string, List<string>>>(paths.FolderCacheFile), StringComparer.OrdinalIgnoreCase);
}
