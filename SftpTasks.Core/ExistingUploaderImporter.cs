namespace SftpTasks.Core;

public sealed record SharedSftpPreview(string Host, int Port, string Username, int MatchingProfiles, bool CredentialAvailable);
public sealed record SharedSftpImportResult(string ProfileId, bool CredentialAvailable);

// SKELETON
public sealed class ExistingUploaderImporter(TaskStore store, JsonLog log)
{
    public SharedSftpPreview PreviewSharedSftpProfile(string path) => throw new NotImplementedException();
    public SharedSftpImportResult ImportSharedSftpProfile(string path) => throw new NotImplementedException();
}
