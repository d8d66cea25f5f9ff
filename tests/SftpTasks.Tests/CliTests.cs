/*
 * Runs the command-line entry point Program.RunAsync in process, passing it a temporary data
 * folder and capturing standard output and error together. Tests check exit codes and German
 * output: 0 on success, 1 when a check, validation or lookup fails, and 2 for an unknown option.
 * One test handles task files, one needs the SFTP test server from TestEnv, and one imports a JSON
 * profile file and registry keys under the current user.
 */
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class CliTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own data folder.
    /// </summary>
    readonly string home = TestEnv.TempDir();

    (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Both writers are restored in finally even if the run throws.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(output);
        // --data-dir is appended after the test's arguments so every command uses this folder.
        try { return (Program.RunAsync([.. args, "--data-dir", home]).GetAwaiter().GetResult(), output.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    string WriteFile(string name, string text) { var file = Path.Combine(home, name); File.WriteAllText(file, text); return file; }

    [Fact]
    public void ValidateImportEnableAndPaths()
    {
        Assert.Equal(0, Run("--paths").Code);
        var good = WriteFile("good.json", """{"Profiles":[{"Id":"p1","Name":"S","Host":"h","Username":"u"}],"Tasks":[{"Id":"t1","Name":"A","Enabled":false,"ProfileId":"p1","LocalPath":"/data"}]}""");
        // The exact text with its trailing newline is compared.
        Assert.Equal((0, "Gültig: Die Aufgabendatei kann importiert werden." + Environment.NewLine), Run("--validate", good));
        // The task names profile p9, which the file lacks; the error gives the JSON path of the
        // field.
        var bad = Run("--validate", WriteFile("bad.json", """{"Tasks":[{"Id":"t1","Name":"A","ProfileId":"p9","LocalPath":"/data"}]}"""));
        Assert.Equal(1, bad.Code);
        Assert.Contains("Tasks[0].ProfileId", bad.Output);
        Assert.Equal(1, Run("--validate").Code);
        Assert.Contains("1 Profile und 1 Aufgaben", Run("--import", good).Output);
        // The task in good.json is disabled, so none is active until --enable-all.
        Assert.Contains("davon 0 aktiv", Run("--validate-current").Output);
        Assert.Equal(0, Run("--enable-all").Code);
        Assert.Contains("davon 1 aktiv", Run("--validate-current").Output);
        Assert.True(new TaskStore(AppPaths.Discover(home)).Load().Tasks.Single().Enabled);
        Assert.Equal(2, Run("--unbekannt").Code);
        Assert.Equal(0, Run("--help").Code);
    }

    [Fact]
    public void SftpCommandsAgainstTestServer()
    {
        var (profile, local) = (TestEnv.Profile(), TestEnv.TempDir());
        File.WriteAllText(Path.Combine(local, "a.txt"), "a");
        // The remote folder name is unique, so the first check finds it missing and returns 1.
        var task = new TransferTask { Id = "t1", Name = "A", ProfileId = profile.Id, LocalPath = local, RemotePath = "cli-" + Guid.NewGuid().ToString("N") };
        new TaskStore(AppPaths.Discover(home)).Save(new TaskBundle { Profiles = [profile], Tasks = [task] });
        Assert.Equal(0, Run("--probe-profile", profile.Id).Code);
        Assert.Equal(1, Run("--check-remote-dir", profile.Id, task.RemotePath).Code);
        // The task id is given as T1, so the lookup ignores case.
        var run = Run("--run-once", "--task", "T1");
        Assert.Equal(0, run.Code);
        Assert.Contains("\"State\": \"ok\"", run.Output);
        // The upload created the folder, so the same check now passes.
        Assert.Equal(0, Run("--check-remote-dir", profile.Id, task.RemotePath).Code);
        Assert.Contains(task.RemotePath, Run("--list-remote-dirs", profile.Id).Output);
        Assert.Equal(1, Run("--credential-set", "fehlt").Code);
        Assert.Equal(0, Run("--credential-delete", profile.Id).Code);
        Assert.Null(CredentialVault.ReadPassword(profile));
        // With the password deleted, the probe fails.
        Assert.Equal(1, Run("--probe-profile", profile.Id).Code);
    }

    [Fact]
    public void ImportsFromFlingAndUploader()
    {
        var source = WriteFile("profiles.json", """{"profiles":[{"protocol":"sftp","host":"h","port":2222,"username":"u","hostKeyFingerprint":"f"}]}""");
        Assert.Equal(0, Run("--import-existing-sftp", "--source", source).Code);
        var profile = new TaskStore(AppPaths.Discover(home)).Load().Profiles.Single();
        // The whole Folders subtree is deleted in finally.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\NCH Software\Fling\Folders\Cli"))
            foreach (var (name, value) in new[] { ("Type", "ftp"), ("LocalFolder", "/l"), ("Mode", "manual") }) key.SetValue(name, value);
        try
        {
            Assert.Contains("1 FTP-Aufgaben", Run("--import-fling", "--profile", profile.Id).Output);
            Assert.Contains("für 1 vorhandene", Run("--refresh-fling-modes").Output);
        }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\NCH Software\Fling\Folders", false); }
        // profile was loaded right after the JSON import, so its host and port reflect that file.
        Assert.Equal(("h", 2222, TaskExecutionMode.Manual), (profile.Host, profile.Port, new TaskStore(AppPaths.Discover(home)).Load().Tasks.Single().ExecutionMode));
    }
}
