namespace SftpTasks.Core;

public sealed class TaskImporter(AppPaths paths, TaskStore store, JsonLog log)
{
    /// <summary>
    /// Adds the file's profiles and tasks, replacing those with the same Id, and returns the
    /// stored bundle. The merged result is validated as a whole before it is saved.
    /// </summary>
    public TaskBundle ImportFile(string path)
    {
        var incoming = TaskStore.Parse(File.ReadAllText(path));
        var bundle = store.Load();
        foreach (var profile in incoming.Profiles) TaskStore.Upsert(bundle.Profiles, profile, x => x.Id);
        foreach (var task in incoming.Tasks) TaskStore.Upsert(bundle.Tasks, task, x => x.Id);
        store.Save(bundle);
        log.Info("import", $"{Path.GetFileName(path)}: {incoming.Profiles.Count} Profile und {incoming.Tasks.Count} Aufgaben übernommen.");
        return store.Load();
    }

    /// <summary>
    /// Imports each *.json in the inbox once and moves it aside: to "imported", or to "failed"
    /// with its cause logged. Returns how many were imported.
    /// </summary>
    public int ImportInbox()
    {
        var imported = 0;
        foreach (var file in Directory.GetFiles(paths.Inbox, "*.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string target;
            try { ImportFile(file); imported++; target = "imported"; }
            catch (Exception error) { log.Error("import", $"{Path.GetFileName(file)}: {error.Message}"); target = "failed"; }
            var folder = Directory.CreateDirectory(Path.Combine(paths.Inbox, target)).FullName;
            File.Move(file, Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Path.GetFileName(file)}"));
        }
        return imported;
    }
}
