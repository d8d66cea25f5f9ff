namespace SftpTasks.Core;

// SKELETON: Windows Credential Manager through advapi32.
public static class CredentialVault
{
    public static void Save(string profileId, string username, string password) => throw new NotImplementedException();
    public static void Delete(string profileId) => throw new NotImplementedException();
    /// <summary>
    /// The profile's own credential name where set, else the app's entry for its Id; null if none.
    /// </summary>
    public static string? ReadPassword(ConnectionProfile profile) => throw new NotImplementedException();
    public static bool Exists(string targetName) => throw new NotImplementedException();
}
