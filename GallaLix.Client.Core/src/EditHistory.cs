/*
 * Keeps per-project undo and redo stacks of entry edits layered over a LocalStore. Save writes
 * through the store, pushes the returned change, trims the oldest beyond capacity and clears redo.
 * Undo and Redo rewrite the newest change's Before or After state and move it to the opposite
 * stack.
 */
namespace GallaLix.Client.Core;

public sealed class EditHistory(LocalStore store, int capacity = 30)
{
    private readonly Dictionary<Guid, Timeline> projects = [];

    /// <summary>
    /// Creates an empty timeline on first use, so the count methods also register the project.
    /// </summary>
    private Timeline For(Guid project) => projects.TryGetValue(project, out var value)
        ? value : projects[project] = new();

    public int UndoCount(Guid project) => For(project).Undo.Count;

    public int RedoCount(Guid project) => For(project).Redo.Count;

    public void Save(Guid project, Guid id, GallaLix.Contracts.EntryValues values,
        bool deleted = false, long? expectedVersion = null)
    {
        var change = store.Edit(project, id, new EntryState(values, deleted),
            expectedVersion: expectedVersion);
        // A null change from the store pushes nothing and leaves redo intact.
        if (change is null) return;
        var timeline = For(project);
        timeline.Undo.Add(change);
        // With capacity 30, the 31st save drops index 0, the oldest edit.
        if (timeline.Undo.Count > capacity) timeline.Undo.RemoveAt(0);
        timeline.Redo.Clear();
    }

    public Guid? Undo(Guid project)
    {
        return Move(For(project).Undo, For(project).Redo, true);
    }

    public Guid? Redo(Guid project)
    {
        return Move(For(project).Redo, For(project).Undo, false);
    }

    private Guid? Move(List<EntryEdit> source, List<EntryEdit> destination, bool undo)
    {
        if (source.Count == 0) return null;
        var change = source[^1];
        store.Edit(change.ProjectId, change.Id, undo ? change.Before : change.After,
            undo ? change.After : change.Before);
        // The change is popped only after store.Edit returns, so a throwing edit leaves both
        // stacks unchanged.
        source.RemoveAt(source.Count - 1);
        destination.Add(change);
        return change.Id;
    }

    public void Forget(Guid id)
    {
        // Searches every project's stacks, since the id alone does not say which project holds it.
        foreach (var timeline in projects.Values)
        {
            timeline.Undo.RemoveAll(e => e.Id == id);
            timeline.Redo.RemoveAll(e => e.Id == id);
        }
    }

    private sealed class Timeline
    {
        public List<EntryEdit> Undo { get; } = [];
        public List<EntryEdit> Redo { get; } = [];
    }
}
