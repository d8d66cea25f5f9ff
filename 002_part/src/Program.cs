/*
 * Parses the command line of a console tool and runs one action, chosen by the first argument, on
 * stored profiles and tasks. Before dispatch it builds the objects the actions share: data paths
 * (optionally set with --data-dir), a task store, a JSON log and an importer that uses both. Each
 * action returns a process exit code: 0 for success, 1 for a caught exception or a failed remote
 * check, and 2 for an unknown first argument. An exception thrown inside the switch is written in
 * full to the log, and only its message is printed.
 */
using System.Text;
using System.Text.Json;
using SftpTasks.Core;

internal class Program
{
    /// <summary>
    /// Main passes args on unchanged and returns RunAsync's result as the process exit code.
    /// </summary>
    private static async Task<int> Main(string[] args) => await RunAsync(args);

    internal static async Task<int> RunAsync(string[] args)
    {
        // An empty argument list or a help flag in first position prints the help and returns 0
        // before any paths, store or log are created.
        if (args.Length == 0 || args[0] is "-h" or "--help") { PrintHelp(); return 0; }
        // --data-dir is found anywhere in args. If it is the last argument and has no value,
        // dataDir stays null. The action is always read from args[0], so "--data-dir D:\x --paths"
        // falls to the unknown-parameter branch, while "--paths --data-dir D:\x" works.
        var dataArg = Array.IndexOf(args, "--data-dir");
        var dataDir = dataArg >= 0 && dataArg + 1 < args.Length ? args[dataArg + 1] : null;
        var paths = AppPaths.Discover(dataDir);
        var store = new TaskStore(paths);
        var log = new JsonLog(paths);
        var importer = new TaskImporter(paths, store, log);
        try
        {
            switch (args[0])
            {
                case "--validate":
                    // The parsed result is discarded and nothing is written to the store. The file
                    // counts as valid when ParseAndValidate returns without throwing; a thrown
                    // exception reaches the catch below and gives exit code 1.
                    TaskStore.ParseAndValidate(File.ReadAllText(RequireArg(args, 1, "Importdatei")));
                    Console.WriteLine("Gültig: Die Aufgabendatei kann importiert werden.");
                    return 0;
                case "--validate-current":
                {
                    var bundle = store.Load();
                    var issues = TaskValidation.Validate(bundle);
                    // All issues are joined into one message, one "path: message" per line, and
                    // thrown so that the shared catch logs and prints them and returns 1.
                    if (issues.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, issues.Select(x => x.Path + ": " + x.Message)));
                    // Example: 2 profiles and 5 tasks, 3 of them enabled, print "2 Profile und 5
                    // Aufgaben; davon 3 aktiv".
                    Console.WriteLine($"Gültig: {bundle.Profiles.Count} Profile und {bundle.Tasks.Count} Aufgaben; davon {bundle.Tasks.Count(x => x.Enabled)} aktiv.");
                    return 0;
                }
                case "--import":
                {
                    var result = importer.ImportFile(RequireArg(args, 1, "Importdatei"));
                    Console.WriteLine($"Importiert. Insgesamt {result.Profiles.Count} Profile und {result.Tasks.Count} Aufgaben.");
                    return 0;
                }
                case "--import-fling":
                {
                    // The profile ID is taken from the value after --profile wherever it appears,
                    // not from a fixed position.
                    var profileId = RequireOption(args, "--profile");
                    var result = new FlingRegistryImporter(store, log).Import(profileId);
                    Console.WriteLine($"Fling: {result.ImportedFtpTasks} FTP-Aufgaben deaktiviert übernommen; {result.SkippedLocalTasks} lokale Aufgaben übersprungen.");
                    return 0;
                }
                case "--import-existing-sftp":
                {
                    // Without --source, a fixed default configuration file path is used.
                    var source = GetOption(args, "--source") ?? @"E:\codex\ftp-uploader\config\profiles.json";
                    var result = new ExistingUploaderImporter(store, log).ImportSharedSftpProfile(source);
                    Console.WriteLine($"SFTP-Profil übernommen; Credential vorhanden: {result.CredentialAvailable}. Fling-Aufgaben wurden nicht verändert.");
                    return 0;
                }
                case "--refresh-fling-modes":
                    Console.WriteLine($"Ausführungsarten für {new FlingRegistryImporter(store, log).RefreshExecutionModes()} vorhandene Fling-Aufgaben aktualisiert.");
                    return 0;
                case "--enable-all":
                {
                    var bundle = store.Load();
                    // Every task is enabled in memory first, and then the whole bundle is saved in
                    // one call.
                    foreach (var task in bundle.Tasks) task.Enabled = true;
                    store.Save(bundle);
                    log.Info("configuration", $"Alle {bundle.Tasks.Count} Aufgaben aktiviert.");
                    Console.WriteLine($"Alle {bundle.Tasks.Count} Aufgaben aktiviert.");
                    return 0;
                }
                case "--credential-set":
                {
                    var profileId = RequireArg(args, 1, "Profil-ID");
                    // The profile is matched without regard to case, but the ID as typed, not
                    // profile.Id, is passed to CredentialVault.Save along with the stored
                    // username.
                    var profile = store.Load().Profiles.FirstOrDefault(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Profil '{profileId}' wurde nicht gefunden.");
                    // The password is requested only after the profile is known to exist, so a
                    // wrong ID fails before any input is read.
                    var password = ReadPassword();
                    CredentialVault.Save(profileId, profile.Username, password);
                    Console.WriteLine("Passwort sicher gespeichert.");
                    return 0;
                }
                case "--credential-delete":
                    // The raw argument goes straight to Delete; the store is not checked for a
                    // matching profile.
                    CredentialVault.Delete(RequireArg(args, 1, "Profil-ID"));
                    Console.WriteLine("Gespeichertes Passwort entfernt.");
                    return 0;
                case "--run-once":
                {
                    // The worker is disposed as soon as the run finishes, before the status file
                    // is read. This action and --watch pass the same semaphore name to TaskWorker.
                    using (var worker = new TaskWorker(paths, store, importer, new WinScpTransferEngine(log), log, "Local\\SftpTasks.Worker.Semaphore.8E08F4CF-4427-43A6-849E-49100C377071"))
                        await worker.RunNowAsync(GetOption(args, "--task"), CancellationToken.None);
                    // The status file's raw text is printed if it exists after the run; otherwise
                    // a fixed message is shown.
                    Console.WriteLine(File.Exists(paths.StatusFile) ? File.ReadAllText(paths.StatusFile) : "Keine aktive Aufgabe.");
                    return 0;
                }
                case "--probe-profile":
                {
                    var profileId = RequireArg(args, 1, "Profil-ID");
                    var profile = store.Load().Profiles.FirstOrDefault(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Profil '{profileId}' wurde nicht gefunden.");
                    var probe = await new WinScpTransferEngine(log).ProbeAsync(profile, CancellationToken.None);
                    Console.WriteLine(probe.Message);
                    return probe.Success ? 0 : 1;
                }
                case "--list-remote-dirs":
                {
                    var profileId = RequireArg(args, 1, "Profil-ID");
                    var profile = store.Load().Profiles.FirstOrDefault(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Profil '{profileId}' wurde nicht gefunden.");
                    var result = await new WinScpTransferEngine(log).ListDirectoriesAsync(profile, CancellationToken.None);
                    if (result.Success) foreach (var directory in result.Directories) Console.WriteLine(directory);
                    else Console.Error.WriteLine(result.Message);
                    return result.Success ? 0 : 1;
                }
                case "--check-remote-dir":
                {
                    var profileId = RequireArg(args, 1, "Profil-ID");
                    var remoteDir = RequireArg(args, 2, "Server-Zielordner");
                    var profile = store.Load().Profiles.FirstOrDefault(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Profil '{profileId}' wurde nicht gefunden.");
                    var result = await new WinScpTransferEngine(log).CheckDirectoryAsync(profile, remoteDir, CancellationToken.None);
                    Console.WriteLine(result.Message);
                    // Only an existing directory gives 0. A check that succeeds but finds no
                    // directory returns 1, the same as a failed check.
                    return result.Success && result.Exists ? 0 : 1;
                }
                case "--watch":
                {
                    using var worker = new TaskWorker(paths, store, importer, new WinScpTransferEngine(log), log, "Local\\SftpTasks.Worker.Semaphore.8E08F4CF-4427-43A6-849E-49100C377071");
                    using var cancellation = new CancellationTokenSource();
                    // Setting eventArgs.Cancel keeps Ctrl+C from ending the process. The token is
                    // cancelled instead, and the OperationCanceledException that results is caught
                    // on the next line, so --watch exits with 0.
                    Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; cancellation.Cancel(); };
                    try { await worker.RunAsync(cancellation.Token); } catch (OperationCanceledException) { }
                    return 0;
                }
                case "--paths":
                    // Writes the AppPaths object as indented JSON, so the user can see which data
                    // locations were resolved.
                    Console.WriteLine(JsonSerializer.Serialize(paths, new JsonSerializerOptions { WriteIndented = true }));
                    return 0;
                default:
                    // An unknown action throws nothing, so it is not logged and returns 2 rather
                    // than 1.
                    Console.Error.WriteLine("Unbekannter Parameter. Verwenden Sie --help.");
                    return 2;
            }
        }
        catch (Exception ex)
        {
            // The log gets ex.ToString(), including the stack trace; the console shows only
            // ex.Message.
            log.Error("cli", ex.ToString());
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The index counts from the start of args, where the action is at 0. For "--check-remote-dir
    /// prod /upload", index 1 is "prod" and index 2 is "/upload".
    /// </summary>
    internal static string RequireArg(string[] args, int index, string name) => index < args.Length ? args[index] : throw new ArgumentException(name + " fehlt.");
    /// <summary>
    /// Returns the element after the first occurrence of name. The value is not checked, so "--task
    /// --data-dir" yields "--data-dir" as the task ID.
    /// </summary>
    internal static string? GetOption(string[] args, string name) { var x = Array.IndexOf(args, name); return x >= 0 && x + 1 < args.Length ? args[x + 1] : null; }
    internal static string RequireOption(string[] args, string name) => GetOption(args, name) ?? throw new ArgumentException("Parameter " + name + " fehlt.");

    /// <summary>
    /// Keys are read with intercept so nothing is echoed. Enter ends input, Backspace removes the
    /// last character if there is one, and other control characters are ignored. Example: a, b,
    /// Backspace, c, Enter gives "ac". An empty result throws, so the caller never gets an empty
    /// password.
    /// </summary>
    internal static string ReadPassword()
    {
        Console.Write("SFTP-Passwort: ");
        var password = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
            if (key.Key == ConsoleKey.Backspace) { if (password.Length > 0) password.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) password.Append(key.KeyChar);
        }
        if (password.Length == 0) throw new InvalidOperationException("Das Passwort darf nicht leer sein.");
        return password.ToString();
    }

    /// <summary>
    /// Help text listing the calls; it is printed as is and not parsed, so the dispatch and this
    /// text must be kept in step by hand.
    /// </summary>
    internal static void PrintHelp() => Console.WriteLine("""
SFTP Aufgaben CLI 0.2.2

Aufrufe:
  --help, -h                         Diese Hilfe anzeigen
  --validate <datei.json>            Importdatei vollständig prüfen
  --validate-current                 Aktuell gespeicherte Profile und Aufgaben prüfen
  --import <datei.json>              Profile und Aufgaben neu anlegen oder per ID aktualisieren
  --import-fling --profile <id>      Installierte Fling-FTP-Aufgaben deaktiviert in ein SFTP-Profil übernehmen
  --import-existing-sftp             Vorhandenes sicheres SFTP-Profil übernehmen; Fling bleibt unverändert
    [--source <profiles.json>]        Optional abweichende Uploader-Konfiguration
  --refresh-fling-modes              Ausführungsarten vorhandener Fling-Aufgaben aus der Registry aktualisieren
  --enable-all                       Alle gespeicherten Aufgaben aktivieren
  --credential-set <profil-id>       Passwort verdeckt abfragen und im Windows Credential Manager speichern
  --credential-delete <profil-id>    Gespeichertes Passwort entfernen
  --run-once [--task <aufgaben-id>]  Alle oder eine Aufgabe sofort ausführen
  --probe-profile <profil-id>        Anmeldung, Hostschlüssel und Server-Root nur lesend prüfen
  --list-remote-dirs <profil-id>     Vorhandene Zielordner am Server-Root nur lesend auflisten
  --check-remote-dir <profil-id> <pfad>  Einen Server-Zielordner nur lesend prüfen
  --watch                            Hintergrundüberwachung in der Konsole starten
  --paths                            Verwendete Datenpfade anzeigen
  --data-dir <ordner>                Abweichenden Datenordner verwenden

Importdateien enthalten niemals Passwörter. Neue Dateien im Unterordner 'inbox'
werden von der laufenden App automatisch geprüft und übernommen.
""");
}
