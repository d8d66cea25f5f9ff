/*
 * Checks TaskStore, TaskImporter and RunHistoryStore on fresh temporary data folders. The task in
 * Valid refers to profile P1 while the profile is p1, so each use of it also checks that ids match
 * ignoring case. Validation must gather every problem into one exception message, one line each,
 * prefixed with the JSON path of the field.
 */
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class StoreTests
{
    static AppPaths NewPaths() => AppPaths.Discover(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

    const string Valid = """{"Profiles":[{"Id":"p1","Name":"Server","Host":"h","Username":"u"}],"Tasks":[{"Id":"t1","Name":"A","ProfileId":"P1","LocalPath":"/data","ExecutionMode":"ChangesOnly","SafetyIntervalMode":"None"}]}""";

    [Fact]
    public void SaveLoadAndUpsertMatchIdsCaseInsensitively()
    {
        var store = new TaskStore(NewPaths());
        // Loading an empty folder gives an empty bundle, not an error.
        Assert.Empty(store.Load().Tasks);
        store.Save(TaskStore.ParseAndValidate(Valid));
        // T1 and P1 replace t1 and p1 rather than adding entries.
        store.UpsertTask(new TransferTask { Id = "T1", Name = "B", ProfileId = "p1", LocalPath = "/other" });
        store.UpsertProfile(new ConnectionProfile { Id = "P1", Name = "Neu", Host = "h2", Username = "u" });
        var bundle = store.Load();
        Assert.Equal("B", Assert.Single(bundle.Tasks).Name);
        Assert.Equal("h2", Assert.Single(bundle.Profiles).Host);
        // A task whose profile is not stored is refused.
        Assert.Throws<InvalidDataException>(() => store.UpsertTask(new TransferTask { Id = "t2", Name = "C", ProfileId = "nix", LocalPath = "/x" }));
    }

    [Fact]
    public void ValidationNamesEveryIssueAtOnce()
    {
        // p and P collide, so Profiles[1].Id is reported as a duplicate; port 0 is reported,
        // IntervalOnly with no safety interval is refused, and so is a fixed interval of 0
        // minutes.
        var json = """
            {"Profiles":[{"Id":"p","Name":"","Host":"h","Username":"u","Port":0},{"Id":"P","Name":"b","Host":"","Username":""}],
            "Tasks":[{"Id":"t","Name":"A","ProfileId":"x","LocalPath":"rel"},{"Id":"u","Name":"B","ProfileId":"p","LocalPath":"/a","ExecutionMode":"IntervalOnly","SafetyIntervalMode":"None"},
            {"Id":"v","Name":"","ProfileId":"p","LocalPath":"","SafetyIntervalMode":"Fixed","FixedSafetyIntervalMinutes":0}]}
            """;
        var message = Assert.Throws<InvalidDataException>(() => TaskStore.ParseAndValidate(json)).Message;
        foreach (var path in new[] { "Profiles[1].Id", "Profiles[0].Name", "Profiles[0].Port", "Profiles[1].Host", "Profiles[1].Username", "Tasks[0].ProfileId", "Tasks[0].LocalPath",
            "Tasks[1].SafetyIntervalMode", "Tasks[2].Name", "Tasks[2].LocalPath", "Tasks[2].FixedSafetyIntervalMinutes" })
            Assert.Contains(path + ": ", message);
        // Eleven problems give exactly eleven lines.
        Assert.Equal(11, message.Split('\n').Length);
    }

    [Fact]
    public void PasswordFieldsAreRefused()
    {
        // A Password property in a profile is refused and named by its path.
        var message = Assert.Throws<InvalidDataException>(() => TaskStore.ParseAndValidate(Valid.Replace("\"Host\"", "\"Password\":\"x\",\"Host\""))).Message;
        Assert.Contains("Profiles[0].Password", message);
    }

    [Fact]
    public void ImportMergesByIdAndInboxMovesFilesAside()
    {
        var paths = NewPaths();
        var store = new TaskStore(paths);
        var importer = new TaskImporter(paths, store, new JsonLog(paths));
        File.WriteAllText(Path.Combine(paths.Inbox, "a.json"), Valid);
        File.WriteAllText(Path.Combine(paths.Inbox, "b.json"), "{ kaputt");
        // Only a.json imports; the broken b.json is moved to failed.
        Assert.Equal(1, importer.ImportInbox());
        Assert.Single(Directory.GetFiles(Path.Combine(paths.Inbox, "imported")));
        Assert.Single(Directory.GetFiles(Path.Combine(paths.Inbox, "failed")));
        Assert.Empty(Directory.GetFiles(paths.Inbox));
        // The failure is logged with the file's name.
        Assert.Contains("b.json", File.ReadAllText(Directory.GetFiles(paths.Logs).Single()));
        var file = Path.Combine(paths.Home, "c.json");
        // This file has no profiles; its tasks use the stored p1, so T1 replaces t1 and t2 is
        // added.
        File.WriteAllText(file, """{"Tasks":[{"Id":"T1","Name":"Neu","ProfileId":"p1","LocalPath":"/n"},{"Id":"t2","Name":"Zwei","ProfileId":"p1","LocalPath":"/z"}]}""");
        var result = importer.ImportFile(file);
        Assert.Equal(["Neu", "Zwei"], result.Tasks.Select(x => x.Name));
    }

    [Fact]
    public void MergedStatusesJoinStatusFileAndHistory()
    {
        var paths = NewPaths();
        var store = new TaskStore(paths);
        store.Save(TaskStore.ParseAndValidate(Valid));
        // The status file names T1 while the store has t1.
        File.WriteAllText(paths.StatusFile, """[{"TaskId":"T1","State":"error","Message":"kaputt"}]""");
        var history = new RunHistoryStore(paths);
        history.Append("t1", true, "1 Datei");
        history.Append("T1", false, "Verbindung verweigert");
        // other matches no stored task, so only one merged status results.
        history.Append("other", true, "x");
        var status = Assert.Single(history.LoadMerged(store));
        // State and message come from the status file, and the counts from the two t1 history
        // entries.
        Assert.Equal(("error", "kaputt", 1, 1), (status.State, status.Message, status.SuccessfulRuns, status.FailedRuns));
        Assert.NotNull(status.LastSucceededAt);
        // Entries come newest first: the failure before the success.
        Assert.Equal(["error", "info"], history.ReadEntries("t1").Select(x => x.Level));
    }
}
