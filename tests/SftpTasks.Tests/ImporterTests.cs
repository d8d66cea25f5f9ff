/*
 * Tests FlingRegistryImporter, which reads folder entries from a registry key under the current
 * user, and ExistingUploaderImporter, which reads a JSON list of profiles. Each test instance has
 * its own data folder. Store and Uploader build new objects on each access, so every Load sees
 * what earlier calls saved. The credential test writes a generic credential through CredWriteW so
 * that the importer can find it by target name.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class ImporterTests
{
    private const string Folders = @"Software\NCH Software\Fling\Folders";
    private readonly AppPaths paths = AppPaths.Discover(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
    private TaskStore Store => new(paths);
    private ExistingUploaderImporter Uploader => new(Store, new JsonLog(paths));

    private static void Fling(string key, string type, string mode)
    {
        using var task = Registry.CurrentUser.CreateSubKey(Folders + "\\" + key);
        foreach (var (name, value) in new[] { ("Name", key + "!"), ("LocalFolder", "/l/" + key), ("Type", type), ("RemoteFolder", "/r"), ("Mode", mode) })
            task.SetValue(name, value);
    }

    [Fact]
    public void FlingImportAndRefresh()
    {
        // The key is deleted afterwards: never run beside a real one.
        Assert.False(FlingRegistryImporter.IsAvailable());
        try { FlingSteps(); }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Folders, false); }
    }

    private void FlingSteps()
    {
        // Two entries are FTP, one written as "FTP", so the type is matched ignoring case.
        Fling("Site A", "ftp", "realtime");
        Fling("Backup", "local", "manual");
        Fling("Docs", "FTP", "scheduled");
        Assert.True(FlingRegistryImporter.IsAvailable());
        var importer = new FlingRegistryImporter(Store, new JsonLog(paths));
        var preview = importer.Preview();
        Assert.Equal([false, true, true], preview.Select(x => x.IsFtpTask));
        // Previews come in key order here (Backup, Docs, Site A); realtime maps to ChangesOnly,
        // and the Name value is used.
        Assert.Equal(new FlingTaskPreview("Site A!", true, "/l/Site A", "/r", TaskExecutionMode.ChangesOnly), preview[2]);

        // Import needs a stored profile, so it throws before P1 exists.
        Assert.Throws<InvalidOperationException>(() => importer.Import("p1"));
        Store.UpsertProfile(new ConnectionProfile { Id = "P1", Name = "S", Host = "h", Username = "u" });
        // p1 finds P1 ignoring case; three entries, two of them FTP, give (2, 1).
        Assert.Equal(new FlingImportResult(2, 1), importer.Import("p1"));
        var tasks = Store.Load().Tasks;
        // Ids come from the key name, lower-cased, with spaces as dashes and a fling- prefix.
        Assert.Equal(["fling-docs", "fling-site-a"], tasks.Select(x => x.Id));
        // Tasks start disabled and take the stored profile's id casing.
        Assert.All(tasks, x => Assert.True(!x.Enabled && x.ProfileId == "P1"));

        tasks[0].Enabled = true;
        Store.UpsertTask(tasks[0]);
        // Re-importing after a mode change keeps the Enabled flag set on fling-docs.
        Fling("Site A", "ftp", "startup");
        importer.Import("P1");
        Assert.Equal([true, false], Store.Load().Tasks.Select(x => x.Enabled));

        Fling("Docs", "ftp", "manual");
        Assert.Equal(2, importer.RefreshExecutionModes());
        // manual maps to Manual and startup to OnStart.
        Assert.Equal([TaskExecutionMode.Manual, TaskExecutionMode.OnStart], Store.Load().Tasks.Select(x => x.ExecutionMode));
    }

    private string Source(string fingerprint, string credential = "")
    {
        var file = Path.Combine(paths.Home, "profiles.json");
        // Four entries: an ftp one, a named sftp one on Ex.org, an unnamed SFTP one with the same
        // host in lower case and the same port and user, and one with another user and no port.
        File.WriteAllText(file, $$"""
            {"profiles":[{"protocol":"ftp"},{"name":"Web","protocol":"sftp","host":"Ex.org","port":2222,"username":"d",
            "hostKeyFingerprint":"{{fingerprint}}","credentialTarget":"{{credential}}"},{"protocol":"SFTP","host":"ex.org","port":2222,"username":"d"},
            {"protocol":"sftp","host":"ex.org","username":"o"}]}
            """);
        return file;
    }

    [Fact]
    public void UploaderImport()
    {
        var file = Source("k1");
        Assert.Equal(new SharedSftpPreview("Ex.org", 2222, "d", 2, false), Uploader.PreviewSharedSftpProfile(file));
        var first = Uploader.ImportSharedSftpProfile(file);
        // Importing again with fingerprint k2 updates the same profile and returns an equal
        // result.
        Assert.Equal(first, Uploader.ImportSharedSftpProfile(Source("k2")));
        var p = Assert.Single(Store.Load().Profiles);
        // The name comes from the named entry, and an empty credentialTarget is stored as null.
        Assert.Equal((first.ProfileId, "Web", "k2", (string?)null), (p.Id, p.Name, p.HostKeyFingerprint, p.CredentialTarget));

        File.WriteAllText(file, """{"profiles":[{"protocol":"ftp"}]}""");
        Assert.Throws<InvalidDataException>(() => Uploader.PreviewSharedSftpProfile(file));
    }

    /// <summary>
    /// Follows the field order of the Win32 CREDENTIALW structure; strings marshal as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags, Type; public string Target, Comment; public long Written; public int Size; public IntPtr Blob;
        public int Persist, Count; public IntPtr Attributes; public string Alias, User;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] private static extern bool CredWriteW(ref Credential credential, int flags);

    // Needs CredentialVault and advapi32 (under mono its stub library).
    [Fact]
    public void UploaderCredential()
    {
        var target = "sftp-test-" + Guid.NewGuid();
        // No credential exists yet for the new target, but the target is still kept on the
        // profile.
        Assert.False(Uploader.ImportSharedSftpProfile(Source("k", target)).CredentialAvailable);
        Assert.Equal(target, Assert.Single(Store.Load().Profiles).CredentialTarget);
        // A generic credential as the uploader leaves it, for this logon only.
        var credential = new Credential { Type = 1, Target = target, User = "d", Persist = 1 };
        Assert.True(CredWriteW(ref credential, 0));
        Assert.True(Uploader.PreviewSharedSftpProfile(Source("k", target)).CredentialAvailable);
    }
}
