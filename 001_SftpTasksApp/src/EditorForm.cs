using SftpTasks.Core;

namespace SftpTasks.App;

/// <summary>
/// Gemeinsamer Rahmen der Bearbeitungsdialoge: je Zeile Beschriftung, Feld und optional eine Schaltfläche.
/// </summary>
internal abstract class EditorForm : Form
{
    protected readonly ToolTip Tips = new() { AutoPopDelay = 12000, ShowAlways = true };
    private readonly TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12, 10, 12, 4), AutoScroll = true };

    protected EditorForm(string title, int height)
    {
        Text = title;
        Width = 640; Height = height; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 9); Icon = LogoIconFactory.CreateIcon(32);
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Speichern", AutoSize = true };
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Without a DialogResult on the button, the dialog closes only when the input is valid.
        ok.Click += (_, _) => { if (TryAccept()) DialogResult = DialogResult.OK; };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Tips.SetToolTip(ok, "Prüft die Eingaben und übernimmt sie.");
        Tips.SetToolTip(cancel, "Schließt den Dialog ohne Änderungen.");
        Controls.Add(grid); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>
    /// Prüft die Eingaben, setzt bei Erfolg das Ergebnis und meldet sonst alle Mängel.
    /// </summary>
    internal abstract bool TryAccept();

    protected T Row<T>(string caption, string tip, T control, Control? extra = null) where T : Control
    {
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(3, 5, 3, 5);
        grid.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 8, 3, 5) }, 0, row);
        grid.Controls.Add(control, 1, row);
        if (extra is not null) grid.Controls.Add(extra, 2, row);
        Tips.SetToolTip(control, tip);
        return control;
    }

    /// <summary>
    /// The message box appears only on a visible dialog, so tests calling TryAccept never block.
    /// </summary>
    protected bool Accept(IReadOnlyList<ValidationIssue> issues)
    {
        if (issues.Count > 0 && Visible)
            MessageBox.Show(this, "Bitte korrigieren:\n" + string.Join("\n", issues.Select(x => "• " + x.Message)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return issues.Count == 0;
    }
}
