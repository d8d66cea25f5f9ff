using System.Text.Json;

namespace SftpTasks.Core;

public sealed class TaskStore(AppPaths paths)
{
    /// <summary>
    /// A missing config file loads as an empty bundle.
    /// </summary>
    public TaskBundle Load() => Json.Read<TaskBundle>(paths.ConfigFile);

    /// <summary>
    /// Validates and writes the whole config at once.
    /// </summary>
    public void Save(TaskBundle bundle)
    {
        ThrowIfInvalid(TaskValidation.Validate(bundle));
        Json.Write(paths.ConfigFile, bundle);
    }

    public void UpsertTask(TransferTask task)
    {
        var bundle = Load();
        Upsert(bundle.Tasks, task, x => x.Id);
        Save(bundle);
    }

    public void UpsertProfile(ConnectionProfile profile)
    {
        var bundle = Load();
        Upsert(bundle.Profiles, profile, x => x.Id);
        Save(bundle);
    }

    /// <summary>
    /// Replaces the entry with the same Id (case-insensitive) or appends it.
    /// </summary>
    internal static void Upsert<T>(List<T> items, T item, Func<T, string> id)
    {
        var index = items.FindIndex(x => string.Equals(id(x), id(item), StringComparison.OrdinalIgnoreCase));
        if (index >= 0) items[index] = item; else items.Add(item);
    }

    /// <summary>
    /// Reads an import file and reports every issue at once, one "Path: Message" line each.
    /// </summary>
    public static TaskBundle ParseAndValidate(string json)
    {
        var bundle = Parse(json);
        ThrowIfInvalid(TaskValidation.Validate(bundle));
        return bundle;
    }

    /// <summary>
    /// Import files never hold passwords: a file with a password field is refused before anything
    /// else is read.
    /// </summary>
    internal static TaskBundle Parse(string json)
    {
        using (var document = JsonDocument.Parse(json))
        {
            var fields = new List<string>();
            FindPasswords(document.RootElement, "", fields);
            if (fields.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, fields.Select(x => x + ": Passwörter dürfen nicht in Importdateien stehen.")));
        }
        return JsonSerializer.Deserialize<TaskBundle>(json, Json.Options) ?? new TaskBundle();
    }

    private static void FindPasswords(JsonElement element, string path, List<string> found)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in element.EnumerateArray()) FindPasswords(item, $"{path}[{index++}]", found);
        }
        if (element.ValueKind != JsonValueKind.Object) return;
        foreach (var property in element.EnumerateObject())
        {
            var name = path.Length == 0 ? property.Name : path + "." + property.Name;
            if (property.Name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || property.Name.IndexOf("passwort", StringComparison.OrdinalIgnoreCase) >= 0) found.Add(name);
            else FindPasswords(property.Value, name, found);
        }
    }

    private static void ThrowIfInvalid(IReadOnlyList<ValidationIssue> issues)
    {
        if (issues.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, issues.Select(x => x.Path + ": " + x.Message)));
    }
}
