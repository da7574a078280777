/*
 * Runs a scripted check of the main window against a throwaway local store seeded with fifty
 * entries, then writes either a pass summary or the exception text to result.txt and shuts the app
 * down with exit code 0 or 1. Run builds the store, window and an in-memory clipboard, shows the
 * window, and queues the script on the dispatcher so it runs after Run returns. The script drives
 * the window only through Refresh, UpdateLayout, HandleShortcut and raised click events, checking
 * store contents and grid state after each step. FindAll walks the visual tree to reach controls
 * the grid generates for its rows.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using GallaLix.Client.Core;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

internal static partial class UiSmoke
{
    internal static void Run(string[] args)
    {
        // The second argument, when present, names the output folder; otherwise a fixed folder
        // under the temp path is used, and CreateDirectory leaves an existing folder as it is.
        string directory = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "GallaLix-ui-smoke");
        Directory.CreateDirectory(directory);
        // A fresh file name on every run means no rows or pending changes carry over from an
        // earlier run. The script below runs after Run returns, so the store stays open until the
        // app shuts down.
        var store = new LocalStore(Path.Combine(directory, Guid.NewGuid().ToString() + ".db"));
        var project = new ProjectInfo(Guid.NewGuid(), "Pilotni projekt · vzorčni podatki", "PILOT");
        store.SetProjects([project]);
        // The date advances one day every three rows, so i = 0..2 fall on day 1 and i = 49 on day
        // 17; worker and task both cycle on i % 3, so every third row repeats the same pair.
        var entries = Enumerable.Range(0, 50).Select(i => new TimeEntry(Guid.NewGuid(), project.Id,
            new EntryValues(new DateOnly(2026, 10, 1 + (i / 3)), new[] { "Ana Novak", "Marko Kovač", "Janez Horvat" }[i % 3],
                new[] { "Priprava gradbišča", "Montažna dela", "Prevoz materiala" }[i % 3], 8, 22.50m, "Vzorčni vnos"),
            1, false, DateTimeOffset.UtcNow, "Skrbnik LANBENO")).ToList();
        store.ApplySnapshot(project.Id, new Snapshot(50, entries));
        var user = new UserInfo(Guid.NewGuid(), "test", "Preizkus vmesnika", "Admin");
        var clipboard = new TestClipboard();
        // The session user has the Admin role; the viewer check further down reuses the same user
        // with only the role changed.
        var window = new MainWindow(new SavedSession("https://evidenca.example", new LoginResponse("ui-smoke-no-auth", DateTimeOffset.UtcNow.AddHours(1), user)), store, clipboard);
        Application.Current.MainWindow = window;
        window.Show();
        // ApplicationIdle defers the script until the dispatcher has finished its pending
        // higher-priority work, so the shown window has loaded before the first check.
        window.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                window.Refresh();
                window.UpdateLayout();
                // A row deep in the fifty is selected and scrolled to, so that a refresh which
                // reset the grid would show up as a changed scroll offset.
                var selected = window.Rows[30];
                window.EntriesGrid.SelectedItem = selected;
                window.EntriesGrid.ScrollIntoView(selected);
                window.UpdateLayout();
                var scroll = Find<System.Windows.Controls.ScrollViewer>(window.EntriesGrid);
                var offset = scroll.VerticalOffset;
                var firstBefore = window.Rows[0];
                // A remote update to a different row with a higher version must refresh in place:
                // the first RowView must stay the same object, and selection and offset must not
                // move.
                store.ApplyRemote(entries[0] with { Version = 2, Values = entries[0].Values with { Hours = 9 } });
                window.Refresh();
                window.UpdateLayout();
                if (!ReferenceEquals(firstBefore, window.Rows[0])) throw new Exception("Row instance replaced.");
                if (!ReferenceEquals(selected, window.EntriesGrid.SelectedItem)) throw new Exception("Selection lost.");
                if (scroll.VerticalOffset != offset) throw new Exception("Scroll position changed.");
                // The edit UI and editor survive an unrelated synchronization.
                window.EntriesGrid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(selected, window.EntriesGrid.Columns[1]);
                window.EntriesGrid.BeginEdit();
                window.UpdateLayout();
                var editor = Find<System.Windows.Controls.TextBox>(window.EntriesGrid);
                editor.Text = "Nedokončan lokalni vnos";
                // A caret away from the end shows whether a refresh rebuilt or reset the editor
                // rather than only its text.
                editor.CaretIndex = 5;
                // The remote change hits another row than the one being edited, so the open
                // editor, its draft and caret must survive it.
                store.ApplyRemote(entries[1] with { Version = 2, Values = entries[1].Values with { Hours = 7 } });
                window.Refresh();
                window.UpdateLayout();
                if (!ReferenceEquals(editor, Find<System.Windows.Controls.TextBox>(window.EntriesGrid))
                    || editor.Text != "Nedokončan lokalni vnos" || editor.CaretIndex != 5) throw new Exception("Editor or draft changed during synchronization.");
                // While a cell editor is focused, row shortcuts leave the
                // text editing keys to the editor.
                if (window.HandleShortcut(Key.Delete, ModifierKeys.None, true)
                    || window.HandleShortcut(Key.C, ModifierKeys.Control, true)
                    || window.HandleShortcut(Key.V, ModifierKeys.Control, true)
                    || window.HandleShortcut(Key.Z, ModifierKeys.Control, true)
                    || clipboard.Writes != 0) throw new Exception("Row commands intercepted text editing.");
                // Moving away commits the drafted cell and records its undo step.
                window.EntriesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                // The cell commit alone must already write the draft through to the store, before
                // the row commit that follows.
                if (store.Rows(project.Id).First(r => r.Id == selected.Id).Values.Worker != "Nedokončan lokalni vnos")
                    throw new Exception("Cell commit did not persist locally.");
                window.EntriesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
                // The hours total must be formatted with a comma as the decimal separator.
                if (!window.HoursTotal.Text.Contains(',')) throw new Exception("Slovenian decimal separator missing: " + window.HoursTotal.Text);
                // Cell-level undo and redo are available outside cell editing too.
                window.Refresh();
                // Ctrl+Z after the commit must undo the cell edit in the store, and Ctrl+Y must
                // put it back.
                window.HandleShortcut(Key.Z, ModifierKeys.Control, true);
                if (store.Rows(project.Id).Single(r => r.Id == selected.Id).Values.Worker == "Nedokončan lokalni vnos")
                    throw new Exception("Cell undo failed.");
                window.HandleShortcut(Key.Y, ModifierKeys.Control, true);
                if (store.Rows(project.Id).Single(r => r.Id == selected.Id).Values.Worker != "Nedokončan lokalni vnos")
                    throw new Exception("Cell redo failed.");
                // The clipboard payload preserves every typed value, including
                // escaped characters and a multiline free-text note.
                var copied = selected.Values() with { Note = "Besedilo\t\"v narekovajih\"\nDruga vrstica" };
                // Record equality compares every field, so a tab, quotes or a line break lost in
                // Encode/Decode fails this check.
                if (RowClipboard.Decode(RowClipboard.Encode(copied)) != copied) throw new Exception("Clipboard round-trip lost fields.");
                window.EntriesGrid.SelectedItem = selected;
                // Ctrl+C goes through the window into TestClipboard.Write; reading back gives the
                // values later pastes must reproduce.
                window.HandleShortcut(Key.C, ModifierKeys.Control, true);
                var copiedValues = clipboard.Read();
                int countBeforePaste = window.Rows.Count;
                var pasteIds = new HashSet<Guid>();
                // Each paste must select a row with a new Id that differs from the source and
                // carries the copied values, and the count must grow by one each time: attempt 0
                // gives +1, attempt 2 gives +3.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    window.HandleShortcut(Key.V, ModifierKeys.Control, true);
                    var pasted = (RowView)window.EntriesGrid.SelectedItem;
                    if (!pasteIds.Add(pasted.Id) || pasted.Id == selected.Id || pasted.Values() != copiedValues
                        || window.Rows.Count != countBeforePaste + attempt + 1) throw new Exception("Repeated Ctrl+V did not create complete independent rows.");
                }
                var lastPasted = ((RowView)window.EntriesGrid.SelectedItem).Id;
                // Delete removes the selected, last pasted row (+3 to +2); Ctrl+Z must bring it
                // back and select it again; Ctrl+Shift+Z must redo the delete (+2).
                window.HandleShortcut(Key.Delete, ModifierKeys.None, true);
                if (window.Rows.Count != countBeforePaste + 2) throw new Exception("Delete shortcut failed.");
                window.HandleShortcut(Key.Z, ModifierKeys.Control, true);
                if (window.Rows.Count != countBeforePaste + 3 || ((RowView)window.EntriesGrid.SelectedItem).Id != lastPasted) throw new Exception("Undo Delete failed.");
                window.HandleShortcut(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, true);
                if (window.Rows.Count != countBeforePaste + 2) throw new Exception("Ctrl+Shift+Z failed.");
                // Undo restores identity, position and body instead of appending.
                window.HandleShortcut(Key.Z, ModifierKeys.Control, true);
                // The Ctrl+Z just above undoes that redo, so the count is +3 again before the
                // position check.
                var originalEleventh = window.Rows[10];
                window.EntriesGrid.SelectedItem = originalEleventh;
                window.HandleShortcut(Key.Delete, ModifierKeys.None, true);
                window.HandleShortcut(Key.Z, ModifierKeys.Control, true);
                // The restored row is compared by Id at index 10, so a restore that appended it at
                // the end fails.
                if (window.Rows[10].Id != originalEleventh.Id) throw new Exception("Undo did not restore the row to its original position.");
                // The add button appears below the last row and adds a new row.
                window.EntriesGrid.ScrollIntoView(window.Rows[^1]);
                window.UpdateLayout();
                // The delay gives the grid time to generate the container for the last row before
                // ContainerFromItem is asked for it.
                await Task.Delay(100);
                window.UpdateLayout();
                var container = (System.Windows.Controls.DataGridRow)window.EntriesGrid.ItemContainerGenerator.ContainerFromItem(window.Rows[^1]);
                // Only a visible button named AddBelowButton in the last row counts, and exactly
                // one row may carry IsLastRow.
                var bottomButton = FindAll<System.Windows.Controls.Button>(container).SingleOrDefault(b => b.Name == "AddBelowButton" && b.IsVisible);
                if (bottomButton is null || window.Rows.Count(r => r.IsLastRow) != 1) throw new Exception("Add button missing below the last row.");
                bottomButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // One click adds one row, taking the count from +3 to +4.
                if (window.Rows.Count != countBeforePaste + 4) throw new Exception("Bottom add button failed.");
                // A project without rows has one add action, no stale undo
                // history, and isolated project rows.
                var emptyProject = new ProjectInfo(Guid.NewGuid(), "Prazna evidenca", "EMPTY");
                // Refresh after SetProjects lets the picker offer the new empty project before it
                // is selected.
                store.SetProjects([project, emptyProject]);
                window.Refresh();
                window.ProjectPicker.SelectedItem = emptyProject;
                window.Refresh();
                window.UpdateLayout();
                // The empty project must show its own add button and no undo, since none of the
                // edits above belong to it.
                if (window.EmptyAddButton.Visibility != Visibility.Visible || window.UndoButton.IsEnabled)
                    throw new Exception("Empty project controls incorrect.");
                window.EmptyAddButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // After one add the empty project has one row and its empty-state button
                // collapses.
                if (window.Rows.Count != 1 || window.EmptyAddButton.Visibility != Visibility.Collapsed) throw new Exception("Empty project add failed.");
                window.ProjectPicker.SelectedItem = project;
                window.Refresh();
                // Switching back must show the main project's rows unchanged and its undo history
                // still available.
                if (window.Rows.Count != countBeforePaste + 4 || !window.UndoButton.IsEnabled) throw new Exception("History lost across project switching.");
                // Viewers cannot change rows through shortcuts or add controls.
                using (var viewerStore = new LocalStore(Path.Combine(directory, Guid.NewGuid().ToString() + ".db")))
                {
                    // A second store keeps the viewer's attempts away from the main store, and the
                    // using block disposes it at the end.
                    viewerStore.SetProjects([project]);
                    viewerStore.ApplySnapshot(project.Id, new Snapshot(1, [entries[0]]));
                    // The shared clipboard still holds the copied row, so the viewer's Ctrl+V has
                    // a payload it could paste.
                    var viewer = new MainWindow(new SavedSession("https://evidenca.example", new LoginResponse("ui-smoke-viewer", DateTimeOffset.UtcNow.AddHours(1), user with { Role = "Viewer" })), viewerStore, clipboard);
                    viewer.Show();
                    viewer.Refresh();
                    viewer.EntriesGrid.SelectedItem = viewer.Rows[0];
                    viewer.HandleShortcut(Key.V, ModifierKeys.Control, true);
                    viewer.HandleShortcut(Key.Delete, ModifierKeys.None, true);
                    viewer.AddButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    // PendingCount of zero means no local change was queued by paste, Delete or
                    // the add button.
                    if (viewerStore.PendingCount != 0 || viewer.Rows.Count != 1 || viewer.EmptyAddButton.IsEnabled)
                        throw new Exception("Viewer mutated the local store.");
                    viewer.Close();
                }
                // The main window is reactivated and scrolled to the end before the screenshot,
                // and the delay gives it time to settle.
                window.Activate();
                window.EntriesGrid.ScrollIntoView(window.Rows[^1]);
                window.UpdateLayout();
                await Task.Delay(150);
                // Render the window content to an image.
                var root = (FrameworkElement)window.Content;
                // The bitmap takes the root element's laid-out size in whole pixels at 96 DPI.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(root);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var stream = File.Create(Path.Combine(directory, "gallalix-desktop.png"))) encoder.Save(stream);
                // This summary is written only when every check above has passed.
                File.WriteAllText(Path.Combine(directory, "result.txt"), "PASS: stable row identity, selection, scroll, editor, caret and durable cell commit.\nPASS: row clipboard, repeated paste, Delete, cell/delete undo and redo, last-row and empty-grid add, project isolation and viewer permissions.");
                window.Close();
                Application.Current.Shutdown(0);
            }
            catch (Exception exception)
            {
                // Any failed check or exception replaces the result with its full text and ends
                // the app with exit code 1.
                File.WriteAllText(Path.Combine(directory, "result.txt"), exception.ToString());
                Application.Current.Shutdown(1);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Walks the visual tree depth first, lazily, yielding each match and still descending into it,
    /// so matches nested inside other matches are found too.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var nested in FindAll<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Keeps the encoded row in memory instead of the system clipboard, so the checks exercise
    /// RowClipboard encoding and decoding without touching what the user has copied.
    /// </summary>
    private sealed class TestClipboard : IRowClipboard
    {
        private IDataObject? data;
        /// <summary>
        /// Counts Write calls; the text-editing check requires it to still be zero.
        /// </summary>
        public int Writes { get; private set; }
        public void Write(EntryValues values) { data = RowClipboard.Encode(values); Writes++; }
        public EntryValues Read() => RowClipboard.Decode(data);
    }
}
