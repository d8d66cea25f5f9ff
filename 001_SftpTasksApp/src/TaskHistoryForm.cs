/*
 * Shows one task's run history as either its successful or its failed runs. Entries are read from
 * the run history store, filtered by level, and listed with local time and the first message line.
 * Selecting a row shows its full message in the read-only box below.
 */
using SftpTasks.Core;

namespace SftpTasks.App;

internal sealed class TaskHistoryForm : Form
{
    private readonly ListView entries;
    private readonly TextBox details;
    private readonly ToolTip tips = new() { AutoPopDelay = 12000, InitialDelay = 350, ShowAlways = true };

    public TaskHistoryForm(AppPaths paths, TransferTask task, bool successful)
    {
        Text = successful ? "Erfolgreiche Läufe – " + task.Name : "Nicht erfolgreiche Läufe – " + task.Name;
        Width = 920;
        Height = 620;
        MinimumSize = new Size(650, 420);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.0F);
        Icon = LogoIconFactory.CreateIcon(32);

        var title = new Label
        {
            Text = successful ? "Erfolgreiche Übertragungsversuche" : "Fehlgeschlagene Übertragungsversuche mit Ursache",
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(14, 12, 8, 4),
            Font = new Font("Segoe UI Semibold", 13.0F)
        };

        entries = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false
        };
        entries.Columns.Add("Zeitpunkt", 155, HorizontalAlignment.Left);
        entries.Columns.Add("Ergebnis", 720, HorizontalAlignment.Left);
        // The handler reads the full message from the row's Tag. With zero or several rows
        // selected, the box is cleared. It can refer to details before that field is assigned
        // because it only runs after the constructor has created the box.
        entries.SelectedIndexChanged += (_, _) =>
            details.Text = entries.SelectedItems.Count == 1 ? (string)entries.SelectedItems[0].Tag! : "";

        details = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 150,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false
        };

        // Level is compared case-insensitively, so "INFO" also counts as successful. Entries with
        // any level other than info or error appear in neither view. The order from ReadEntries is
        // kept.
        var entriesForDisplay = new RunHistoryStore(paths).ReadEntries(task.Id)
            .Where(x => successful
                ? string.Equals(x.Level, "info", StringComparison.OrdinalIgnoreCase)
                : string.Equals(x.Level, "error", StringComparison.OrdinalIgnoreCase))
            .ToList();
        entries.BeginUpdate();
        foreach (var entry in entriesForDisplay)
        {
            // Carriage returns are stripped first, so "Timeout\r\nHost x" yields "Timeout" for the
            // column while the whole message stays in Tag.
            var firstLine = entry.Message.Replace("\r", "").Split(['\n'], StringSplitOptions.None)[0];
            var item = new ListViewItem(entry.Timestamp.ToLocalTime().ToString("g")) { Tag = entry.Message };
            item.SubItems.Add(firstLine);
            entries.Items.Add(item);
        }
        entries.EndUpdate();
        // Selecting the first row fires the handler, so the details box is filled when the form
        // opens.
        if (entries.Items.Count > 0) entries.Items[0].Selected = true;

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8) };
        var close = new Button { Text = "Schließen", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.OK };
        buttons.Controls.Add(close);

        tips.SetToolTip(entries, "Alle protokollierten Einträge dieser Aufgabe. Anklicken zeigt die vollständige Meldung unten.");
        tips.SetToolTip(details, "Vollständige technische Meldung einschließlich der konkreten Fehlerursache.");
        tips.SetToolTip(close, "Schließt das Protokollfenster.");

        // Docked controls added later are laid out first. The title takes the top, the buttons and
        // then the details take the bottom, and the list fills what remains.
        Controls.Add(entries);
        Controls.Add(details);
        Controls.Add(buttons);
        Controls.Add(title);
        // Enter and Escape both close the form with DialogResult.OK.
        AcceptButton = close;
        CancelButton = close;
    }
}
