/*
 * Tests the task worker against a live transfer target prepared by TestEnv, each test using fresh
 * paths, a temporary local folder and a random remote folder. The tests save tasks through
 * TaskStore or drop them into the inbox. They then drive the worker either with RunNowAsync or
 * with the background loop from RunAsync, and check files on the remote root, the status file, the
 * run history and the safety-interval assignments. Each loop is stopped by cancelling its token
 * and awaiting the cancellation exception.
 */
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class WorkerTests
{
    static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        // Polls the condition every 200 ms and fails the test once 20 seconds pass without it
        // becoming true.
        while (!condition()) { Assert.True(DateTime.UtcNow < until, "Zeitüberschreitung"); Thread.Sleep(200); }
    }

    static TaskWorker Worker(AppPaths paths, string semaphore)
    {
        var (store, log) = (new TaskStore(paths), new JsonLog(paths));
        // Store, importer and log all share one AppPaths, so the worker sees what the test writes
        // there. The semaphore name decides which workers compete for the loop, so tests pass a
        // fresh GUID unless they want that contest.
        return new TaskWorker(paths, store, new TaskImporter(paths, store, log), new WinScpTransferEngine(log), log, semaphore);
    }

    /// <summary>
    /// A random remote folder per task keeps uploads from different tasks and runs apart.
    /// </summary>
    static TransferTask Task(string id, ConnectionProfile profile, string local) => new() { Id = id, Name = id, ProfileId = profile.Id, LocalPath = local, RemotePath = "w-" + Guid.NewGuid().ToString("N") };

    [Fact]
    public async Task RunOnceRecordsSuccessAndFailure()
    {
        var (paths, profile, local) = (TestEnv.Paths(), TestEnv.Profile(), TestEnv.TempDir());
        // This profile reuses the real host and port but sets no password, so its task is expected
        // to fail while the other succeeds.
        var unknown = new ConnectionProfile { Id = "ohne", Name = "Ohne Passwort", Host = profile.Host, Port = profile.Port, Username = "u" };
        File.WriteAllText(Path.Combine(local, "a.txt"), "a");
        var good = Task("gut", profile, local);
        new TaskStore(paths).Save(new TaskBundle { Profiles = [profile, unknown], Tasks = [good, Task("schlecht", unknown, local)] });
        // Passing null as the task id runs both tasks, as the two history checks below require.
        using (var worker = Worker(paths, Guid.NewGuid().ToString()))
            await worker.RunNowAsync(null, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(TestEnv.Var("ROOT"), good.RemotePath, "a.txt")));
        Assert.Contains("\"ok\"", File.ReadAllText(paths.StatusFile));
        var history = new RunHistoryStore(paths);
        Assert.Equal("info", history.ReadEntries("gut").Single().Level);
        var failure = history.ReadEntries("schlecht").Single();
        Assert.Equal("error", failure.Level);
        Assert.Contains("Passwort", failure.Message);
    }

    [Fact]
    public async Task LoopImportsInboxUploadsChangesAndSchedulesFromRunEnd()
    {
        var (paths, profile, local) = (TestEnv.Paths(), TestEnv.Profile(), TestEnv.TempDir());
        var store = new TaskStore(paths);
        store.Save(new TaskBundle { Profiles = [profile] });
        var (watched, fixedTask) = (Task("watch", profile, local), Task("fixed", profile, local));
        watched.ExecutionMode = TaskExecutionMode.ChangesOnly;
        (fixedTask.ExecutionMode, fixedTask.SafetyIntervalMode, fixedTask.FixedSafetyIntervalMinutes) = (TaskExecutionMode.IntervalOnly, SafetyIntervalMode.Fixed, 7);
        var name = Guid.NewGuid().ToString();
        using var worker = Worker(paths, name);
        // Same semaphore name as the first worker, so this second loop is expected to return at
        // once without owning the loop.
        using var other = Worker(paths, name);
        using var stop = new CancellationTokenSource();
        var loop = worker.RunAsync(stop.Token);
        await other.RunAsync(CancellationToken.None);
        Assert.True(worker.OwnsWorkerLoop);
        Assert.False(other.OwnsWorkerLoop);

        // Dropping a bundle into the inbox feeds the running loop through the importer.
        File.WriteAllText(Path.Combine(paths.Inbox, "neu.json"), System.Text.Json.JsonSerializer.Serialize(new TaskBundle { Tasks = [watched, fixedTask] }));
        WaitFor(() => worker.GetSafetyAssignment("fixed") is not null);
        // The changes-only task gets no safety assignment; only the interval task does.
        Assert.Null(worker.GetSafetyAssignment("watch"));
        File.WriteAllText(Path.Combine(local, "neu.txt"), "neu");
        WaitFor(() => File.Exists(Path.Combine(TestEnv.Var("ROOT"), watched.RemotePath, "neu.txt")));

        await worker.RunNowAsync("fixed", CancellationToken.None);
        WaitFor(() => worker.Statuses.Any(x => x.TaskId == "fixed" && x.State == "ok"));
        var end = worker.Statuses.Single(x => x.TaskId == "fixed").LastSucceededAt!.Value;
        // The next run is counted from the end of the run: seven fixed minutes, with 0.05 minutes
        // (three seconds) of slack.
        Assert.InRange(worker.GetSafetyAssignment("fixed")!.NextRunAt - end, TimeSpan.FromMinutes(7), TimeSpan.FromMinutes(7.05));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task DailyPrimesAreDistinctAndKeptUntil0113()
    {
        var ids = Enumerable.Range(1, 6).Select(x => "t" + x).ToList();
        var today = TaskWorker.DailyPrimes(ids, new DateTime(2026, 12, 13, 10, 0, 0));
        // Trial division by every d from 2 to n-1; for n = 7 it checks 2 to 6.
        Assert.All(today.Values, n => Assert.True(n > 1 && Enumerable.Range(2, n - 2).All(d => n % d != 0)));
        Assert.Equal(6, today.Values.Distinct().Count());
        // The daily set holds until 01:12 the next day and is redrawn at 01:13.
        Assert.Equal(today, TaskWorker.DailyPrimes(ids, new DateTime(2026, 12, 14, 1, 12, 0)));
        Assert.NotEqual(today, TaskWorker.DailyPrimes(ids, new DateTime(2026, 12, 14, 1, 13, 0)));

        // A task added later takes a free prime; the first keeps its prime and next run.
        var (paths, profile, local) = (TestEnv.Paths(), TestEnv.Profile(), TestEnv.TempDir());
        var store = new TaskStore(paths);
        store.Save(new TaskBundle { Profiles = [profile], Tasks = [Task("b", profile, local)] });
        using var worker = Worker(paths, Guid.NewGuid().ToString());
        using var stop = new CancellationTokenSource();
        var loop = worker.RunAsync(stop.Token);
        var first = worker.GetSafetyAssignment("b")!;
        store.UpsertTask(Task("a", profile, local));
        worker.ReloadConfiguration();
        // Reloading after an upsert must leave the existing task's interval and next run
        // unchanged.
        Assert.Equal((first.IntervalMinutes, first.NextRunAt), (worker.GetSafetyAssignment("b")!.IntervalMinutes, worker.GetSafetyAssignment("b")!.NextRunAt));
        Assert.NotEqual(first.IntervalMinutes, worker.GetSafetyAssignment("a")!.IntervalMinutes);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }
}
