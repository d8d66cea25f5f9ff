using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SftpTasks.Core;

/// <summary>
/// Passwords as generic credentials of the Windows Credential Manager, named "SftpTasks:" + profile Id.
/// </summary>
public static class CredentialVault
{
    private const uint Generic = 1, LocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public static void Save(string profileId, string username, string password)
    {
        // The blob is the password in UTF-16 without terminator, as Windows' own dialogs store it.
        var blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            var credential = new Credential { Type = Generic, TargetName = Target(profileId), UserName = username, CredentialBlob = blob, CredentialBlobSize = (uint)password.Length * 2, Persist = LocalMachine };
            if (!CredWriteW(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Das Passwort für '{profileId}' konnte nicht gespeichert werden.");
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    public static void Delete(string profileId)
    {
        if (!CredDeleteW(Target(profileId), Generic, 0) && Marshal.GetLastWin32Error() is var error and not ErrorNotFound)
            throw new Win32Exception(error, $"Das Passwort für '{profileId}' konnte nicht entfernt werden.");
    }

    /// <summary>
    /// The profile's own credential name where set, else the app's entry for its Id; null if none.
    /// </summary>
    public static string? ReadPassword(ConnectionProfile profile)
    {
        if (!CredReadW(string.IsNullOrEmpty(profile.CredentialTarget) ? Target(profile.Id) : profile.CredentialTarget!, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally { CredFree(pointer); }
    }

    public static bool Exists(string targetName)
    {
        if (!CredReadW(targetName, Generic, 0, out var pointer)) return false;
        CredFree(pointer);
        return true;
    }

    private static string Target(string profileId) => "SftpTasks:" + profileId;

    // CREDENTIALW; strings are marshalled as LPWSTR.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
