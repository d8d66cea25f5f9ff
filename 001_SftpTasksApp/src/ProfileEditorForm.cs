using SftpTasks.Core;

namespace SftpTasks.App;

/// <summary>
/// Legt ein SFTP-Serverprofil an oder bearbeitet es; Passwörter werden hier nicht erfasst.
/// </summary>
internal sealed class ProfileEditorForm : EditorForm
{
    private readonly ConnectionProfile? original;
    private readonly TextBox name, host, username, root, fingerprint;
    private readonly NumericUpDown port;

    public ConnectionProfile? Result { get; private set; }

    public ProfileEditorForm(ConnectionProfile? profile) : base(profile is null ? "Neues SFTP-Profil" : "SFTP-Profil bearbeiten", 300)
    {
        original = profile;
        name = Row("Name", "Frei wählbarer Name des Profils.", new TextBox { Text = profile?.Name ?? "" });
        host = Row("Server", "Hostname oder IP-Adresse des SFTP-Servers.", new TextBox { Text = profile?.Host ?? "" });
        port = Row("Port", "TCP-Port des SFTP-Servers, üblich ist 22.", new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, profile?.Port ?? 22)) });
        username = Row("Benutzername", "Anmeldename auf dem Server. Das Passwort wird separat geschützt hinterlegt.", new TextBox { Text = profile?.Username ?? "" });
        root = Row("Server-Stammordner", "Ordner auf dem Server, unter dem die Zielordner der Aufgaben liegen.", new TextBox { Text = profile?.RemoteRoot ?? "/" });
        fingerprint = Row("SSH-Fingerabdruck", "Fingerabdruck des Server-Hostschlüssels, mit dem die Verbindung abgesichert wird.", new TextBox { Text = profile?.HostKeyFingerprint ?? "" });
    }

    internal override bool TryAccept()
    {
        var profile = new ConnectionProfile
        {
            Id = original?.Id ?? Guid.NewGuid().ToString("N"), Name = name.Text.Trim(), Host = host.Text.Trim(), Port = (int)port.Value,
            Username = username.Text.Trim(), RemoteRoot = root.Text.Trim(), HostKeyFingerprint = fingerprint.Text.Trim(), CredentialTarget = original?.CredentialTarget
        };
        Result = Accept(TaskValidation.Validate(new TaskBundle { Profiles = [profile] })) ? profile : null;
        return Result is not null;
    }
}
