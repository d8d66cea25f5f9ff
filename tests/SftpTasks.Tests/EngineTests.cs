/*
 * Runs WinScpTransferEngine and CredentialVault against the SFTP test server from TestEnv. Each
 * test gets a new instance, so it has a new profile with its own id and stored password, and a log
 * in a temporary folder. Upload tests write local files, upload them, then read the results under
 * profile.RemoteRoot on the local disk, where the server's files are reachable. Results are
 * reduced to success, uploaded and skipped counts.
 */
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class EngineTests
{
    private readonly WinScpTransferEngine engine = new(new JsonLog(TestEnv.Paths()));
    private readonly ConnectionProfile profile = TestEnv.Profile();

    [Fact]
    public async Task ProbeLogsIn() => Assert.True((await engine.ProbeAsync(profile, default)).Success);

    [Fact]
    public async Task ProbeNamesServerKeyWhenFingerprintDiffers()
    {
        // 43 base64 characters is the unpadded length of a SHA-256 digest, so the fingerprint is
        // well formed but wrong; the message must name the server's real one.
        profile.HostKeyFingerprint = "ssh-ed25519 255 " + new string('A', 43);
        var result = await engine.ProbeAsync(profile, default);
        Assert.False(result.Success);
        Assert.Contains("Hostschlüssel", result.Message);
        Assert.Contains(TestEnv.Var("FINGERPRINT"), result.Message);
    }

    [Fact]
    public async Task ProbeNamesMissingPassword()
    {
        CredentialVault.Delete(profile.Id);
        var result = await engine.ProbeAsync(profile, default);
        Assert.False(result.Success);
        Assert.Contains("kein Passwort", result.Message);
    }

    [Fact]
    public async Task ListsAndChecksFolders()
    {
        var name = Guid.NewGuid().ToString("N");
        // Folders are made on disk under the server root, not over SFTP.
        Directory.CreateDirectory(Path.Combine(profile.RemoteRoot, name, "sub"));
        Assert.Contains(name, (await engine.ListDirectoriesAsync(profile, default)).Directories);
        // A backslash is accepted as a remote separator.
        Assert.True((await engine.CheckDirectoryAsync(profile, name + "\\sub", default)).Exists);
        Assert.False((await engine.CheckDirectoryAsync(profile, name + "/none", default)).Exists);
    }

    [Fact]
    public async Task FullComparisonUploadsNewAndChangedFiles()
    {
        // Masks are split on ';' and *.CSV must match size.csv, so matching ignores case; the
        // masks also apply inside sub, and skip* excludes skip.txt.
        var (task, remote) = NewTask("*.txt;*.CSV", "skip*");
        Write(task, "same.txt", "a");
        Write(task, "sub/size.csv", "b");
        Write(task, "sub/time.txt", "c");
        Write(task, "skip.txt", "x");
        Write(task, "other.log", "y");
        Assert.Equal((true, 3, 0), Counts(await engine.UploadAsync(profile, task, null, default)));
        Write(task, "sub/size.csv", "bb");
        Write(task, "sub/time.txt", "C");
        // time.txt keeps its size, so only its later time marks it as changed.
        File.SetLastWriteTimeUtc(Path.Combine(task.LocalPath, "sub/time.txt"), DateTime.UtcNow.AddMinutes(1));
        Write(task, "new.txt", "d");
        // size.csv, time.txt and new.txt are uploaded; same.txt is skipped as unchanged.
        Assert.Equal((true, 3, 1), Counts(await engine.UploadAsync(profile, task, null, default)));
        Assert.Equal("bb|C|d", string.Join("|", new[] { "sub/size.csv", "sub/time.txt", "new.txt" }.Select(x => File.ReadAllText(Path.Combine(remote, x)))));
        Assert.False(File.Exists(Path.Combine(remote, "skip.txt")) || File.Exists(Path.Combine(remote, "other.log")));
    }

    [Fact]
    public async Task ChangedFilesUploadsOnlyThose()
    {
        var (task, remote) = NewTask("*", "");
        Write(task, "a.txt", "a");
        Write(task, "b.txt", "b");
        // Only the listed paths are considered: a.txt is uploaded, gone.txt does not exist, and
        // b.txt stays local; the result counts one upload and one skip.
        Assert.Equal((true, 1, 1), Counts(await engine.UploadAsync(profile, task, [Path.Combine(task.LocalPath, "a.txt"), Path.Combine(task.LocalPath, "gone.txt")], default)));
        Assert.True(File.Exists(Path.Combine(remote, "a.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "b.txt")));
    }

    /// <summary>
    /// Joins with single slashes, turns backslashes into slashes and drops repeated and trailing
    /// ones; "/data" with "\a\b/" gives "/data/a/b".
    /// </summary>
    [Theory]
    [InlineData("/", "", "/")]
    [InlineData("/data/", "out", "/data/out")]
    [InlineData("/data", "\\a\\b/", "/data/a/b")]
    [InlineData("\\", "x//y", "/x/y")]
    public void CombineRemoteJoins(string root, string path, string expected) => Assert.Equal(expected, WinScpTransferEngine.CombineRemote(root, path));

    [Fact]
    public void VaultSavesReadsAndDeletes()
    {
        CredentialVault.Save(profile.Id, "u", "pä߀");
        // Another profile whose CredentialTarget is sftptasks: plus the upper-cased id still finds
        // the password, so the target lookup ignores case.
        Assert.Equal("pä߀", CredentialVault.ReadPassword(new() { Id = "x", CredentialTarget = "sftptasks:" + profile.Id.ToUpperInvariant() }));
        CredentialVault.Delete(profile.Id);
        // Deleting an absent entry a second time must not throw.
        CredentialVault.Delete(profile.Id);
        Assert.Null(CredentialVault.ReadPassword(profile));
        Assert.False(CredentialVault.Exists("SftpTasks:" + profile.Id));
    }

    private (TransferTask Task, string Remote) NewTask(string include, string exclude)
    {
        // RemotePath is new and two levels deep, so the upload must create the remote folders.
        var task = new TransferTask { Name = "Test", LocalPath = TestEnv.TempDir(), RemotePath = Guid.NewGuid().ToString("N") + "/ziel", IncludeMask = include, ExcludeMask = exclude };
        return (task, Path.Combine(profile.RemoteRoot, task.RemotePath));
    }

    private static void Write(TransferTask task, string relative, string text)
    {
        var file = Path.Combine(task.LocalPath, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private static (bool, int, int) Counts(UploadResult result) => (result.Success, result.Uploaded, result.Skipped);
}
