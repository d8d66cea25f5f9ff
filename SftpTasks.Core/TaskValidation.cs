/*
 * Checks a whole bundle of profiles and tasks and collects every problem as a path-and-message
 * pair instead of stopping at the first, so callers can report all issues together. Ids are
 * checked first for blanks and case-insensitive duplicates. Then each profile's fields are
 * checked, then each task's fields and its link to an existing profile.
 */
namespace SftpTasks.Core;

public sealed record ValidationIssue(string Path, string Message);

public static class TaskValidation
{
    public static IReadOnlyList<ValidationIssue> Validate(TaskBundle bundle)
    {
        var issues = new List<ValidationIssue>();
        void Check(bool failed, string path, string message) { if (failed) issues.Add(new(path, message)); }
        CheckIds(bundle.Profiles.Select(x => x.Id).ToList(), "Profiles", issues);
        CheckIds(bundle.Tasks.Select(x => x.Id).ToList(), "Tasks", issues);
        for (var index = 0; index < bundle.Profiles.Count; index++)
        {
            var profile = bundle.Profiles[index];
            var path = $"Profiles[{index}]";
            Check(string.IsNullOrWhiteSpace(profile.Name), path + ".Name", "Name fehlt.");
            Check(string.IsNullOrWhiteSpace(profile.Host), path + ".Host", "Server fehlt.");
            Check(string.IsNullOrWhiteSpace(profile.Username), path + ".Username", "Benutzername fehlt.");
            Check(profile.Port is < 1 or > 65535, path + ".Port", "Port muss zwischen 1 und 65535 liegen.");
        }
        for (var index = 0; index < bundle.Tasks.Count; index++)
        {
            var task = bundle.Tasks[index];
            var path = $"Tasks[{index}]";
            Check(string.IsNullOrWhiteSpace(task.Name), path + ".Name", "Name fehlt.");
            // An empty ProfileId also fails here unless some profile has an empty Id, which
            // CheckIds reports separately.
            Check(!bundle.Profiles.Any(x => string.Equals(x.Id, task.ProfileId, StringComparison.OrdinalIgnoreCase)), path + ".ProfileId", $"Profil '{task.ProfileId}' existiert nicht.");
            Check(string.IsNullOrWhiteSpace(task.LocalPath), path + ".LocalPath", "Lokaler Quellordner fehlt.");
            // Only checked when a path is present, so an empty LocalPath yields one issue, not
            // two.
            Check(!string.IsNullOrWhiteSpace(task.LocalPath) && !Path.IsPathRooted(task.LocalPath), path + ".LocalPath", "Lokaler Quellordner muss ein absoluter Pfad sein.");
            Check(task.SafetyIntervalMode == SafetyIntervalMode.Fixed && task.FixedSafetyIntervalMinutes <= 0, path + ".FixedSafetyIntervalMinutes", "Ein fester Abstand braucht mehr als 0 Minuten.");
            // IntervalOnly has no change watching, so it must use Daily or Fixed.
            Check(task.ExecutionMode == TaskExecutionMode.IntervalOnly && task.SafetyIntervalMode == SafetyIntervalMode.None, path + ".SafetyIntervalMode", "„Nur Zeitabstand“ braucht einen Sicherheitslauf.");
        }
        return issues;
    }

    private static void CheckIds(List<string> ids, string path, List<ValidationIssue> issues)
    {
        for (var index = 0; index < ids.Count; index++)
        {
            // A duplicate is reported only at its later positions. For Ids a, B, A, index 2 finds
            // its first match at 0, which is below 2, so only [2].Id is flagged; B at index 1
            // finds itself and passes.
            if (string.IsNullOrWhiteSpace(ids[index])) issues.Add(new($"{path}[{index}].Id", "ID fehlt."));
            else if (ids.FindIndex(x => string.Equals(x, ids[index], StringComparison.OrdinalIgnoreCase)) < index) issues.Add(new($"{path}[{index}].Id", $"ID '{ids[index]}' ist doppelt vergeben."));
        }
    }
}
