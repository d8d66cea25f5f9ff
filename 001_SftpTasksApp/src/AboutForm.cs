using System.Reflection;

namespace SftpTasks.App;

/// <summary>
/// Zeigt Programmname, Version, Kontakt und Projektpfad.
/// </summary>
internal sealed class AboutForm : Form
{
    public AboutForm()
    {
        Text = "Info über SFTP Aufgaben";
        Width = 520; Height = 280; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 9); Icon = LogoIconFactory.CreateIcon(32);
        var tips = new ToolTip { AutoPopDelay = 12000, ShowAlways = true };
        var company = typeof(AboutForm).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var logo = new PictureBox { Image = LogoIconFactory.CreateIcon(64).ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = 96 };
        var title = new Label { Text = "SFTP Aufgaben", Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI Semibold", 15), TextAlign = ContentAlignment.BottomLeft };
        var info = new Label { Text = $"Version 0.2.2\nKontakt: {(string.IsNullOrWhiteSpace(company) ? "nicht angegeben" : company)}\n\nProjektpfad:", Dock = DockStyle.Top, Height = 76, Padding = new Padding(2, 8, 0, 0) };
        var path = new TextBox { Text = AppContext.BaseDirectory, ReadOnly = true, Dock = DockStyle.Top };
        var text = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 16, 0) };
        // Top-docked controls stack in reverse order of adding.
        text.Controls.Add(path); text.Controls.Add(info); text.Controls.Add(title);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Schließen", DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.Add(close);
        tips.SetToolTip(path, "Ordner, aus dem das Programm läuft; zum Kopieren markierbar.");
        tips.SetToolTip(close, "Schließt das Fenster.");
        Controls.Add(text); Controls.Add(logo); Controls.Add(buttons);
        AcceptButton = close; CancelButton = close;
    }
}
