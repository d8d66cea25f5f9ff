/*
 * Wraps WinSCP SFTP sessions for a login probe, a listing of the folders under a profile's remote
 * root, a check that a remote folder exists, and an upload of a task's local files. Each operation
 * runs on the thread pool through Run, which opens a session with the stored password and the
 * profile's host key fingerprint, logs the outcome and turns any exception into a failed result.
 * Upload builds remote paths with CombineRemote, lists each remote folder at most once and creates
 * missing folders before putting files.
 */
using System.Text.RegularExpressions;
using WinSCP;

namespace SftpTasks.Core;

public sealed record ProbeResult(bool Success, string Message);
public sealed record DirectoryListResult(bool Success, IReadOnlyList<string> Directories, string Message);
public sealed record DirectoryCheckResult(bool Success, bool Exists, string Message);
/// <summary>
/// Uploaded and Skipped hold the counts reached so far, so a failed run still reports how far it
/// got.
/// </summary>
public sealed record UploadResult(bool Success, int Uploaded, int Skipped, string Message);

/// <summary>
/// SFTP through WinSCP. Failures come back as results with a German message, never as exceptions.
/// </summary>
public sealed class WinScpTransferEngine(JsonLog log)
{
    public async Task<ProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        var (success, message) = await Run(profile, "Profil " + profile.Name, cancellationToken, session =>
        {
            var root = CombineRemote(profile.RemoteRoot, "");
            return $"Anmeldung an {profile.Host}:{profile.Port} erfolgreich, Hostschlüssel bestätigt, Server-Root {root} lesbar ({Entries(session, root).Count} Einträge).";
        });
        return new(success, message);
    }

    public async Task<DirectoryListResult> ListDirectoriesAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        List<string> names = [];
        var (success, message) = await Run(profile, "Profil " + profile.Name, cancellationToken, session =>
        {
            var root = CombineRemote(profile.RemoteRoot, "");
            // Only the root's direct entries are used, sorted case-insensitively.
            names = Entries(session, root).Where(x => x.IsDirectory).Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            return $"{names.Count} Ordner unter {root} gefunden.";
        });
        return new(success, success ? names : [], message);
    }

    // Success says the login worked; Exists whether the folder is there.
    public async Task<DirectoryCheckResult> CheckDirectoryAsync(ConnectionProfile profile, string remoteDir, CancellationToken cancellationToken)
    {
        var exists = false;
        var (success, message) = await Run(profile, "Profil " + profile.Name, cancellationToken, session =>
        {
            var path = CombineRemote(profile.RemoteRoot, remoteDir);
            exists = session.FileExists(path);
            return $"Der Server-Zielordner {path} " + (exists ? "ist vorhanden." : "fehlt.");
        });
        return new(success, exists, message);
    }

    /// <summary>
    /// Null changedFiles means a full comparison of LocalPath against the server.
    /// </summary>
    public async Task<UploadResult> UploadAsync(ConnectionProfile profile, TransferTask task, IReadOnlyCollection<string>? changedFiles, CancellationToken cancellationToken)
    {
        int uploaded = 0, skipped = 0;
        var (success, message) = await Run(profile, "Aufgabe " + task.Name, cancellationToken, session =>
        {
            // The local root is made absolute and loses a trailing separator, so the prefix check
            // and the Substring below, which skips local.Length + 1 characters, line up.
            var local = Path.GetFullPath(task.LocalPath).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(local)) throw new Failure($"Der lokale Quellordner {local} fehlt.");
            var target = CombineRemote(profile.RemoteRoot, task.RemotePath);
            // Per remote folder its files by name, read once; null while the folder is missing.
            var folders = new Dictionary<string, Dictionary<string, RemoteFileInfo>?>();
            Dictionary<string, RemoteFileInfo>? Listing(string folder)
            {
                // A missing folder is cached as null so it is not queried again; Create later
                // replaces it with an empty listing.
                if (!folders.TryGetValue(folder, out var files))
                    folders[folder] = files = session.FileExists(folder) ? session.ListDirectory(folder).Files.Where(x => !x.IsDirectory).ToDictionary(x => x.Name) : null;
                return files;
            }
            void Create(string folder)
            {
                if (Listing(folder) is not null) return;
                // Parents are created first by recursion: for /a/b/c it checks /a/b, then /a, and
                // stops at the first one that exists. A cut at index 0 stands for the root "/",
                // which is never created.
                if (folder.LastIndexOf('/') is > 0 and var cut) Create(folder.Substring(0, cut));
                session.CreateDirectory(folder);
                folders[folder] = [];
            }
            // Changed paths are made absolute. With no list given, every file below the local root
            // is walked.
            foreach (var file in changedFiles?.Select(Path.GetFullPath) ?? Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(file);
                // Files outside the local root or filtered out by the masks are skipped without
                // being counted. An empty include mask admits all files, and an empty exclude mask
                // excludes none.
                if (!file.StartsWith(local + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Matches(name, task.IncludeMask, true) || Matches(name, task.ExcludeMask, false)) continue;
                var info = new FileInfo(file);
                // A listed path that has since vanished counts as skipped.
                if (!info.Exists) { skipped++; continue; }
                // The file's directory relative to the local root is mapped under the target:
                // C:\src\a\b.txt with root C:\src gives target + "/a", and a file directly in the
                // root goes to the target itself.
                var folder = CombineRemote(target, Path.GetDirectoryName(file.Substring(local.Length + 1)) ?? "");
                // SFTP keeps whole seconds, so a remote copy less than a second older counts as current.
                if (changedFiles is null && Listing(folder)?.TryGetValue(name, out var remote) == true && remote.Length == info.Length
                    && (info.LastWriteTimeUtc - remote.LastWriteTime.ToUniversalTime()).TotalSeconds < 1) { skipped++; continue; }
                Create(folder);
                // Check throws when the transfer failed, which ends the whole run as a failure
                // through Run's catch.
                session.PutFiles(file, CombineRemote(folder, name)).Check();
                uploaded++;
            }
            return $"{uploaded} Dateien nach {target} hochgeladen, {skipped} übersprungen.";
        });
        return new(success, uploaded, skipped, message);
    }

    /// <summary>
    /// Joins with '/', backslashes read as '/'; no doubled or trailing slash except the root "/".
    /// </summary>
    public static string CombineRemote(string root, string path)
    {
        // Empty segments are dropped, so "/data/" with "\sub\x" gives "data/sub/x" before the
        // leading slash is restored.
        var joined = string.Join("/", (root + "/" + path).Replace('\\', '/').Split(['/'], StringSplitOptions.RemoveEmptyEntries));
        // Only the root decides whether the result is absolute. Root "/" with "" joins to empty
        // and returns "/", while root "home" gives a relative path.
        return root.Replace('\\', '/').StartsWith("/") ? "/" + joined : joined;
    }

    private Task<(bool Success, string Message)> Run(ConnectionProfile profile, string subject, CancellationToken cancellationToken, Func<Session, string> work) => Task.Run(() =>
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var session = Open(profile);
            var message = work(session);
            log.Info("transfer", $"{subject}: {message}");
            return (true, message);
        }
        catch (Exception error)
        {
            // Cancellation and Failure messages are shown unchanged; any other exception gets a
            // generic failure prefix.
            var message = error switch { OperationCanceledException => "Der Vorgang wurde abgebrochen.", Failure => error.Message, _ => "Der Vorgang ist fehlgeschlagen: " + error.Message };
            log.Error("transfer", $"{subject}: {message}");
            return (false, message);
        }
    });

    private static Session Open(ConnectionProfile profile)
    {
        var password = CredentialVault.ReadPassword(profile) ?? throw new Failure($"Für das Profil {profile.Name} ist kein Passwort gespeichert.");
        var options = new SessionOptions { Protocol = Protocol.Sftp, HostName = profile.Host, PortNumber = profile.Port, UserName = profile.Username, Password = password, SshHostKeyFingerprint = profile.HostKeyFingerprint };
        var session = new Session();
        try
        {
            session.Open(options);
            return session;
        }
        catch (SessionException error)
        {
            session.Dispose();
            // WinSCP names causes in English words only; reading the server's key again tells them apart.
            string actual;
            // If even a fingerprint scan fails, the server is reported as unreachable and the
            // scanned key is not compared.
            try { using var scan = new Session(); actual = scan.ScanFingerprint(options, "SHA-256"); }
            catch (SessionException) { throw new Failure($"Der Server {profile.Host}:{profile.Port} ist nicht erreichbar: {error.Message}"); }
            // Fingerprints are compared by their hash part only, so a different prefix or padding
            // does not count as a mismatch. A profile with no stored key is reported as such.
            if (Token(actual) != Token(profile.HostKeyFingerprint))
                throw new Failure((profile.HostKeyFingerprint.Length == 0 ? "Für das Profil ist kein Hostschlüssel hinterlegt." : "Der Hostschlüssel des Servers stimmt nicht mit dem hinterlegten überein.") + " Der Server meldet: " + actual);
            // Reached only when the server answered and its key matches the stored one, so the
            // login itself is reported as refused.
            throw new Failure($"Die Anmeldung als {profile.Username} wurde abgelehnt: Benutzername oder Passwort ist falsch. Meldung: {error.Message}");
        }
    }

    /// <summary>
    /// The "." and ".." entries are dropped, so the probe counts only real entries.
    /// </summary>
    private static List<RemoteFileInfo> Entries(Session session, string folder) => session.ListDirectory(folder).Files.Where(x => !x.IsThisDirectory && !x.IsParentDirectory).ToList();

    // The hash of "ssh-ed25519 255 hash", "SHA256:hash" or a padded one.
    private static string Token(string fingerprint) => fingerprint.Trim().Split(' ').Last().Replace("SHA256:", "").TrimEnd('=');

    // Semicolon-separated wildcards (* and ?) on the file name, ignoring case.
    private static bool Matches(string name, string masks, bool whenEmpty)
    {
        var patterns = masks.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // Each mask becomes an anchored regex: "*.tmp" turns into ^.*\.tmp$, so "a.TMP" matches
        // and "a.tmp.bak" does not.
        return patterns.Count == 0 ? whenEmpty : patterns.Any(x => Regex.IsMatch(name, "^" + Regex.Escape(x).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Carries messages meant for the user; Run passes them through without the generic prefix.
    /// </summary>
    private sealed class Failure(string message) : Exception(message);
}
