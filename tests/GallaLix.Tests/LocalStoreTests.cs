/*
 * Tests LocalStore and EditHistory against a real SQLite file in the temp folder. They cover
 * drafts and validation, server rows replaced only by newer versions, a pending mutation repeated
 * until it is acknowledged, conflict and error resolution, and per-project undo with its
 * thirty-step limit. Each test gets its own new file; Dispose clears SQLite's connection pools
 * before deleting it, so the file is not held open.
 */
using GallaLix.Client.Core;
using GallaLix.Contracts;
using Microsoft.Data.Sqlite;

namespace GallaLix.Tests;

public sealed class LocalStoreTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly LocalStore store;
    private readonly Guid project = Guid.NewGuid(), id = Guid.NewGuid();

    public LocalStoreTests() => store = new(path);
    public void Dispose() { store.Dispose(); SqliteConnection.ClearAllPools(); File.Delete(path); }

    /// <summary>
    /// Every field but hours and note is fixed, so each test varies one value and compares whole
    /// records.
    /// </summary>
    internal static EntryValues Work(decimal hours, string note = "") => new(new DateOnly(2026, 12, 1), "Ana Novak", "Montažna dela", hours, 22.5m, note);
    private TimeEntry Server(decimal hours, long version) => new(id, project, Work(hours), version, false, DateTimeOffset.UtcNow, "Skrbnik");
    private LocalRow Row() => store.Rows(project).Single(r => r.Id == id);

    [Fact]
    public void SaveKeepsADraftAndRefusesInvalidOrForeignEdits()
    {
        store.Save(project, id, Work(8));
        // A new row shows its values at once, with state Čaka na prenos and one mutation pending.
        Assert.Equal((Work(8), "Čaka na prenos", 1), (Row().Values, Row().State, store.PendingCount));
        Assert.Throws<ArgumentException>(() => store.Save(project, id, Work(25)));
        Assert.Throws<ArgumentException>(() => store.Save(project, id, Work(8) with { Rate = -1 }));
        // The same id under another project is refused with InvalidOperationException, not
        // ArgumentException, and the stored values stay at 8 hours.
        Assert.Throws<InvalidOperationException>(() => store.Save(Guid.NewGuid(), id, Work(9)));
        Assert.Equal(Work(8), Row().Values);
        var unsent = Guid.NewGuid();
        store.Save(project, unsent, Work(1));
        // Deleting a row the server never received removes it outright.
        store.Save(project, unsent, Work(1), deleted: true);
        Assert.DoesNotContain(store.Rows(project), r => r.Id == unsent);
    }

    [Fact]
    public void ServerRowsAreReplacedOnlyByNewerVersions()
    {
        Assert.False(store.HasSnapshot(project));
        store.ApplySnapshot(project, new(5, [Server(8, 2)]));
        // The snapshot (cursor 5) holds version 2. This page's change, sequence 6, carries the
        // older version 1, so hours stay 8 while the cursor still moves to 6.
        store.ApplyPage(project, new([new(6, Server(1, 1))], 6, false));
        Assert.Equal((8m, 6L), (Row().Values.Hours, store.Cursor(project)));
        store.ApplyRemote(Server(9, 3));
        // Version 3 again does not replace version 3, so hours stay 9.
        store.ApplyRemote(Server(2, 3));
        Assert.Equal(("Shranjeno", 9m, 3L), (Row().State, Row().Values.Hours, Row().Version));
    }

    [Fact]
    public void NextRepeatsAMutationUntilItIsAcknowledged()
    {
        store.Save(project, id, Work(8));
        var first = store.Next()!;
        // Next does not dequeue: it gives the same mutation until Acknowledge removes it.
        Assert.Equal(first, store.Next());
        store.Acknowledge(first, Server(8, 1));
        Assert.Equal(("Shranjeno", 0), (Row().State, store.PendingCount));
        Assert.Null(store.Next());
        // An edit made while the mutation was in flight stays pending and rebases on the answer.
        store.Save(project, id, Work(7));
        var second = store.Next()!;
        store.Save(project, id, Work(6));
        // The server answers version 2 with 7 hours while the local value is already 6.
        store.Acknowledge(second, Server(7, 2));
        Assert.Equal("Čaka na prenos", Row().State);
        Assert.Equal((2L, 6m), (store.Next()!.Mutation.BaseVersion, store.Next()!.Mutation.Values.Hours));
    }

    [Fact]
    public void RejectionsShowConflictOrErrorUntilResolved()
    {
        store.ApplySnapshot(project, new(1, [Server(8, 1)]));
        store.Save(project, id, Work(6));
        // The local 6 hours stay as the row's values and the server's 5 are kept as Row().Server.
        // The mutation is held back, so Next gives null.
        store.Reject(store.Next()!, new("Vnos je bil medtem spremenjen.", Server(5, 2)), "Vnos je bil medtem spremenjen.");
        Assert.Equal(("Konflikt", 6m, 5m), (Row().State, Row().Values.Hours, Row().Server!.Values.Hours));
        Assert.Null(store.Next());
        // Keeping mine sends 6 hours again, based on the server's version 2.
        store.Resolve(id, keepMine: true);
        var mine = store.Next()!;
        Assert.Equal((2L, 6m), (mine.Mutation.BaseVersion, mine.Mutation.Values.Hours));
        store.Reject(mine, null, "Neveljaven vnos.");
        Assert.Equal(("Napaka", "Neveljaven vnos."), (Row().State, Row().Error));
        // Taking the server copy drops the local edit: 5 hours and nothing pending.
        store.Resolve(id, keepMine: false);
        Assert.Equal(("Shranjeno", 5m, 0), (Row().State, Row().Values.Hours, store.PendingCount));
        // Taking the server copy of a row the server never had removes it.
        var unsent = Guid.NewGuid();
        store.Save(project, unsent, Work(1));
        store.Reject(store.Next()!, null, "Neveljaven vnos.");
        store.Resolve(unsent, keepMine: false);
        Assert.DoesNotContain(store.Rows(project), r => r.Id == unsent);
    }

    [Fact]
    public void HistoryUndoesAndRedoesPerProject()
    {
        var history = new EditHistory(store);
        store.ApplySnapshot(project, new(1, [Server(8, 1)]));
        history.Save(project, id, Work(6));
        // Save 6 hours, then delete. The first undo restores the row with 6 hours, the second
        // returns to 8, and redo brings back 6, leaving one step each way.
        history.Save(project, id, Work(6), deleted: true);
        Assert.True(Row().Deleted);
        Assert.Equal(id, history.Undo(project));
        Assert.Equal((Work(6), false), (Row().Values, Row().Deleted));
        history.Undo(project);
        history.Redo(project);
        Assert.Equal((Work(6), 1, 1), (Row().Values, history.UndoCount(project), history.RedoCount(project)));
        // A new save clears redo; a project with no edits has no history.
        history.Save(project, id, Work(5));
        Assert.Equal((0, 0), (history.RedoCount(project), history.UndoCount(Guid.NewGuid())));
        // A change made outside this history blocks undo instead of overwriting it.
        store.Save(project, id, Work(4));
        Assert.Throws<InvalidOperationException>(() => history.Undo(project));
        Assert.Equal((Work(4), 2), (Row().Values, history.UndoCount(project)));
    }

    [Fact]
    public void HistoryKeepsThirtyStepsPerProject()
    {
        var history = new EditHistory(store);
        // Thirty-one saves with notes 1 to 31. Only thirty steps are kept, so undoing everything
        // stops at note 1, the state after the first save, with 30 redo steps.
        for (var i = 1; i <= 31; i++) history.Save(project, id, Work(8, i.ToString()));
        while (history.Undo(project) is not null) { }
        Assert.Equal(("1", 30), (Row().Values.Note, history.RedoCount(project)));
    }
}
