/*
 * Collects a password for the named profile in a masked text box inside a fixed-size modal dialog;
 * Save and Cancel close it through their DialogResult values and Password then exposes the typed
 * text.
 */
namespace SftpTasks.App;

/// <summary>
/// Maskierter Passwortdialog ohne Klartextanzeige.
/// </summary>
internal sealed class PasswordDialog : Form
{
    private readonly TextBox password = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill };

    public string Password => password.Text;

    public PasswordDialog(string profileName)
    {
        Text = "SFTP-Passwort hinterlegen";
        Width = 430; Height = 170; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 9); Icon = LogoIconFactory.CreateIcon(32);
        var tips = new ToolTip { AutoPopDelay = 12000, ShowAlways = true };
        var label = new Label { Text = $"Passwort für „{profileName}“:", Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleLeft };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Speichern", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Right-to-left flow places the first-added Save button at the right edge.
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        tips.SetToolTip(password, "Das Passwort wird verdeckt eingegeben und geschützt in der Windows-Anmeldeinformationsverwaltung gespeichert.");
        tips.SetToolTip(ok, "Speichert das Passwort geschützt in Windows.");
        tips.SetToolTip(cancel, "Bricht ab, ohne das Passwort zu verändern.");
        // The ToolTip is held in no field, so the text box's Tag keeps a reference to it.
        password.Tag = tips;
        // The Fill box is added first so the later Top label and Bottom buttons claim their edges
        // before it takes the remaining space.
        Controls.Add(password); Controls.Add(label); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
    }
}
