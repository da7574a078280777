using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GallaLix.Client.Core;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

public partial class MainWindow : Window
{
    private static readonly CultureInfo Slovenian = new("sl-SI");
    private readonly LocalStore store;
    private readonly IRowClipboard clipboard;
    private readonly SyncEngine engine;
    private Guid project;
    private bool editing, closed;

    public ObservableCollection<RowView> Rows { get; } = [];
    /// <summary>A Viewer only reads: the grid is read-only and the add, delete and paste commands do nothing.</summary>
    public bool CanEdit { get; }

    internal MainWindow(SavedSession session, LocalStore store, IRowClipboard clipboard)
    {
        InitializeComponent();
        (this.store, this.clipboard, CanEdit) = (store, clipboard, session.Login.User.Role != "Viewer");
        EntriesGrid.ItemsSource = Rows;
        EntriesGrid.IsReadOnly = !CanEdit;
        AddButton.IsEnabled = EmptyAddButton.IsEnabled = CanEdit;
        engine = new SyncEngine(session.Server, session.Login, store);
        // Only the engine's background updates go through the dispatcher; the window's own edits refresh at once.
        engine.Updated += () => Dispatcher.BeginInvoke(() => { if (!closed) Refresh(); });
        engine.PresenceChanged += people =>
        {
            var others = people.Where(p => p.ConnectionId != engine.ConnectionId).Select(p => p.DisplayName).Distinct().ToList();
            Dispatcher.BeginInvoke(() => PresenceText.Text = others.Count == 0 ? "" : "V projektu so tudi: " + string.Join(", ", others));
        };
        Closed += async (_, _) => { closed = true; await engine.DisposeAsync(); };
        Refresh();
        engine.Start();
    }

    /// <summary>Brings the window up to the store in place, so rows, selection, scroll and an open editor survive.</summary>
    public void Refresh()
    {
        var projects = store.Projects();
        if (!projects.SequenceEqual(ProjectPicker.Items.Cast<ProjectInfo>())) ProjectPicker.ItemsSource = projects;
        if (ProjectPicker.SelectedItem is null && projects.Count > 0) ProjectPicker.SelectedItem = projects[0];
        var visible = project == Guid.Empty ? [] : store.Rows(project).Where(r => !r.Deleted).ToList();
        var ids = visible.Select(r => r.Id).ToHashSet();
        for (var i = Rows.Count - 1; i >= 0; i--) if (!ids.Contains(Rows[i].Id)) Rows.RemoveAt(i);
        var views = Rows.ToDictionary(r => r.Id);
        for (var i = 0; i < visible.Count; i++)
        {
            if (views.TryGetValue(visible[i].Id, out var view)) view.Update(visible[i]);
            else view = new RowView(visible[i], (changed, values) => Run(() => { engine.Save(project, changed.Id, values); return null; }));
            // A row that comes back, as after undoing a delete, takes its place in the store's order.
            var at = Rows.IndexOf(view);
            if (at < 0) Rows.Insert(i, view); else if (at != i) Rows.Move(at, i);
        }
        for (var i = 0; i < Rows.Count; i++) Rows[i].IsLastRow = i == Rows.Count - 1;
        HoursTotal.Text = "Skupaj ur: " + Rows.Sum(r => r.Hours).ToString("N2", Slovenian);
        UndoButton.IsEnabled = engine.History.UndoCount(project) > 0;
        RedoButton.IsEnabled = engine.History.RedoCount(project) > 0;
        EmptyAddButton.Visibility = project != Guid.Empty && Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        KeepMineButton.IsEnabled = TakeServerButton.IsEnabled = EntriesGrid.SelectedItem is RowView { State: "Konflikt" };
        StatusText.Text = $"{engine.Status} • čaka na prenos: {store.PendingCount}";
    }

    /// <summary>
    /// Row commands while the grid has focus. A cell editor keeps its own keys, so nothing is
    /// handled while a cell is being edited.
    /// </summary>
    public bool HandleShortcut(Key key, ModifierKeys modifiers, bool gridFocused)
    {
        if (!gridFocused || editing) return false;
        var selected = EntriesGrid.SelectedItem as RowView;
        switch (key, modifiers)
        {
            case (Key.Delete, ModifierKeys.None):
                if (CanEdit && selected is not null) Run(() => { engine.Save(project, selected.Id, selected.Values(), deleted: true); return null; });
                return true;
            case (Key.C, ModifierKeys.Control):
                if (selected is not null) clipboard.Write(selected.Values());
                return true;
            case (Key.V, ModifierKeys.Control):
                if (CanEdit) Run(() => Insert(clipboard.Read()));
                return true;
            case (Key.Z, ModifierKeys.Control):
                Run(() => engine.Undo(project));
                return true;
            case (Key.Y, ModifierKeys.Control) or (Key.Z, ModifierKeys.Control | ModifierKeys.Shift):
                Run(() => engine.Redo(project));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Runs one edit; a refused edit shows its message. Then the window refreshes and selects the row the edit names.</summary>
    private void Run(Func<Guid?> edit)
    {
        Guid? changed = null;
        try { changed = edit(); }
        catch (Exception refused) when (refused is ArgumentException or InvalidOperationException or FormatException)
        {
            MessageBox.Show(this, refused.Message, "GallaLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
        if (Rows.FirstOrDefault(r => r.Id == changed) is { } row) { EntriesGrid.SelectedItem = row; EntriesGrid.ScrollIntoView(row); }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (CanEdit && project != Guid.Empty)
            Run(() => Insert(new(DateOnly.FromDateTime(DateTime.Today), "", "", 0, 0, "")));
    }

    /// <summary>Saves the values as a new row; the caller selects it by the returned id.</summary>
    private Guid? Insert(EntryValues values)
    {
        var id = Guid.NewGuid();
        engine.Save(project, id, values);
        return id;
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Run(() => engine.Undo(project));
    private void Redo_Click(object sender, RoutedEventArgs e) => Run(() => engine.Redo(project));
    private void KeepMine_Click(object sender, RoutedEventArgs e) => Resolve(true);
    private void TakeServer_Click(object sender, RoutedEventArgs e) => Resolve(false);

    private void Resolve(bool keepMine)
    {
        if (EntriesGrid.SelectedItem is RowView { State: "Konflikt" } row) Run(() => { engine.Resolve(row.Id, keepMine); return row.Id; });
    }

    private async void Offline_Click(object sender, RoutedEventArgs e) => await engine.SetOffline(OfflineBox.IsChecked == true);

    private void ProjectPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProjectPicker.SelectedItem is not ProjectInfo picked || picked.Id == project) return;
        project = picked.Id;
        engine.SelectProject(project);
        Refresh();
    }

    private void EntriesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = EntriesGrid.SelectedItem as RowView;
        KeepMineButton.IsEnabled = TakeServerButton.IsEnabled = row is { State: "Konflikt" };
        _ = engine.Focus(row?.Id);
    }

    private void EntriesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e) => editing = true;
    private void EntriesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        editing = false;
        // The grid's cell bindings would wait for the row commit; a committed cell is saved at once,
        // one undo step per cell.
        if (e.EditAction == DataGridEditAction.Commit) (e.EditingElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => e.Handled = HandleShortcut(e.Key, Keyboard.Modifiers, EntriesGrid.IsKeyboardFocusWithin);
}
