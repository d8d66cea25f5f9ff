/*
 * Serves as the desktop window for SFTP transfer tasks. It builds a task store, importer, transfer
 * engine and background worker from one set of paths, and shows the tasks in a sortable list above
 * a details pane. Menu, toolbar, context menu and tray commands follow one sequence: load the
 * configuration bundle from the store, change it, save it, call worker.ReloadConfiguration, then
 * RefreshView. RefreshView runs every five seconds and on each worker status event, but compares
 * file write times so it rebuilds the list only after a configuration change and otherwise just
 * updates status cells. When the window is shown it starts the worker loop and fills the remote
 * folder cache. Closing hides the window to the tray while it owns the worker loop; only
 * ExitApplication or a Windows shutdown end it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using SftpTasks.Core;

namespace SftpTasks.App;

sealed class MainForm : Form
{
    /// <summary>
    /// The store, importer, engine and worker below all share this one AppPaths instance, so they
    /// read and write the same configuration, status and schedule files.
    /// </summary>
    private readonly AppPaths paths;
    private readonly TaskStore store;
    private readonly TaskImporter importer;
    private readonly TaskWorker worker;
    private readonly WinScpTransferEngine transferEngine;
    /// <summary>
    /// One token for the whole window: the worker loop, run requests, connection probes and folder
    /// listing all observe it, and it is cancelled only in ExitApplication or in a real close in
    /// OnFormClosing.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly ListView tasks = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false
    };
    private readonly Label detailTitle = new()
    {
        Dock = DockStyle.Top, Height = 58, Font = new("Segoe UI Semibold", 17F), Padding = new(18, 13, 8, 4), AutoEllipsis = true
    };
    private readonly TableLayoutPanel details = new()
    {
        Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new(18, 8, 18, 12)
    };
    /// <summary>
    /// Maps the key passed to AddDetail to its value control, ignoring case; SetDetail looks
    /// controls up here and silently skips unknown keys.
    /// </summary>
    private readonly Dictionary<string, Control> detailValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolTip tips = new()
    {
        AutoPopDelay = 12_000, InitialDelay = 350, ReshowDelay = 100, ShowAlways = true
    };
    private readonly NotifyIcon tray;
    /// <summary>
    /// Polls every five seconds; RefreshView returns early when neither the config nor the status
    /// file has a new write time, so most ticks cost two file time lookups.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 5_000 };
    /// <summary>
    /// Set in BuildListHeader, which runs after BuildMenu, so menu handlers that use these buttons
    /// check them for null at click time.
    /// </summary>
    private Button? optimalWidthButton;
    private Button? columnButton;
    /// <summary>
    /// Non-null only while optimized widths are shown; it holds the widths from before optimization
    /// so the next toggle can restore them exactly.
    /// </summary>
    private int[]? savedColumnWidths;
    /// <summary>
    /// Index of the column last clicked; a second click on the same index flips sortAscending.
    /// </summary>
    private int sortColumn;
    private bool sortAscending = true;
    /// <summary>
    /// Once true, OnFormClosing lets the close proceed instead of hiding the window to the tray.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Last seen write times of the config and status files; a missing file reads as MinValue, so a
    /// file that stays missing never counts as changed.
    /// </summary>
    private DateTime lastConfigWriteUtc = DateTime.MinValue;
    private DateTime lastStatusWriteUtc = DateTime.MinValue;

    public MainForm(AppPaths appPaths)
    {
        paths = appPaths;
        store = new(paths);
        var log = new JsonLog(paths);
        importer = new(paths, store, log);
        transferEngine = new(log);
        // The worker receives the shared paths, store, importer and engine plus a fixed semaphore
        // name in the session-local namespace.
        worker = new(paths, store, importer, transferEngine, log, "Local\\SftpTasks.Worker.Semaphore.8E08F4CF-4427-43A6-849E-49100C377071");
        // The worker may raise StatusChanged from another thread, so the refresh is posted to the
        // UI thread; without a window handle BeginInvoke cannot post, so events before the handle
        // exists are dropped.
        worker.StatusChanged += (_, _) =>
        {
            if (IsHandleCreated) BeginInvoke(() => RefreshView());
        };

        Text = "SFTP Aufgaben";
        Width = 1120;
        Height = 720;
        MinimumSize = new(850, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new("Segoe UI", 9F);
        BackColor = SystemColors.Window;
        Icon = LogoIconFactory.CreateIcon(32);
        // Menu, toolbar, list columns and detail rows are built first; the layout below only
        // places these finished controls.
        var menu = BuildMenu();
        var toolbar = BuildToolbar();
        ConfigureTaskList();
        BuildDetailsPanel();
        // Size comes before the minimum sizes and splitter distance in the initializer, so 310 +
        // 430 and the distance 390 fit the container when they are assigned. Horizontal
        // orientation puts Panel1 above Panel2.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = new(1100, 620),
            Panel1MinSize = 310, Panel2MinSize = 430, SplitterDistance = 390, BackColor = SystemColors.ControlDark
        };
        var listHeader = BuildListHeader();
        split.Panel1.BackColor = SystemColors.Window;
        // Docking is laid out from the last added control back, so the header added after the
        // fill-docked list takes the top strip and the list fills the rest; the detail title and
        // the top-level menu and toolbar rely on the same order.
        split.Panel1.Controls.Add(tasks);
        split.Panel1.Controls.Add(listHeader);
        var detailPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        detailPanel.Controls.Add(details);
        detailPanel.Controls.Add(detailTitle);
        split.Panel2.Controls.Add(detailPanel);
        Controls.Add(split);
        Controls.Add(toolbar);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // The tray icon is visible from construction on, so hiding the window in OnFormClosing
        // still leaves a way back through double-click or the Open entry.
        tray = new NotifyIcon { Icon = LogoIconFactory.CreateIcon(32), Text = "SFTP Aufgaben", Visible = true };
        tray.DoubleClick += (_, _) => ShowWindow();
        tray.ContextMenuStrip = new() { ShowItemToolTips = true };
        AddMenuItem(tray.ContextMenuStrip.Items, "Öffnen", "Zeigt das Hauptfenster an.", (_, _) => ShowWindow());
        AddMenuItem(tray.ContextMenuStrip.Items, "Alle aktiven Aufgaben jetzt ausführen", "Stellt einen sofortigen Lauf aller aktiven Aufgaben in die Warteschlange.", RunAll);
        AddMenuItem(tray.ContextMenuStrip.Items, "Beenden", "Beendet Oberfläche und gegebenenfalls den darin laufenden Worker.", (_, _) => ExitApplication());
        FormClosing += OnFormClosing;
        // Both background tasks start only after the first refresh, when the window has a handle
        // for error boxes; they are not awaited and continue on the UI context.
        Shown += (_, _) => { RefreshView(); RunWorkerAsync(); PrimeRemoteFolderCacheAsync(); };
        refreshTimer.Tick += (_, _) => RefreshView();
        refreshTimer.Start();
    }

    /// <summary>
    /// Groups every command into five top-level menus; the entries share their handlers with the
    /// toolbar, list header and context menu.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip { ShowItemToolTips = true };
        var file = new ToolStripMenuItem("Datei") { ToolTipText = "Import, Protokolle und Programmende." };
        file.DropDownItems.Add(MenuItem("Aufgaben importieren …", "Importiert geprüfte JSON-Aufgabendateien ohne Passwörter.", ImportTasks));
        file.DropDownItems.Add(MenuItem("Importordner öffnen", "Öffnet den überwachten Ordner für automatische JSON-Importe.", (_, _) => OpenFolder(paths.Inbox)));
        file.DropDownItems.Add(MenuItem("Protokolle …", "Protokolle lesen oder eine Kopie speichern.", OpenLogs));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(MenuItem("Beenden", "Beendet die sichtbare App. Der separate Autostart-Worker bleibt davon unberührt.", (_, _) => ExitApplication()));

        var taskMenu = new ToolStripMenuItem("Aufgaben") { ToolTipText = "Aufgaben erstellen, bearbeiten, starten oder gemeinsam ändern." };
        taskMenu.DropDownItems.Add(MenuItem("Neue Aufgabe …", "Legt eine neue SFTP-Aufgabe an.", NewTask));
        taskMenu.DropDownItems.Add(MenuItem("Ausgewählte Aufgabe bearbeiten …", "Bearbeitet die einzelne ausgewählte Aufgabe.", EditTask));
        taskMenu.DropDownItems.Add(MenuItem("Ausgewählte jetzt ausführen", "Stellt die markierten Aufgaben zur sofortigen Ausführung bereit.", RunSelected));
        taskMenu.DropDownItems.Add(new ToolStripSeparator());
        taskMenu.DropDownItems.Add(MenuItem("Ausgewählte aktivieren", "Aktiviert alle markierten Aufgaben.", (_, _) => SetSelectedEnabled(true)));
        taskMenu.DropDownItems.Add(MenuItem("Ausgewählte deaktivieren", "Deaktiviert alle markierten Aufgaben, ohne sie zu löschen.", (_, _) => SetSelectedEnabled(false)));
        taskMenu.DropDownItems.Add(MenuItem("Alle aktivieren", "Aktiviert alle vorhandenen Aufgaben.", (_, _) => SetAllEnabled(true)));
        taskMenu.DropDownItems.Add(MenuItem("Alle deaktivieren", "Deaktiviert alle Aufgaben, ohne sie zu löschen.", (_, _) => SetAllEnabled(false)));

        var connection = new ToolStripMenuItem("SFTP") { ToolTipText = "SFTP-Profile, Zugangsdaten und Verbindungskontrolle." };
        connection.DropDownItems.Add(MenuItem("Profile verwalten …", "Legt Serverprofile an oder bearbeitet sie.", ManageProfiles));
        connection.DropDownItems.Add(MenuItem("Vorhandenes SFTP übernehmen …", "Zeigt vor der Übernahme eine Warnung und die gefundenen Profildaten.", ImportExistingSftp));
        // The Fling entry is added only when the registry importer reports availability at the
        // moment the menu is built; it does not appear later if that changes.
        if (FlingRegistryImporter.IsAvailable())
            connection.DropDownItems.Add(MenuItem("Fling-Aufgaben übernehmen …", "Listet Fling-Aufgaben zuerst auf und importiert sie nur nach Bestätigung.", ImportFling));
        connection.DropDownItems.Add(MenuItem("Passwort hinterlegen …", "Speichert das Passwort geschützt in der Windows-Anmeldeinformationsverwaltung.", SavePassword));
        connection.DropDownItems.Add(MenuItem("Verbindung prüfen", "Meldet sich lesend an und verändert auf dem Server nichts.", ProbeConnection));

        var view = new ToolStripMenuItem("Ansicht") { ToolTipText = "Anzeige aktualisieren und Auswahl steuern." };
        // force makes RefreshView rebuild the list even when neither file's write time changed.
        view.DropDownItems.Add(MenuItem("Aktualisieren", "Liest Konfiguration und Laufstatus neu ein.", (_, _) => RefreshView(force: true)));
        view.DropDownItems.Add(MenuItem("Alle Aufgaben markieren", "Markiert sämtliche Aufgaben in der Liste.", (_, _) =>
        {
            foreach (ListViewItem item in tasks.Items) item.Selected = true;
        }));
        view.DropDownItems.Add(MenuItem("Spalten ein-/ausblenden", "Öffnet dieselbe Spaltenauswahl wie der Knopf an der Tabelle.", (_, _) =>
        {
            // Passing the header button as sender makes the chooser open below that button, the
            // same place as clicking the button itself.
            if (columnButton is not null) ShowColumnChooser(columnButton, EventArgs.Empty);
        }));
        view.DropDownItems.Add(MenuItem("Optimale Breite / Reset", "Bedient dieselbe Breitenoptimierung wie der Knopf an der Tabelle.", ToggleOptimalWidths));

        var help = new ToolStripMenuItem("Hilfe") { ToolTipText = "Bedienhilfe und Programminformationen." };
        help.DropDownItems.Add(MenuItem("Hilfe anzeigen", "Erklärt Auswahl, Ausführungsarten und Sicherheitsabstände.", ShowHelp));
        help.DropDownItems.Add(MenuItem("Info über SFTP Aufgaben", "Zeigt Programmname, Kontakt und Projektpfad.", ShowInfo));

        menu.Items.AddRange([file, taskMenu, connection, view, help]);
        return menu;
    }

    /// <summary>
    /// Builds the horizontal command bar; it scrolls instead of wrapping when the window is narrow.
    /// </summary>
    private Control BuildToolbar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 52, Padding = new(8, 7, 8, 5), WrapContents = false, AutoScroll = true,
            BackColor = SystemColors.Control
        };
        bar.Controls.Add(ActionButton("Neu", "Neue SFTP-Aufgabe anlegen.", NewTask));
        bar.Controls.Add(ActionButton("Bearbeiten", "Die einzelne ausgewählte Aufgabe bearbeiten.", EditTask));
        bar.Controls.Add(ActionButton("Jetzt ausführen", "Alle markierten Aufgaben sofort ausführen.", RunSelected));
        bar.Controls.Add(ActionButton("Aktivieren", "Alle markierten Aufgaben aktivieren.", (_, _) => SetSelectedEnabled(true)));
        bar.Controls.Add(ActionButton("Deaktivieren", "Alle markierten Aufgaben deaktivieren.", (_, _) => SetSelectedEnabled(false)));
        bar.Controls.Add(ActionButton("Verbindung prüfen", "Die Verbindung des gewählten Profils ausschließlich lesend prüfen.", ProbeConnection));
        // Checked is set in the initializer before the CheckedChanged handler is attached, so
        // reading the current registry state does not write it back.
        var autostart = new CheckBox
        {
            Text = "Mit Windows starten", AutoSize = true, Padding = new(12, 7, 0, 0), Checked = IsAutostartEnabled()
        };
        autostart.CheckedChanged += (_, _) => SetAutostart(autostart.Checked);
        tips.SetToolTip(autostart, "Startet den sparsamen Hintergrundworker unsichtbar bei der Windows-Anmeldung.");
        bar.Controls.Add(autostart);
        return bar;
    }

    /// <summary>
    /// Defines three columns whose widths match DefaultColumnWidth, and connects selection,
    /// double-click, header click and right-click.
    /// </summary>
    private void ConfigureTaskList()
    {
        tasks.Columns.Add("Aufgabe", 185);
        tasks.Columns.Add("Status", 82);
        tasks.Columns.Add("Ausführung", 145);
        tasks.SelectedIndexChanged += (_, _) => RefreshDetails();
        // Double-click goes through EditTask, which refuses unless exactly one row is selected.
        tasks.DoubleClick += EditTask;
        tasks.ColumnClick += (_, args) => SortTasks(args.Column);
        tasks.ContextMenuStrip = BuildTaskContextMenu();
        tips.SetToolTip(tasks, "Aufgaben mit Maus, Strg oder Umschalt markieren. Rechtsklick ändert Aktivierung oder Ausführungsart gemeinsam.");
    }

    private Control BuildListHeader()
    {
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new(8, 4, 4, 3),
            WrapContents = false,
            BackColor = SystemColors.Control
        };
        header.Controls.Add(new Label
        {
            Text = "Aufgaben",
            AutoSize = true,
            Font = new("Segoe UI Semibold", 10F),
            Margin = new(2, 5, 14, 0)
        });
        optimalWidthButton = ActionButton("Optimale Breite", "Optimiert die sichtbaren Spalten einmalig; Reset stellt die vorherigen Breiten exakt wieder her.", ToggleOptimalWidths);
        header.Controls.Add(optimalWidthButton);
        columnButton = ActionButton("Spalten", "Blendet einzelne Spalten ein oder aus.", ShowColumnChooser);
        header.Controls.Add(columnButton);
        return header;
    }

    /// <summary>
    /// Toggles between optimized widths and the widths saved before optimizing; the button text
    /// shows which action the next click will perform.
    /// </summary>
    private void ToggleOptimalWidths(object? sender, EventArgs args)
    {
        if (savedColumnWidths is not null)
        {
            // Restores by index, relying on the saved array having one entry per column as
            // captured below.
            for (var index = 0; index < tasks.Columns.Count; index++)
                tasks.Columns[index].Width = savedColumnWidths[index];
            savedColumnWidths = null;
            if (optimalWidthButton is not null) optimalWidthButton.Text = "Optimale Breite";
            return;
        }

        // Widths are captured before any resize so Reset returns to exactly this state.
        savedColumnWidths = tasks.Columns.Cast<ColumnHeader>().Select(x => x.Width).ToArray();
        for (var index = 0; index < tasks.Columns.Count; index++)
        {
            // A width of 0 means the column is hidden through the chooser, so it is left hidden.
            if (tasks.Columns[index].Width == 0) continue;
            // Measures the header first, then the contents, and keeps the larger; for a header
            // width of 70 and content width of 50 the column ends at 70, so a caption is never cut
            // shorter than its text.
            tasks.AutoResizeColumn(index, ColumnHeaderAutoResizeStyle.HeaderSize);
            var headerWidth = tasks.Columns[index].Width;
            tasks.AutoResizeColumn(index, ColumnHeaderAutoResizeStyle.ColumnContent);
            tasks.Columns[index].Width = Math.Max(headerWidth, tasks.Columns[index].Width);
        }
        FitVisibleColumns();
        if (optimalWidthButton is not null) optimalWidthButton.Text = "Reset";
    }

    /// <summary>
    /// Shrinks all visible columns proportionally when together they are wider than the list; if
    /// they already fit, nothing changes.
    /// </summary>
    private void FitVisibleColumns()
    {
        var visible = tasks.Columns.Cast<ColumnHeader>().Where(x => x.Width > 0).ToArray();
        // Eight pixels are kept free, and the target never drops below 100 even for a very narrow
        // list.
        var available = Math.Max(100, tasks.ClientSize.Width - 8);
        var current = visible.Sum(x => x.Width);
        if (current <= available || current == 0) return;
        // Example: available 500 and visible widths 250, 200 and 150 (sum 600) give factor 0.833,
        // so the new widths are 208, 166 and 125 after flooring; the minimum of 64 can make the
        // total exceed the target.
        var factor = (double)available / current;
        foreach (var column in visible)
            column.Width = Math.Max(64, (int)Math.Floor(column.Width * factor));
    }

    /// <summary>
    /// Builds a checkable menu with one entry per column, where the check shows whether the
    /// column's width is above 0.
    /// </summary>
    private void ShowColumnChooser(object? sender, EventArgs args)
    {
        if (sender is not Control control) return;
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        for (var index = 0; index < tasks.Columns.Count; index++)
        {
            // A copy of the loop index for the closure, so each entry's handler refers to its own
            // column.
            var captureIndex = index;
            var column = tasks.Columns[index];
            var item = new ToolStripMenuItem(column.Text)
            {
                Checked = column.Width > 0,
                CheckOnClick = true,
                ToolTipText = $"Spalte „{column.Text}" + "“ ein- oder ausblenden."
            };
            item.CheckedChanged += (_, _) =>
            {
                // Showing a column again uses its fixed default width, not the width it had before
                // hiding.
                column.Width = item.Checked ? DefaultColumnWidth(captureIndex) : 0;
                // Saved widths are dropped, because restoring them would undo the visibility just
                // chosen; the button text goes back to the optimize label.
                savedColumnWidths = null;
                if (optimalWidthButton is not null) optimalWidthButton.Text = "Optimale Breite";
                FitVisibleColumns();
            };
            menu.Items.Add(item);
        }
        // The menu is built anew on each click, so it is disposed once closed. The dispose waits
        // for the message loop, so a clicked item's handlers still run first.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(control, new(0, control.Height));
    }

    /// <summary>
    /// Default widths by column index, matching ConfigureTaskList; any index beyond 1 gets 145.
    /// </summary>
    private static int DefaultColumnWidth(int index) => index switch { 0 => 185, 1 => 82, _ => 145 };

    /// <summary>
    /// Clicking the current sort column flips the direction; a different column starts ascending.
    /// For example, clicking Status twice sorts it ascending, then descending.
    /// </summary>
    private void SortTasks(int column)
    {
        sortAscending = column == sortColumn ? !sortAscending : true;
        sortColumn = column;
        tasks.ListViewItemSorter = new TaskItemComparer(column, sortAscending);
        tasks.Sort();
    }

    /// <summary>
    /// Builds the right-click menu whose commands apply to every selected task.
    /// </summary>
    private ContextMenuStrip BuildTaskContextMenu()
    {
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        AddMenuItem(menu.Items, "Jetzt ausführen", "Führt alle markierten Aufgaben aus.", RunSelected);
        AddMenuItem(menu.Items, "Bearbeiten …", "Bearbeitet die einzelne markierte Aufgabe.", EditTask);
        menu.Items.Add(new ToolStripSeparator());
        AddMenuItem(menu.Items, "Aktivieren", "Aktiviert alle markierten Aufgaben.", (_, _) => SetSelectedEnabled(true));
        AddMenuItem(menu.Items, "Deaktivieren", "Deaktiviert alle markierten Aufgaben.", (_, _) => SetSelectedEnabled(false));
        var mode = new ToolStripMenuItem("Ausführungsart") { ToolTipText = "Setzt die Ausführungsart für alle markierten Aufgaben." };
        // Adds one entry per enum value, with the same label and description the details pane
        // shows for that mode.
        foreach (var value in Enum.GetValues(typeof(TaskExecutionMode)).Cast<TaskExecutionMode>())
        {
            // Each entry's handler needs its own copy of the mode value.
            var captured = value;
            mode.DropDownItems.Add(MenuItem(ModeLabel(value), ModeDescription(value), (_, _) => SetSelectedMode(captured)));
        }
        menu.Items.Add(mode);
        return menu;
    }

    /// <summary>
    /// The first column is a fixed 190-pixel caption column and the second takes the remaining
    /// width; the two run counters are link rows that open the history.
    /// </summary>
    private void BuildDetailsPanel()
    {
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddDetail("Aktivierung", "Aktivierung");
        AddDetail("Laufstatus", "Laufstatus");
        AddDetail("Ausführungsart", "Ausführungsart");
        AddDetail("Sicherheitsmethode", "Sicherheitsmethode");
        AddDetail("Nächster Sicherheitslauf", "Nächster Sicherheitslauf");
        AddDetail("SFTP-Profil", "SFTP-Profil");
        AddDetail("Lokaler Quellordner", "Lokaler Quellordner");
        AddDetail("Server-Zielordner", "Server-Zielordner");
        AddDetail("Dateiauswahl", "Dateiauswahl");
        AddDetail("Erster Erfolg", "Erster Erfolg");
        AddDetail("Letzter Erfolg", "Letzter Erfolg");
        AddDetail("Erfolgreiche Läufe", "Anzahl erfolgreicher Läufe", link: true, successful: true);
        AddDetail("Nicht erfolgreiche Läufe", "Anzahl nicht erfolgreicher Läufe", link: true, successful: false);
        AddDetail("Letzte Meldung", "Letzte Meldung");
    }

    private void AddDetail(string key, string caption, bool link = false, bool successful = false)
    {
        // The post-increment yields the old row count as this row's index, then grows the table by
        // one row.
        var row = details.RowCount++;
        details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var label = new Label { Text = caption, AutoSize = true, Font = new("Segoe UI Semibold", 9F), ForeColor = Color.FromArgb(55, 75, 95), Margin = new(3, 8, 12, 8) };
        // Value texts start as a dash until RefreshDetails fills them; MaximumSize with height 0
        // wraps long paths at 640 pixels, and UseMnemonic false shows an ampersand in a path
        // literally.
        Control value = link
            ? new LinkLabel { Text = "–", AutoSize = true, MaximumSize = new(640, 0), Margin = new(3, 8, 3, 8), UseMnemonic = false }
            : new Label { Text = "–", AutoSize = true, MaximumSize = new(640, 0), Margin = new(3, 8, 3, 8), UseMnemonic = false };
        // The flag captured here decides whether the history dialog shows successful or failed
        // runs.
        if (link) ((LinkLabel)value).LinkClicked += (_, _) => OpenTaskHistory(successful);
        details.Controls.Add(label, 0, row);
        details.Controls.Add(value, 1, row);
        detailValues[key] = value;
        tips.SetToolTip(label, $"Zeigt {caption.ToLowerInvariant()} der ausgewählten Aufgabe.");
        tips.SetToolTip(value, $"Zeigt {caption.ToLowerInvariant()} der ausgewählten Aufgabe vollständig an.");
    }

    /// <summary>
    /// Creates a toolbar-style button with its click handler and tooltip already attached.
    /// </summary>
    private Button ActionButton(string text, string tip, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new(7, 2, 7, 2) };
        button.Click += click;
        tips.SetToolTip(button, tip);
        return button;
    }

    private static ToolStripMenuItem MenuItem(string text, string tip, EventHandler click)
    {
        var item = new ToolStripMenuItem(text) { ToolTipText = tip };
        item.Click += click;
        return item;
    }

    private static void AddMenuItem(ToolStripItemCollection items, string text, string tip, EventHandler click)
        => items.Add(MenuItem(text, tip, click));

    /// <summary>
    /// A task needs a profile, so with no profiles the user is pointed to profile management and no
    /// editor opens.
    /// </summary>
    private void NewTask(object? sender, EventArgs args)
    {
        var profiles = store.Load().Profiles;
        if (profiles.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst über SFTP > Profile verwalten ein Profil anlegen.", "SFTP-Profil fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The editor receives the current tasks together with the engine and paths; the store is
        // loaded again here after the profile check.
        using var dialog = new TaskEditorForm(profiles, transferEngine: transferEngine, paths: paths, existingTasks: store.Load().Tasks);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
        SaveTask(dialog.Result);
    }

    /// <summary>
    /// Editing works on exactly one selected task, whose current stored version is looked up by id,
    /// ignoring case.
    /// </summary>
    private void EditTask(object? sender, EventArgs args)
    {
        var ids = SelectedIds();
        if (ids.Count != 1)
        {
            MessageBox.Show(this, "Bitte genau eine Aufgabe markieren.", "Aufgabe bearbeiten", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var bundle = store.Load();
        var task = bundle.Tasks.First(x => string.Equals(x.Id, ids[0], StringComparison.OrdinalIgnoreCase));
        using var dialog = new TaskEditorForm(bundle.Profiles, task, transferEngine, paths, bundle.Tasks);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
        SaveTask(dialog.Result);
    }

    /// <summary>
    /// Saves, reloads the worker and refreshes in that order, so the worker picks up the change and
    /// the saved task ends up selected; any failure is reported with its message.
    /// </summary>
    private void SaveTask(TransferTask task)
    {
        try
        {
            store.UpsertTask(task);
            worker.ReloadConfiguration();
            RefreshView(task.Id);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Aufgabe nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// With existing profiles, Yes edits one (asking which one if there are several), No creates a
    /// new one, and Cancel aborts; without profiles the editor opens empty.
    /// </summary>
    private void ManageProfiles(object? sender, EventArgs args)
    {
        var bundle = store.Load();
        ConnectionProfile? profile = null;
        if (bundle.Profiles.Count > 0)
        {
            var answer = MessageBox.Show(this, "Vorhandenes Profil bearbeiten? Mit „Nein“ legen Sie ein neues Profil an.", "SFTP-Profile", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.Yes) profile = bundle.Profiles.Count == 1 ? bundle.Profiles[0] : SelectProfile(bundle.Profiles);
            // Yes followed by a cancelled picker leaves profile null, which must abort rather than
            // fall through to creating a new profile.
            if (answer == DialogResult.Yes && profile is null) return;
        }
        using var dialog = new ProfileEditorForm(profile);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
        try
        {
            store.UpsertProfile(dialog.Result);
            worker.ReloadConfiguration();
            RefreshView();
            // Only a newly created profile triggers the reminder to store its password.
            if (profile is null)
                MessageBox.Show(this, "Profil gespeichert. Hinterlegen Sie anschließend das Passwort über SFTP > Passwort hinterlegen.", "Profil gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Profil nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows a one-row preview of the shared profile found at a fixed source file and imports from
    /// the same file only after the user confirms.
    /// </summary>
    private void ImportExistingSftp(object? sender, EventArgs args)
    {
        try
        {
            var migrator = new ExistingUploaderImporter(store, new JsonLog(paths));
            var preview = migrator.PreviewSharedSftpProfile("E:\\codex\\ftp-uploader\\config\\profiles.json");
            var warning = "Die App übernimmt Server, Port, Benutzername, SSH-Fingerabdruck und die Referenz auf die vorhandene Windows-Anmeldeinformation. Kein Passwort wird kopiert oder angezeigt. Ein vorhandenes Profil mit derselben stabilen ID wird aktualisiert.";
            var rows = new[] { new[] { preview.Host, preview.Port.ToString(), preview.Username, preview.MatchingProfiles.ToString(), preview.CredentialAvailable ? "vorhanden" : "fehlt" } };
            if (!PreviewDialog.Confirm(this, "Vorhandenes SFTP übernehmen", warning, ["Server", "Port", "Benutzer", "Quellprofile", "Passwortbezug"], rows, "Übernehmen")) return;
            var result = migrator.ImportSharedSftpProfile("E:\\codex\\ftp-uploader\\config\\profiles.json");
            worker.ReloadConfiguration();
            RefreshView();
            MessageBox.Show(this, result.CredentialAvailable ? "SFTP-Profil und vorhandene Windows-Anmeldeinformation wurden übernommen." : "SFTP-Profil übernommen. Das Passwort muss noch hinterlegt werden.", "SFTP-Übernahme abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "SFTP-Übernahme nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// The target profile is chosen before the preview, because every imported task is attached to
    /// that profile's id.
    /// </summary>
    private void ImportFling(object? sender, EventArgs args)
    {
        var profiles = store.Load().Profiles;
        if (profiles.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst ein SFTP-Profil anlegen.", "SFTP-Profil fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var profile = profiles.Count == 1 ? profiles[0] : SelectProfile(profiles);
        if (profile is null) return;
        try
        {
            var migrator = new FlingRegistryImporter(store, new JsonLog(paths));
            var preview = migrator.Preview();
            var warning = "Fling wird ausschließlich lesend ausgewertet. FTP-Aufgaben werden als zunächst deaktivierte SFTP-Aufgaben angelegt; lokale Kopieraufgaben werden nicht übernommen. Fling selbst wird weder gestartet noch verändert. Prüfen Sie die Liste und brechen Sie bei unerwarteten Einträgen ab.";
            // One preview row per Fling entry; local copy tasks are listed but marked as skipped.
            var rows = preview.Select(x => new[] { x.Name, x.IsFtpTask ? "FTP" : "lokal – wird übersprungen", x.LocalPath, x.RemotePath, ModeLabel(x.ExecutionMode) }).ToArray();
            if (!PreviewDialog.Confirm(this, "Fling-Aufgaben vor der Übernahme", warning, ["Aufgabe", "Art", "Lokaler Ordner", "Serverordner", "Ausführung"], rows, "Deaktiviert übernehmen")) return;
            var result = migrator.Import(profile.Id);
            worker.ReloadConfiguration();
            RefreshView();
            MessageBox.Show(this, $"{result.ImportedFtpTasks} FTP-Aufgaben wurden deaktiviert übernommen. {result.SkippedLocalTasks} lokale Aufgaben wurden übersprungen.", "Fling-Übernahme abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Fling-Übernahme nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Imports each chosen file in order; an exception goes straight to the error box, skipping the
    /// worker reload and the refresh.
    /// </summary>
    private void ImportTasks(object? sender, EventArgs args)
    {
        using var dialog = new OpenFileDialog { Filter = "SFTP-Aufgaben (*.json)|*.json|Alle Dateien (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            foreach (var file in dialog.FileNames) importer.ImportFile(file);
            worker.ReloadConfiguration();
            RefreshView();
            MessageBox.Show(this, "Aufgaben wurden geprüft und importiert.", "Import abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Import nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Requests are sent one at a time in selection order; the confirmation appears only after
    /// every request call has returned.
    /// </summary>
    private async void RunSelected(object? sender, EventArgs args)
    {
        var ids = SelectedIds();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "Bitte mindestens eine Aufgabe markieren.", "Nichts markiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        foreach (var id in ids) await worker.RunNowAsync(id, cancellation.Token);
        MessageBox.Show(this, ids.Count == 1 ? "Die Aufgabe wurde zur sofortigen Ausführung angefordert." : $"{ids.Count} Aufgaben wurden zur sofortigen Ausführung angefordert.", "Ausführung angefordert", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Passing null instead of a task id is the request the tray uses for running all active tasks.
    /// </summary>
    private async void RunAll(object? sender, EventArgs args) => await worker.RunNowAsync(null, cancellation.Token);

    /// <summary>
    /// Loads, changes and saves the whole bundle; after the refresh only the first of the changed
    /// tasks stays selected, because its id is passed as the preferred selection.
    /// </summary>
    private void SetSelectedEnabled(bool value)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        var bundle = store.Load();
        foreach (var task in bundle.Tasks.Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase)))
            task.Enabled = value;
        store.Save(bundle);
        worker.ReloadConfiguration();
        RefreshView(ids[0]);
    }

    private void SetAllEnabled(bool value)
    {
        var bundle = store.Load();
        foreach (var task in bundle.Tasks) task.Enabled = value;
        store.Save(bundle);
        worker.ReloadConfiguration();
        RefreshView();
    }

    /// <summary>
    /// Sets the mode on every selected task and keeps the safety interval consistent with it.
    /// </summary>
    private void SetSelectedMode(TaskExecutionMode mode)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        var bundle = store.Load();
        foreach (var task in bundle.Tasks.Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase)))
        {
            task.ExecutionMode = mode;
            // ChangesOnly has no extra safety run, so its interval mode is cleared; IntervalOnly
            // needs an interval, so None becomes Daily while Fixed or Daily are kept. Example: a
            // task with None switched to IntervalOnly ends with Daily.
            if (mode == TaskExecutionMode.ChangesOnly)
                task.SafetyIntervalMode = SafetyIntervalMode.None;
            if (mode == TaskExecutionMode.IntervalOnly && task.SafetyIntervalMode == SafetyIntervalMode.None)
                task.SafetyIntervalMode = SafetyIntervalMode.Daily;
        }
        store.Save(bundle);
        worker.ReloadConfiguration();
        RefreshView(ids[0]);
    }

    /// <summary>
    /// The wait cursor is restored in finally, so it also clears when the probe throws.
    /// </summary>
    private async void ProbeConnection(object? sender, EventArgs args)
    {
        var profile = SelectedProfile();
        if (profile is null) return;
        UseWaitCursor = true;
        try
        {
            var result = await transferEngine.ProbeAsync(profile, cancellation.Token);
            MessageBox.Show(this, result.Message, result.Success ? "SFTP-Verbindung erfolgreich" : "SFTP-Verbindung fehlgeschlagen", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Prefers the profile of the first selected task; with nothing selected it uses the only
    /// profile or asks for one. Here ids are matched with ==, which is ordinal and case-sensitive.
    /// </summary>
    private ConnectionProfile? SelectedProfile()
    {
        var bundle = store.Load();
        if (bundle.Profiles.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst ein SFTP-Profil anlegen.", "Kein Profil vorhanden");
            return null;
        }
        var id = SelectedIds().FirstOrDefault();
        if (id is not null)
        {
            var task = bundle.Tasks.First(x => x.Id == id);
            return bundle.Profiles.First(x => x.Id == task.ProfileId);
        }
        return bundle.Profiles.Count == 1 ? bundle.Profiles[0] : SelectProfile(bundle.Profiles);
    }

    /// <summary>
    /// Shows a small modal picker; only the accept button, also triggered by Enter, yields a
    /// profile, and closing the window any other way returns null.
    /// </summary>
    private ConnectionProfile? SelectProfile(IReadOnlyList<ConnectionProfile> profiles)
    {
        using var picker = new Form { Text = "SFTP-Profil auswählen", Width = 480, Height = 180, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Icon = LogoIconFactory.CreateIcon(32) };
        // The combo binds to a copy of the list and displays each profile's Name property.
        var combo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ConnectionProfile.Name), DataSource = profiles.ToList(), Margin = new(12), DropDownHeight = 250 };
        var accept = new Button { Text = "Übernehmen", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK, Height = 40 };
        tips.SetToolTip(combo, "Wählt das SFTP-Profil für die folgende Aktion.");
        tips.SetToolTip(accept, "Übernimmt das ausgewählte Profil.");
        picker.Controls.Add(combo);
        picker.Controls.Add(accept);
        picker.AcceptButton = accept;
        return picker.ShowDialog(this) == DialogResult.OK ? combo.SelectedItem as ConnectionProfile : null;
    }

    /// <summary>
    /// An empty or cancelled password is ignored; otherwise it is saved under the profile id
    /// together with the profile's user name.
    /// </summary>
    private void SavePassword(object? sender, EventArgs args)
    {
        var profile = SelectedProfile();
        if (profile is null) return;
        using var dialog = new PasswordDialog(profile.Name);
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dialog.Password)) return;
        CredentialVault.Save(profile.Id, profile.Username, dialog.Password);
        MessageBox.Show(this, "Passwort wurde in der Windows-Anmeldeinformationsverwaltung gespeichert.", "Passwort gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OpenLogs(object? sender, EventArgs args)
    {
        using var viewer = new LogViewerForm(paths.Logs);
        viewer.ShowDialog(this);
    }

    private void ShowHelp(object? sender, EventArgs args)
    {
        MessageBox.Show(this, "Aufgaben markieren:\nMit der Maus auswählen; Strg ergänzt einzelne Aufgaben, Umschalt markiert einen Bereich. Ein Rechtsklick ändert Aktivierung oder Ausführungsart für alle markierten Aufgaben.\n\nAutomatisch verarbeitet lokale Änderungen sofort und führt zusätzlich den gewählten Sicherheitslauf aus. „Nur bei lokalen Änderungen“ verzichtet auf den Vollvergleich. „Nur im Zeitabstand“ reagiert nicht auf Datei-Ereignisse.\n\nDie täglich verteilte Primzahl wird ab 01:13 Uhr einmal je Aufgabe neu vergeben. Ein fester Abstand beginnt nach Abschluss des jeweiligen Sicherheitslaufs.", "Hilfe zu SFTP Aufgaben", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowInfo(object? sender, EventArgs args)
    {
        using var dialog = new AboutForm();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Runs the worker loop for the window's lifetime. Cancellation on exit ends it quietly; other
    /// errors are shown in a message box.
    /// </summary>
    private async Task RunWorkerAsync()
    {
        try
        {
            await worker.RunAsync(cancellation.Token);
            // When the loop returns on its own and this window does not own the worker loop, the
            // tray icon is hidden.
            if (!cancellation.IsCancellationRequested && !worker.OwnsWorkerLoop) tray.Visible = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Hintergrundworker", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Lists remote directories for each profile one after another and remembers only successful
    /// listings in the folder cache.
    /// </summary>
    private async Task PrimeRemoteFolderCacheAsync()
    {
        var folders = new FolderCacheStore(paths);
        foreach (var profile in store.Load().Profiles)
        {
            var result = await transferEngine.ListDirectoriesAsync(profile, cancellation.Token);
            if (result.Success) folders.RememberRemote(profile.Id, result.Directories);
        }
    }

    /// <summary>
    /// Decides between three paths: return early, update only the status cells, or rebuild the
    /// whole list. Example: on a timer tick where only the status file has a newer write time, the
    /// status texts and colors change while rows, order and selection stay.
    /// </summary>
    private void RefreshView(string? preferredId = null, bool force = false)
    {
        // Timer ticks or posted status events may still arrive while the form is being torn down.
        if (tasks.IsDisposed) return;
        var configWriteUtc = File.Exists(paths.ConfigFile) ? File.GetLastWriteTimeUtc(paths.ConfigFile) : DateTime.MinValue;
        var statusWriteUtc = File.Exists(paths.StatusFile) ? File.GetLastWriteTimeUtc(paths.StatusFile) : DateTime.MinValue;
        // A forced call, an empty list or a new config write time requires a full rebuild, since
        // tasks may have been added, removed or renamed.
        var reloadConfiguration = force || tasks.Items.Count == 0 || configWriteUtc != lastConfigWriteUtc;
        if (!reloadConfiguration && statusWriteUtc == lastStatusWriteUtc)
            return;

        // A preferred id replaces the current selection; otherwise the current selection is kept
        // across the rebuild.
        var selected = preferredId is null
            ? SelectedIds().ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>([preferredId], StringComparer.OrdinalIgnoreCase);
        var bundle = store.Load();
        var runtime = LoadRuntimeStatuses()
            .ToDictionary(x => x.TaskId, StringComparer.OrdinalIgnoreCase);
        // BeginUpdate and EndUpdate suppress repainting while many items change.
        tasks.BeginUpdate();
        if (reloadConfiguration)
        {
            tasks.Items.Clear();
            // Rows are rebuilt in name order; Tag carries the task id that SelectedIds and the
            // status update read back.
            foreach (var task in bundle.Tasks.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                runtime.TryGetValue(task.Id, out var run);
                var item = new ListViewItem(task.Name) { Tag = task.Id, Checked = task.Enabled };
                item.SubItems.Add(TaskStateText(task, run));
                item.SubItems.Add(ModeLabel(task.ExecutionMode));
                SetItemColor(item, task, run);
                item.Selected = selected.Contains(task.Id);
                tasks.Items.Add(item);
            }
            // After a rebuild at least one row is selected whenever the list is not empty, so the
            // details pane always has a task.
            if (tasks.SelectedItems.Count == 0 && tasks.Items.Count > 0) tasks.Items[0].Selected = true;
        }
        else
        {
            var byId = bundle.Tasks.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem item in tasks.Items)
            {
                var id = (string)item.Tag!;
                // A row whose task is no longer in the bundle keeps its old texts until the next
                // full rebuild.
                if (!byId.TryGetValue(id, out var task)) continue;
                runtime.TryGetValue(id, out var run);
                item.SubItems[1].Text = TaskStateText(task, run);
                SetItemColor(item, task, run);
            }
        }
        tasks.EndUpdate();
        // The write times are recorded only after the update, so the next tick compares against
        // what is actually shown.
        lastConfigWriteUtc = configWriteUtc;
        lastStatusWriteUtc = statusWriteUtc;
        RefreshDetails();
    }

    /// <summary>
    /// A disabled task always shows inactive, whatever its run state; for an enabled task an
    /// unknown or missing run state shows as active.
    /// </summary>
    private static string TaskStateText(TransferTask task, TaskRunStatus? run)
        => !task.Enabled ? "Inaktiv" : run?.State switch { "error" => "Fehler", "running" => "Läuft", _ => "Aktiv" };

    /// <summary>
    /// Disabled rows are grey and enabled rows with an error state are dark red; all others use the
    /// normal text color.
    /// </summary>
    private static void SetItemColor(ListViewItem item, TransferTask task, TaskRunStatus? run)
    {
        item.ForeColor = !task.Enabled
            ? SystemColors.GrayText
            : run?.State == "error" ? Color.DarkRed : SystemColors.WindowText;
    }

    /// <summary>
    /// With zero or several selected tasks every value shows the same hint; only a single selection
    /// fills the individual details.
    /// </summary>
    private void RefreshDetails()
    {
        var ids = SelectedIds();
        if (ids.Count != 1)
        {
            detailTitle.Text = ids.Count == 0 ? "Keine Aufgabe ausgewählt" : $"{ids.Count} Aufgaben ausgewählt";
            foreach (var value in detailValues.Values)
                value.Text = ids.Count == 0 ? "Markieren Sie links eine Aufgabe." : "Gemeinsame Änderungen sind per Rechtsklick möglich.";
            return;
        }

        var bundle = store.Load();
        var task = bundle.Tasks.First(x => string.Equals(x.Id, ids[0], StringComparison.OrdinalIgnoreCase));
        // The profile is looked up through the task's profile id, ignoring case.
        var profile = bundle.Profiles.First(x => string.Equals(x.Id, task.ProfileId, StringComparison.OrdinalIgnoreCase));
        var run = LoadRuntimeStatuses().FirstOrDefault(x => string.Equals(x.TaskId, task.Id, StringComparison.OrdinalIgnoreCase));
        var safety = ReadSafety(task.Id);
        detailTitle.Text = task.Name;
        SetDetail("Aktivierung", task.Enabled ? "Aktiv" : "Deaktiviert");
        SetDetail("Laufstatus", run?.State switch
        {
            "ok" => "Bereit – letzter Lauf erfolgreich",
            "running" => "Übertragung läuft",
            "error" => "Fehler",
            _ => "Wartet"
        });
        SetDetail("Ausführungsart", $"{ModeLabel(task.ExecutionMode)} – {ModeDescription(task.ExecutionMode)}");
        SetDetail("Sicherheitsmethode", SafetyLabel(task, safety));
        // Times are shown in local time in the short general format "g".
        SetDetail("Nächster Sicherheitslauf", safety?.NextRunAt.ToLocalTime().ToString("g") ?? "Nicht geplant");
        SetDetail("SFTP-Profil", $"{profile.Name}  ·  {profile.Host}:{profile.Port}");
        SetDetail("Lokaler Quellordner", task.LocalPath);
        SetDetail("Server-Zielordner", WinScpTransferEngine.CombineRemote(profile.RemoteRoot, task.RemotePath));
        SetDetail("Dateiauswahl", $"Einschließen: {task.IncludeMask}\nAusschließen: {task.ExcludeMask}");
        SetDetail("Erster Erfolg", run?.FirstSucceededAt?.ToLocalTime().ToString("g") ?? "Noch kein erfolgreicher Lauf");
        SetDetail("Letzter Erfolg", run?.LastSucceededAt?.ToLocalTime().ToString("g") ?? "Noch kein erfolgreicher Lauf");
        // The counts use N0 grouping, and a task without run data shows 0.
        SetDetail("Erfolgreiche Läufe", $"{run?.SuccessfulRuns ?? 0:N0} – Protokoll anzeigen");
        SetDetail("Nicht erfolgreiche Läufe", $"{run?.FailedRuns ?? 0:N0} – Protokoll anzeigen");
        SetDetail("Letzte Meldung", run?.Message ?? "Noch keine Laufmeldung");
    }

    /// <summary>
    /// Reads the run history merged with the store; any failure falls back to the statuses the
    /// worker holds in memory.
    /// </summary>
    private IReadOnlyList<TaskRunStatus> LoadRuntimeStatuses()
    {
        try { return new RunHistoryStore(paths).LoadMerged(store); }
        catch { return worker.Statuses; }
    }

    /// <summary>
    /// Reads the task's safety schedule from the schedule file; a missing file, a parse error, a
    /// missing property or no matching task all fall back to the worker's own assignment.
    /// </summary>
    private SafetyAssignment? ReadSafety(string taskId)
    {
        try
        {
            if (!File.Exists(paths.SafetyScheduleFile)) return worker.GetSafetyAssignment(taskId);
            using var document = JsonDocument.Parse(File.ReadAllText(paths.SafetyScheduleFile));
            foreach (var item in document.RootElement.GetProperty("Assignments").EnumerateArray())
            {
                if (string.Equals(item.GetProperty("TaskId").GetString(), taskId, StringComparison.OrdinalIgnoreCase))
                    return new() { TaskId = taskId, IntervalMinutes = item.GetProperty("IntervalMinutes").GetInt32(), NextRunAt = item.GetProperty("NextRunAt").GetDateTimeOffset() };
            }
        }
        catch { }
        return worker.GetSafetyAssignment(taskId);
    }

    private void SetDetail(string key, string value)
    {
        if (detailValues.TryGetValue(key, out var control)) control.Text = value;
    }

    /// <summary>
    /// Opens the run history of the single selected task, filtered to successful or failed runs by
    /// the flag from the link row.
    /// </summary>
    private void OpenTaskHistory(bool successful)
    {
        var ids = SelectedIds();
        if (ids.Count != 1) return;
        var task = store.Load().Tasks.First(x => string.Equals(x.Id, ids[0], StringComparison.OrdinalIgnoreCase));
        using var dialog = new TaskHistoryForm(paths, task, successful);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Ids come from each row's Tag, in the list's selection order.
    /// </summary>
    private List<string> SelectedIds()
        => tasks.SelectedItems.Cast<ListViewItem>().Select(x => (string)x.Tag!).ToList();

    private void OnFormClosing(object? sender, FormClosingEventArgs args)
    {
        // ExitApplication sets this flag before calling Close, so its close goes through here
        // without being turned into a hide.
        if (allowClose) return;
        // A window that does not own the worker loop really closes, and so does every window when
        // Windows signs out or shuts down. Otherwise the owner hides to the tray, so monitoring continues.
        if (!worker.OwnsWorkerLoop || args.CloseReason == CloseReason.WindowsShutDown)
        {
            allowClose = true;
            refreshTimer.Stop();
            cancellation.Cancel();
            tray.Visible = false;
            // An owner closed by Windows ends its worker loop as ExitApplication does.
            if (worker.OwnsWorkerLoop) worker.Dispose();
            return;
        }
        // Cancelling the close keeps the form and its worker alive. Only ExitApplication or a close
        // by Windows sets allowClose to end the process.
        args.Cancel = true;
        Hide();
        tray.ShowBalloonTip(2_000, "SFTP Aufgaben", "Die Überwachung läuft im Hintergrund weiter.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Shows the window, takes it out of the minimized state, and brings it to the front.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Sets allowClose before Close, so OnFormClosing lets the window close; stopping the timer and
    /// cancelling the token come first so no refresh or run starts during shutdown.
    /// </summary>
    private void ExitApplication()
    {
        allowClose = true;
        refreshTimer.Stop();
        cancellation.Cancel();
        tray.Visible = false;
        worker.Dispose();
        Close();
    }

    /// <summary>
    /// Opens the folder in Explorer through the shell.
    /// </summary>
    private static void OpenFolder(string path)
        => Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });

    /// <summary>
    /// The current user's Run key, whose values Windows starts at sign-in.
    /// </summary>
    private static string AutostartKey => @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Autostart counts as enabled only when a string value named SftpTasks exists.
    /// </summary>
    private static bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(AutostartKey);
        return key?.GetValue("SftpTasks") is string;
    }

    /// <summary>
    /// Enabling prefers a helper script next to the parent folder of the home path, started through
    /// wscript; without that script the executable path itself is registered, quoted. Disabling
    /// removes the value and does not throw when it is already absent.
    /// </summary>
    private void SetAutostart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AutostartKey, true)!;
        if (enabled)
        {
            var script = Path.Combine(Directory.GetParent(paths.Home)?.FullName ?? AppContext.BaseDirectory, "run-sftp-worker-hidden.vbs");
            key.SetValue("SftpTasks", File.Exists(script)
                ? $"wscript.exe \"{script}\""
                : $"\"{Application.ExecutablePath}\"");
        }
        else key.DeleteValue("SftpTasks", false);
    }

    /// <summary>
    /// Short labels for the list and menus; every value not named here, including the automatic
    /// mode, gets the automatic label.
    /// </summary>
    internal static string ModeLabel(TaskExecutionMode mode) => mode switch
    {
        TaskExecutionMode.ChangesOnly => "Nur Änderungen",
        TaskExecutionMode.IntervalOnly => "Nur Zeitabstand",
        TaskExecutionMode.OnStart => "Beim Start",
        TaskExecutionMode.Manual => "Manuell",
        TaskExecutionMode.OnDemand => "Bei Bedarf",
        _ => "Automatisch"
    };

    /// <summary>
    /// Longer explanations for tooltips and the details pane, with the same fallback as ModeLabel.
    /// </summary>
    internal static string ModeDescription(TaskExecutionMode mode) => mode switch
    {
        TaskExecutionMode.ChangesOnly => "reagiert ausschließlich auf lokale Dateiänderungen",
        TaskExecutionMode.IntervalOnly => "führt nur planmäßige Vollvergleiche aus",
        TaskExecutionMode.OnStart => "läuft einmal nach Start des Hintergrunddienstes",
        TaskExecutionMode.Manual => "läuft nur nach einem bewussten Start in der App",
        TaskExecutionMode.OnDemand => "läuft nach Anforderung aus App oder Kommandozeile",
        _ => "reagiert sofort auf Änderungen und führt zusätzliche Vollvergleiche aus"
    };

    /// <summary>
    /// Fixed shows the configured minutes and None shows no extra run; every other interval mode
    /// shows today's assigned minutes, or a pending note until an assignment exists.
    /// </summary>
    private static string SafetyLabel(TransferTask task, SafetyAssignment? safety) => task.SafetyIntervalMode switch
    {
        SafetyIntervalMode.Fixed => $"Fester Abstand: {task.FixedSafetyIntervalMinutes} Minuten",
        SafetyIntervalMode.None => "Kein zusätzlicher Sicherheitslauf",
        _ => safety is null ? "Tägliche Primzahl: wird vergeben" : $"Tägliche Primzahl: heute {safety.IntervalMinutes} Minuten"
    };

    /// <summary>
    /// Compares two rows by the text of one column, ignoring case under the current culture, and
    /// negates the result for descending order.
    /// </summary>
    private sealed class TaskItemComparer(int column, bool ascending) : System.Collections.IComparer
    {
        public int Compare(object? left, object? right)
        {
            var a = left as ListViewItem;
            var b = right as ListViewItem;
            var result = string.Compare(a?.SubItems[column].Text, b?.SubItems[column].Text, StringComparison.CurrentCultureIgnoreCase);
            return ascending ? result : -result;
        }
    }
}
