using SftpTasks.Core;

namespace SftpTasks.Tests;

/// <summary>
/// The test server that tests/sshd.sh starts (SFTP_TEST_* variables) and throwaway folders.
/// </summary>
internal static class TestEnv
{
    // Keeps the advapi32 stand-in's credentials out of the home folder.
    static TestEnv() => Environment.SetEnvironmentVariable("SFTPTASKS_CREDENTIALS", TempDir());

    public static string Var(string name) => Environment.GetEnvironmentVariable("SFTP_TEST_" + name) ?? throw new InvalidOperationException($"SFTP_TEST_{name} fehlt: Tests mit tests/run.sh starten.");

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sftptasks-" + Guid.NewGuid().ToString("N"))).FullName;

    public static AppPaths Paths() => AppPaths.Discover(TempDir());

    /// <summary>
    /// A profile for the test server whose password is in the vault.
    /// </summary>
    public static ConnectionProfile Profile()
    {
        var profile = new ConnectionProfile { Id = Guid.NewGuid().ToString("N"), Name = "Test", Host = Var("HOST"), Port = int.Parse(Var("PORT")), Username = Var("USER"), RemoteRoot = Var("ROOT"), HostKeyFingerprint = Var("FINGERPRINT") };
        CredentialVault.Save(profile.Id, profile.Username, Var("PASSWORD"));
        return profile;
    }
}
