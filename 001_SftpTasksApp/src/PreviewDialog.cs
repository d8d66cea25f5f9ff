/*
 * Builds a modal window with a pale warning banner holding the explanation above a detail list of
 * the given rows, and reports whether the user confirmed. Columns are sized from their count, each
 * row's first value becomes the item text and the rest become subitems, and the form and ToolTip
 * are disposed when the method returns.
 */
namespace SftpTasks.App;

/// <summary>
/// Zeigt eine tabellarische Vorschau mit sichtbarer Warnung vor dem Schreiben.
/// </summary>
internal static class PreviewDialog
{
    /// <summary>
    /// Zeigt die Vorschau an.
    /// </summary>
    /// <param name="owner">Übergeordnetes Fenster.</param>
    /// <param name="title">Fenstertitel.</param>
    /// <param name="explanation">Unmissverständliche Erläuterung.</param>
    /// <param name="columns">Spaltennamen.</param>
    /// <param name="rows">Anzuzeigende Zeilen.</param>
    /// <param name="confirmText">Beschriftung der Bestätigungs-Schaltfläche.</param>
    public static bool Confirm(IWin32Window owner, string title, string explanation, IReadOnlyList<string> columns, IEnumerable<string[]> rows, string confirmText)
    {
        using var form = new Form
        {
            Text = title,
            Width = 1040,
            Height = 610,
            MinimumSize = new Size(760, 450),
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 9),
            Icon = LogoIconFactory.CreateIcon(32)
        };
        using var tips = new ToolTip { AutoPopDelay = 12000, ShowAlways = true };
        var warning = new Panel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(16), BackColor = Color.FromArgb(255, 248, 224) };
        var icon = new PictureBox { Image = SystemIcons.Warning.ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = 48 };
        var text = new Label { Text = explanation, Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(10, 2, 2, 2) };
        // The Fill label is added before the Left icon so the icon claims its edge first and the
        // label takes the remaining width.
        warning.Controls.Add(text); warning.Controls.Add(icon);
        var grid = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        // Width is 930 split evenly but at least 105 pixels: 4 columns give 232 each, 10 columns
        // give 93 and are raised to 105; with no columns the loop body never runs, so no division
        // by zero occurs.
        foreach (var column in columns) grid.Columns.Add(column, Math.Max(105, 930 / columns.Count));
        foreach (var rowValues in rows)
        {
            // An empty row array yields an item with empty text and no subitems.
            var item = new ListViewItem(rowValues.FirstOrDefault() ?? string.Empty);
            foreach (var value in rowValues.Skip(1)) item.SubItems.Add(value);
            grid.Items.Add(item);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var confirm = new Button { Text = confirmText, AutoSize = true, Padding = new Padding(8, 2, 8, 2), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Abbrechen", AutoSize = true, Padding = new Padding(8, 2, 8, 2), DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(confirm); buttons.Controls.Add(cancel);
        tips.SetToolTip(grid, "Vollständige Vorschau der erkannten Einträge. Prüfen Sie Quelle, Ziel und Ausführungsart vor der Übernahme.");
        tips.SetToolTip(confirm, "Bestätigt die angezeigte Übernahme.");
        tips.SetToolTip(cancel, "Bricht ab, ohne Konfigurationen zu ändern.");
        form.Controls.Add(grid); form.Controls.Add(warning); form.Controls.Add(buttons);
        form.AcceptButton = confirm; form.CancelButton = cancel;
        // Only the confirm button returns OK; Cancel, Escape or closing the window yields false.
        return form.ShowDialog(owner) == DialogResult.OK;
    }
}
