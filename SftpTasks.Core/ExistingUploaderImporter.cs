using System.Text.Json;

namespace SftpTasks.Core;

public sealed record SharedSftpPreview(string Host, int Port, string Username, int MatchingProfiles, bool CredentialAvailable);
public sealed record SharedSftpImportResult(string ProfileId, bool CredentialAvailable);

/// <summary>
/// Takes the first SFTP profile of an existing uploader's profiles.json. Its password stays in
/// the Windows credential the profile names; only that name is kept.
/// </summary>
public sealed class ExistingUploaderImporter(TaskStore store, JsonLog log)
{
    private sealed class SourceFile
    {
        public List<SourceProfile> Profiles { get; set; } = [];
    }

    private sealed class SourceProfile
    {
        public string Name { get; set; } = "";
        public string Protocol { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = 22;
        public string Username { get; set; } = "";
        public string HostKeyFingerprint { get; set; } = "";
        public string CredentialTarget { get; set; } = "";
    }

    public SharedSftpPreview PreviewSharedSftpProfile(string path)
    {
        var (source, matching) = Read(path);
        return new(source.Host, source.Port, source.Username, matching, HasCredential(source));
    }

    /// <summary>
    /// The Id follows host, port and user, so importing the same source again updates the same
    /// profile. Its remote root is kept.
    /// </summary>
    public SharedSftpImportResult ImportSharedSftpProfile(string path)
    {
        var (source, _) = Read(path);
        var id = FlingRegistryImporter.StableId("sftp-", $"{source.Username}-{source.Host}-{source.Port}");
        var existing = store.Load().Profiles.Find(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        store.UpsertProfile(new ConnectionProfile
        {
            Id = id, Name = string.IsNullOrEmpty(source.Name) ? $"{source.Username}@{source.Host}" : source.Name, Host = source.Host, Port = source.Port,
            Username = source.Username, RemoteRoot = existing?.RemoteRoot ?? "/", HostKeyFingerprint = source.HostKeyFingerprint ?? "",
            CredentialTarget = string.IsNullOrEmpty(source.CredentialTarget) ? null : source.CredentialTarget
        });
        var available = HasCredential(source);
        log.Info("import", $"Uploader: SFTP-Profil '{id}' übernommen; Anmeldeinformation {(available ? "vorhanden" : "fehlt")}.");
        return new(id, available);
    }

    private static (SourceProfile Source, int Matching) Read(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"Die Uploader-Konfiguration '{path}' wurde nicht gefunden.", path);
        var sftp = (JsonSerializer.Deserialize<SourceFile>(File.ReadAllText(path), Json.Options)?.Profiles ?? [])
            .Where(x => string.Equals(x.Protocol, "sftp", StringComparison.OrdinalIgnoreCase)).ToList();
        var first = sftp.FirstOrDefault() ?? throw new InvalidDataException($"'{path}' enthält kein SFTP-Profil.");
        return (first, sftp.Count(x => string.Equals(x.Host, first.Host, StringComparison.OrdinalIgnoreCase) && x.Port == first.Port && x.Username == first.Username));
    }

    private static bool HasCredential(SourceProfile source) => !string.IsNullOrEmpty(source.CredentialTarget) && CredentialVault.Exists(source.CredentialTarget);
}
