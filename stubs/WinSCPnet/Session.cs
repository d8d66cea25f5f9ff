// STAND-IN for the WinSCP .NET assembly (WinSCPnet.dll), which cannot be had here. It holds only the
// members SftpTasks.Core calls, shaped like WinSCP's public API, and does the SFTP work through SSH.NET.
using Renci.SshNet;

namespace WinSCP;

public enum Protocol { Sftp }

public sealed class SessionOptions
{
    public Protocol Protocol { get; set; }
    public string HostName { get; set; } = "";
    public int PortNumber { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    // As WinSCP writes it, "ssh-ed25519 255 base64-of-SHA-256"; only the last token is compared.
    public string SshHostKeyFingerprint { get; set; } = "";
}

public class SessionException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class SessionRemoteException(string message, Exception? inner = null) : SessionException(message, inner);

public sealed record RemoteFileInfo(string Name, bool IsDirectory, long Length, DateTime LastWriteTime)
{
    public bool IsThisDirectory => Name == ".";
    public bool IsParentDirectory => Name == "..";
}

public sealed record RemoteDirectoryInfo(IReadOnlyList<RemoteFileInfo> Files);

public sealed class TransferOperationResult(SessionRemoteException? failure)
{
    public void Check() { if (failure is not null) throw failure; }
}

public sealed class Session : IDisposable
{
    private SftpClient? client;

    private SftpClient Client => client ?? throw new InvalidOperationException("Session is not opened");

    public void Open(SessionOptions options)
    {
        string? found = null;
        var candidate = Connect(options, fingerprint => Token(found = fingerprint) == Token(options.SshHostKeyFingerprint));
        // SSH.NET only says the key exchange failed when the key is refused; WinSCP names the key.
        client = candidate ?? throw new SessionRemoteException($"Host key does not match configured key fingerprint \"{options.SshHostKeyFingerprint}\". Host key fingerprint is {found}.");
    }

    public string ScanFingerprint(SessionOptions options, string algorithm)
    {
        string? found = null;
        Connect(options, fingerprint => (found = fingerprint) is null)?.Dispose();
        return found!;
    }

    public RemoteDirectoryInfo ListDirectory(string path)
        => Remote(() => new RemoteDirectoryInfo(Client.ListDirectory(path).Select(x => new RemoteFileInfo(x.Name, x.IsDirectory, x.Length, x.LastWriteTime)).ToList()));

    public bool FileExists(string path) => Remote(() => Client.Exists(path));

    public void CreateDirectory(string path) => Remote(() => { Client.CreateDirectory(path); return 0; });

    // One file to a full remote path; its time is kept, as WinSCP does by default.
    public TransferOperationResult PutFiles(string localPath, string remotePath)
    {
        try
        {
            using (var stream = File.OpenRead(localPath)) Client.UploadFile(stream, remotePath, true);
            Client.SetLastWriteTimeUtc(remotePath, File.GetLastWriteTimeUtc(localPath));
            return new(null);
        }
        catch (Exception error) { return new(new SessionRemoteException(error.Message, error)); }
    }

    public void Dispose() => client?.Dispose();

    // trust decides on the server's key in WinSCP's format; null when it refused.
    private static SftpClient? Connect(SessionOptions options, Func<string, bool> trust)
    {
        var candidate = new SftpClient(options.HostName, options.PortNumber == 0 ? 22 : options.PortNumber, options.UserName, options.Password);
        var refused = false;
        // WinSCP, like PuTTY, gives ed25519 keys 255 bits where SSH.NET says 256.
        candidate.HostKeyReceived += (_, e) => refused = !(e.CanTrust = trust($"{e.HostKeyName} {(e.HostKeyName == "ssh-ed25519" ? 255 : e.KeyLength)} {e.FingerPrintSHA256}"));
        try { candidate.Connect(); return candidate; }
        catch (Exception error)
        {
            candidate.Dispose();
            if (refused) return null;
            throw new SessionRemoteException(error.Message, error);
        }
    }

    private static string Token(string fingerprint) => fingerprint.Trim().Split(' ').Last().Replace("SHA256:", "").TrimEnd('=');

    private static T Remote<T>(Func<T> action)
    {
        try { return action(); }
        catch (Exception error) when (error is not SessionException and not InvalidOperationException) { throw new SessionRemoteException(error.Message, error); }
    }
}
