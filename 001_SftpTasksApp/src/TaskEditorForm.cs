using SftpTasks.Core;

namespace SftpTasks.App;

/// <summary>
/// Legt eine SFTP-Aufgabe an oder bearbeitet sie.
/// </summary>
internal sealed class TaskEditorForm : EditorForm
{
    private readonly IReadOnlyList<ConnectionProfile> profiles;
    private readonly IReadOnlyList<TransferTask> existingTasks;
    private readonly TransferTask? original;
    private readonly TextBox name, local, include, exclude;
    private readonly CheckBox enabled;
    private readonly ComboBox profile, remote, mode, safety;
    private readonly NumericUpDown minutes;
    private readonly CancellationTokenSource closing = new();

    public TransferTask? Result { get; private set; }

    public TaskEditorForm(IReadOnlyList<ConnectionProfile> profiles, TransferTask? task = null, WinScpTransferEngine? transferEngine = null, AppPaths? paths = null, IReadOnlyList<TransferTask>? existingTasks = null)
        : base(task is null ? "Neue Aufgabe" : "Aufgabe bearbeiten", 440)
    {
        this.profiles = profiles; this.existingTasks = existingTasks ?? []; original = task;
        task ??= new TransferTask();
        name = Row("Name", "Name der Aufgabe in der Liste.", new TextBox { Text = task.Name });
        enabled = Row("Aktiv", "Nur aktive Aufgaben werden automatisch ausgeführt.", new CheckBox { Text = "Aufgabe ist aktiv", Checked = task.Enabled });
        profile = Row("SFTP-Profil", "Serverprofil, auf das hochgeladen wird.", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ConnectionProfile.Name) });
        profile.Items.AddRange(profiles.ToArray<object>());
        var browse = new Button { Text = "Durchsuchen …", AutoSize = true };
        local = Row("Lokaler Quellordner", "Absoluter Pfad des Ordners, dessen Inhalt hochgeladen wird.", new TextBox { Text = task.LocalPath }, browse);
        Tips.SetToolTip(browse, "Wählt den lokalen Ordner aus.");
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = local.Text, Description = "Lokalen Quellordner wählen" };
            if (dialog.ShowDialog(this) == DialogResult.OK) local.Text = dialog.SelectedPath;
        };
        var check = transferEngine is null ? null : new Button { Text = "Auf Server prüfen", AutoSize = true };
        remote = Row("Server-Zielordner", "Zielordner unterhalb des Stammordners des Profils; eintippen oder aus den zuletzt gelesenen Serverordnern wählen.", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, check);
        if (check is not null)
        {
            Tips.SetToolTip(check, "Prüft lesend, ob der Zielordner auf dem Server vorhanden ist.");
            check.Click += async (_, _) =>
            {
                if (profile.SelectedItem is not ConnectionProfile chosen) return;
                check.Enabled = false;
                string message;
                try { message = (await transferEngine!.CheckDirectoryAsync(chosen, remote.Text.Trim(), closing.Token)).Message; }
                catch (Exception error) { message = error.Message; }
                if (IsDisposed) return;
                check.Enabled = true;
                MessageBox.Show(this, message, "Server-Zielordner prüfen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
        }
        // The remembered folders follow the chosen profile; the typed text stays.
        profile.SelectedIndexChanged += (_, _) =>
        {
            var text = remote.Text;
            remote.Items.Clear();
            if (paths is not null && profile.SelectedItem is ConnectionProfile chosen) remote.Items.AddRange(new FolderCacheStore(paths).GetRemote(chosen.Id).ToArray<object>());
            remote.Text = text;
        };
        include = Row("Einschließen", "Dateimaske der hochzuladenden Dateien, z. B. * oder *.pdf;*.docx.", new TextBox { Text = task.IncludeMask });
        exclude = Row("Ausschließen", "Dateimaske der Dateien, die nie hochgeladen werden, z. B. *.tmp.", new TextBox { Text = task.ExcludeMask });
        mode = Row("Ausführungsart", "Legt fest, wann die Aufgabe läuft.", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        foreach (var value in Enum.GetValues(typeof(TaskExecutionMode)).Cast<TaskExecutionMode>()) mode.Items.Add(MainForm.ModeLabel(value));
        safety = Row("Sicherheitslauf", "Zusätzlicher Vollvergleich: täglich neu vergebene Primzahl an Minuten, fester Abstand oder keiner.", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        safety.Items.AddRange(["Täglich (Primzahl)", "Fester Abstand", "Keiner"]);
        minutes = Row("Fester Abstand (Minuten)", "Minuten zwischen zwei Sicherheitsläufen bei festem Abstand.", new NumericUpDown { Minimum = 1, Maximum = 100000, Value = Math.Max(1, Math.Min(100000, task.FixedSafetyIntervalMinutes)) });
        safety.SelectedIndexChanged += (_, _) => minutes.Enabled = safety.SelectedIndex == (int)SafetyIntervalMode.Fixed;
        // Enum values and list positions match, as the items above are added in enum order.
        mode.SelectedIndex = (int)task.ExecutionMode;
        safety.SelectedIndex = (int)task.SafetyIntervalMode;
        profile.SelectedItem = profiles.FirstOrDefault(x => string.Equals(x.Id, task.ProfileId, StringComparison.OrdinalIgnoreCase)) ?? profiles.FirstOrDefault();
        remote.Text = task.RemotePath;
        FormClosed += (_, _) => closing.Cancel();
    }

    internal override bool TryAccept()
    {
        var task = new TransferTask
        {
            Id = original?.Id ?? Guid.NewGuid().ToString("N"), Name = name.Text.Trim(), Enabled = enabled.Checked,
            ProfileId = (profile.SelectedItem as ConnectionProfile)?.Id ?? original?.ProfileId ?? "", LocalPath = local.Text.Trim(), RemotePath = remote.Text.Trim(),
            IncludeMask = include.Text.Trim(), ExcludeMask = exclude.Text.Trim(), ExecutionMode = (TaskExecutionMode)mode.SelectedIndex,
            SafetyIntervalMode = (SafetyIntervalMode)safety.SelectedIndex, FixedSafetyIntervalMinutes = (int)minutes.Value
        };
        var tasks = existingTasks.Where(x => !string.Equals(x.Id, task.Id, StringComparison.OrdinalIgnoreCase)).Append(task).ToList();
        Result = Accept(TaskValidation.Validate(new TaskBundle { Profiles = profiles.ToList(), Tasks = tasks })) ? task : null;
        return Result is not null;
    }
}
