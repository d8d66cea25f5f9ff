/*
 * Drives the main window and the task and profile editors in process, reading their private fields
 * by reflection to check what they show and accept. A bundle with one profile and two tasks is
 * saved to a fresh folder before MainForm is built. Application.DoEvents then lets the window load
 * and handle selection before any field is read. Editors are judged through TryAccept, which must
 * leave Result null on rejected input.
 */
using System.Reflection;
using System.Windows.Forms;
using SftpTasks.App;
using SftpTasks.Core;
using Xunit;

namespace SftpTasks.Tests;

public class AppTests
{
    /// <summary>
    /// Reads a private instance field by name; if the field is renamed, GetField returns null and
    /// the test throws.
    /// </summary>
    private static T F<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    [Fact]
    public void MainWindowListsTasksAndEditorsCheckInput()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sftp-app-" + Guid.NewGuid().ToString("N"));
        var paths = AppPaths.Discover(dir);
        var profile = new ConnectionProfile { Id = "p1", Name = "Server", Host = "localhost", Username = "u", CredentialTarget = "alt" };
        List<TransferTask> tasks = [new() { Id = "t1", Name = "Alpha", ProfileId = "p1", LocalPath = dir }, new() { Id = "t2", Name = "Beta", ProfileId = "p1", LocalPath = dir }];
        new TaskStore(paths).Save(new TaskBundle { Profiles = [profile], Tasks = tasks });

        var form = new MainForm(paths);
        form.Show();
        Application.DoEvents();
        var list = F<ListView>(form, "tasks");
        Assert.Equal(["Alpha", "Beta"], list.Items.Cast<ListViewItem>().Select(x => x.Text));
        list.SelectedItems.Clear();
        list.Items[1].Selected = true;
        Application.DoEvents();
        Assert.Equal("Beta", F<Label>(form, "detailTitle").Text);
        // Detail values are keyed by their German label text.
        Assert.Equal(dir, F<Dictionary<string, Control>>(form, "detailValues")["Lokaler Quellordner"].Text);
        // A user's close hides the worker's owner to the tray; a sign-out or shutdown closes it.
        FormClosingEventArgs Closing(CloseReason reason)
        {
            var args = new FormClosingEventArgs(reason, false);
            // OnFormClosing is protected, so it is invoked directly with an args object whose
            // Cancel flag the form sets.
            form.GetType().GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(FormClosingEventArgs)], null)!.Invoke(form, [args]);
            return args;
        }
        Assert.True(Closing(CloseReason.UserClosing).Cancel);
        Assert.False(Closing(CloseReason.WindowsShutDown).Cancel);
        form.Close();

        using var editor = new TaskEditorForm([profile], existingTasks: tasks);
        F<TextBox>(editor, "name").Text = "Gamma";
        F<TextBox>(editor, "local").Text = "relativ";
        // A relative local folder is refused even with a valid name.
        Assert.False(editor.TryAccept());
        Assert.Null(editor.Result);
        F<TextBox>(editor, "local").Text = dir;
        Assert.True(editor.TryAccept());
        // A new task gets a 32-character id, the length of a Guid in "N" format, and the only
        // profile without choosing it.
        Assert.Equal(32, editor.Result!.Id.Length);
        Assert.Equal(("Gamma", "p1", dir), (editor.Result.Name, editor.Result.ProfileId, editor.Result.LocalPath));

        // Editing keeps the task's own id t2.
        using var edit = new TaskEditorForm([profile], tasks[1], existingTasks: tasks);
        Assert.True(edit.TryAccept());
        Assert.Equal("t2", edit.Result!.Id);

        using var profiles = new ProfileEditorForm(profile);
        F<TextBox>(profiles, "host").Text = " ";
        Assert.False(profiles.TryAccept());
        F<TextBox>(profiles, "host").Text = "sftp.example";
        Assert.True(profiles.TryAccept());
        // Port comes out as 22 though the profile never set one.
        Assert.Equal(("p1", "sftp.example", 22, "alt"), (profiles.Result!.Id, profiles.Result.Host, profiles.Result.Port, profiles.Result.CredentialTarget));
        Directory.Delete(dir, true);
    }
}
