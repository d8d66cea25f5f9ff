using System.Text.Json;

namespace SftpTasks.App;

/// <summary>
/// Zeigt die JSON-Protokolle lesbar an und speichert auf Wunsch eine Kopie.
/// </summary>
internal sealed class LogViewerForm : Form
{
    private readonly ListBox files = new() { Dock = DockStyle.Left, Width = 230, DisplayMember = nameof(FileInfo.Name), IntegralHeight = false };
    private readonly ListView rows = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };

    public LogViewerForm(string logsFolder)
    {
        Text = "Protokolle";
        Width = 1040; Height = 620; MinimumSize = new Size(700, 400); StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9); Icon = LogoIconFactory.CreateIcon(32);
        var tips = new ToolTip { AutoPopDelay = 12000, ShowAlways = true };
        rows.Columns.Add("Zeit", 140); rows.Columns.Add("Stufe", 60); rows.Columns.Add("Kategorie", 120); rows.Columns.Add("Meldung", 600);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Schließen", DialogResult = DialogResult.Cancel, AutoSize = true };
        var save = new Button { Text = "Kopie speichern …", AutoSize = true };
        buttons.Controls.Add(close); buttons.Controls.Add(save);
        tips.SetToolTip(files, "Protokolldateien, die neueste zuerst.");
        tips.SetToolTip(rows, "Einträge der gewählten Datei: Zeit, Stufe, Bereich und Meldung.");
        tips.SetToolTip(save, "Speichert eine unveränderte Kopie der gewählten Protokolldatei.");
        tips.SetToolTip(close, "Schließt das Fenster.");
        files.SelectedIndexChanged += (_, _) => ShowFile();
        save.Click += (_, _) => SaveCopy();
        Controls.Add(rows); Controls.Add(files); Controls.Add(buttons);
        CancelButton = close;
        if (Directory.Exists(logsFolder))
            files.Items.AddRange(new DirectoryInfo(logsFolder).GetFiles("*.jsonl").OrderByDescending(x => x.LastWriteTimeUtc).ToArray<object>());
        if (files.Items.Count > 0) files.SelectedIndex = 0;
    }

    /// <summary>
    /// The log may be appended to while it is open, so it is read with write sharing allowed.
    /// </summary>
    private static FileStream Open(FileInfo file) => new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    private void ShowFile()
    {
        rows.BeginUpdate();
        rows.Items.Clear();
        if (files.SelectedItem is FileInfo file)
        {
            using var reader = new StreamReader(Open(file));
            while (reader.ReadLine() is { } line)
            {
                if (line.Trim().Length == 0) continue;
                string[] cells;
                try
                {
                    using var json = JsonDocument.Parse(line);
                    string Get(string name) => json.RootElement.TryGetProperty(name, out var value) ? value.ToString() : "";
                    var time = Get("Timestamp");
                    cells = [DateTimeOffset.TryParse(time, out var at) ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : time, Get("Level"), Get("Category"), Get("Message")];
                }
                // A damaged line is still shown, as it stands.
                catch (JsonException) { cells = ["", "", "", line]; }
                rows.Items.Add(new ListViewItem(cells));
            }
        }
        rows.EndUpdate();
    }

    private void SaveCopy()
    {
        if (files.SelectedItem is not FileInfo file) return;
        using var dialog = new SaveFileDialog { FileName = file.Name, Filter = "Protokoll (*.jsonl)|*.jsonl|Alle Dateien (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var source = Open(file);
            using var target = File.Create(dialog.FileName);
            source.CopyTo(target);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Kopie nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
