using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class CliTests
{
    readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(output);
        try { return (Program.RunAsync([.. args, "--data-dir", home]).GetAwaiter().GetResult(), output.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    string WriteFile(string name, string text) { var file = Path.Combine(home, name); File.WriteAllText(file, text); return file; }

    [Fact]
    public void ValidateImportEnableAndPaths()
    {
        Assert.Equal(0, Run("--paths").Code);
        var good = WriteFile("good.json", """{"Profiles":[{"Id":"p1","Name":"S","Host":"h","Username":"u"}],"Tasks":[{"Id":"t1","Name":"A","Enabled":false,"ProfileId":"p1","LocalPath":"/data"}]}""");
        Assert.Equal((0, "Gültig: Die Aufgabendatei kann importiert werden." + Environment.NewLine), Run("--validate", good));
        var bad = Run("--validate", WriteFile("bad.json", """{"Tasks":[{"Id":"t1","Name":"A","ProfileId":"p9","LocalPath":"/data"}]}"""));
        Assert.Equal(1, bad.Code);
        Assert.Contains("Tasks[0].ProfileId", bad.Output);
        Assert.Equal(1, Run("--validate").Code);
        Assert.Contains("1 Profile und 1 Aufgaben", Run("--import", good).Output);
        Assert.Contains("davon 0 aktiv", Run("--validate-current").Output);
        Assert.Equal(0, Run("--enable-all").Code);
        Assert.Contains("davon 1 aktiv", Run("--validate-current").Output);
        Assert.True(new TaskStore(AppPaths.Discover(home)).Load().Tasks.Single().Enabled);
        Assert.Equal(2, Run("--unbekannt").Code);
        Assert.Equal(0, Run("--help").Code);
    }
}
