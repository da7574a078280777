/*
 * Keeps a local SQLite copy of each project's time entries, pairing every row's last confirmed
 * server entry with an optional unsent local draft, and queues drafts for upload through an outbox
 * table. Server data arrives through ApplySnapshot, ApplyPage or ApplyRemote, which keep only
 * newer versions and record a per-project cursor in metadata. Save and Edit write drafts, bump a
 * per-row generation counter and clear errors. Next hands out one pending change at a time and
 * stores it in the outbox first, so it is resent unchanged until Acknowledge or Reject settles it;
 * Resolve clears conflicts. Every public method takes one lock, and multi-statement updates run
 * inside Atomic, whose transaction Cmd attaches to each command.
 */
using Microsoft.Data.Sqlite;
using GallaLix.Contracts;
using System.Text.Json;

namespace GallaLix.Client.Core;

public sealed class LocalStore : IDisposable
{
    private readonly SqliteConnection db;
    private SqliteTransaction? transaction;
    /// <summary>
    /// Web defaults give camelCase JSON names, used for every stored server entry, draft, mutation
    /// and project.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static string Pack<T>(T v) => JsonSerializer.Serialize(v, Json);
    static T Unpack<T>(string v) => JsonSerializer.Deserialize<T>(v, Json)!;
    /// <summary>
    /// Serializes all use of the single connection and of the shared transaction field.
    /// </summary>
    private readonly object gate = new();

    public LocalStore(string path)
    {
        // Creates the database file's parent directory so opening a new path does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        db = new(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        db.Open();
        // WAL with synchronous FULL makes each commit durable; busy_timeout waits up to 5000 ms
        // for a lock held elsewhere instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
        // In rows, server holds the confirmed entry JSON and draft the unsent values; base_version
        // is the server version the draft builds on and generation counts local edits. Outbox
        // holds at most one mutation per entry, since id is its primary key.
        Exec("""
            CREATE TABLE IF NOT EXISTS projects(id TEXT PRIMARY KEY, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS rows(
              id TEXT PRIMARY KEY, project TEXT NOT NULL, server TEXT, draft TEXT, base_version INTEGER NOT NULL DEFAULT 0,
              generation INTEGER NOT NULL DEFAULT 0, deleted INTEGER NOT NULL DEFAULT 0,
              conflict INTEGER NOT NULL DEFAULT 0, error TEXT);
            CREATE TABLE IF NOT EXISTS outbox(id TEXT PRIMARY KEY, project TEXT NOT NULL, mutation TEXT NOT NULL, generation INTEGER NOT NULL);
            """);
    }
    /// <summary>
    /// Commands join the open Atomic transaction if any; null arguments become DBNull so SQL NULL
    /// is stored.
    /// </summary>
    SqliteCommand Cmd(string sql, params (string,object?)[] args)
    {
        var c = db.CreateCommand(); c.CommandText = sql; c.Transaction = transaction;
        foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }
    void Exec(string sql, params (string,object?)[] args) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    object? Scalar(string sql, params (string,object?)[] args) { using var c = Cmd(sql, args); return c.ExecuteScalar(); }
    /// <summary>
    /// Commits only if action returns; on an exception the transaction is disposed uncommitted and
    /// rolls back. The field is cleared in both cases so later commands do not attach to a finished
    /// transaction. Callers hold gate.
    /// </summary>
    void Atomic(Action action)
    {
        using var t = db.BeginTransaction();
        transaction = t;
        try { action(); t.Commit(); }
        finally { transaction = null; }
    }
    public List<ProjectInfo> Projects()
    { lock (gate) { using var c = Cmd("SELECT data FROM projects ORDER BY id"); using var r = c.ExecuteReader(); var result = new List<ProjectInfo>(); while (r.Read()) result.Add(Unpack<ProjectInfo>(r.GetString(0))); return result; } }

    /// <summary>
    /// Delete and reinsert share one transaction, so readers never see a partial list.
    /// </summary>
    public void SetProjects(List<ProjectInfo> projects)
    { lock (gate) Atomic(() =>
    { Exec("DELETE FROM projects"); foreach (var p in projects) Exec("INSERT INTO projects VALUES(@id,@data)", ("@id", p.Id.ToString()), ("@data", Pack(p))); }); }
    /// <summary>
    /// The cursor key is written only by ApplySnapshot and ApplyPage, so its presence marks that
    /// project as loaded.
    /// </summary>
    public bool HasSnapshot(Guid project)
    { lock (gate) return Scalar("SELECT value FROM metadata WHERE key=@k", ("@k", "cursor:"+project)) is not null; }
    /// <summary>
    /// Yields 0 when no cursor is stored or the value does not parse.
    /// </summary>
    public long Cursor(Guid project)
    { lock (gate) return long.TryParse(Scalar("SELECT value FROM metadata WHERE key=@k", ("@k", "cursor:"+project))?.ToString(), out var v) ? v : 0; }
    /// <summary>
    /// Upsert with no lock of its own; callers run it inside a locked Atomic block.
    /// </summary>
    void Cursor(Guid project, long value) =>
        Exec("INSERT INTO metadata VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("@k", "cursor:"+project), ("@v", value.ToString()));
    /// <summary>
    /// Server copies only move forward: a stored version 5 ignores incoming 4 or 5 and takes 6.
    /// Only the server column is written, so draft, generation, conflict and error survive; new
    /// rows start without a draft.
    /// </summary>
    void Apply(TimeEntry entry)
    {
        if (Scalar("SELECT server FROM rows WHERE id=@id", ("@id", entry.Id.ToString())) is string server
            && Unpack<TimeEntry>(server).Version >= entry.Version) return;
        Exec("""
            INSERT INTO rows(id,project,server) VALUES(@id,@p,@s)
            ON CONFLICT(id) DO UPDATE SET server=excluded.server
            """, ("@id", entry.Id.ToString()), ("@p", entry.ProjectId.ToString()), ("@s", Pack(entry)));
    }
    /// <summary>Apply one confirmed row from a live notification.</summary>
    public void ApplyRemote(TimeEntry entry) { lock (gate) Apply(entry); }
    /// <summary>
    /// Entries and cursor commit together, so the cursor never moves past entries that were not
    /// stored.
    /// </summary>
    public void ApplySnapshot(Guid project, Snapshot snapshot)
    { lock (gate) Atomic(() => { foreach (var e in snapshot.Entries) Apply(e); Cursor(project, snapshot.Cursor); }); }
    public void ApplyPage(Guid project, ChangePage page)
    { lock (gate) Atomic(() => { foreach (var c in page.Changes) Apply(c.Entry); Cursor(project, page.Cursor); }); }
    public List<LocalRow> Rows(Guid project)
    { lock (gate) { using var c = Cmd("""
        SELECT id,server,draft,deleted,conflict,error FROM rows WHERE project=@p
        """, ("@p", project.ToString())); using var r = c.ExecuteReader();
        var result = new List<LocalRow>();
        while (r.Read())
        {
            var server = r.IsDBNull(1) ? null : Unpack<TimeEntry>(r.GetString(1));
            var draft = r.IsDBNull(2) ? null : Unpack<EntryValues>(r.GetString(2));
            var error = r.IsDBNull(5) ? null : r.GetString(5);
            // The draft, when present, overrides the server values and supplies the deleted flag;
            // version is 0 for a row never confirmed. The status label follows priority conflict,
            // then error, then pending draft, then saved.
            result.Add(new LocalRow(Guid.Parse(r.GetString(0)), project, draft ?? server!.Values,
                draft == null ? server!.Deleted : r.GetBoolean(3), server?.Version ?? 0,
                r.GetBoolean(4) ? "Konflikt" : error != null ? "Napaka" : draft != null ? "Čaka na prenos" : "Shranjeno", error, server));
        }
        return result; } }
    /// <summary>
    /// Counts rows blocked by conflict or error too, not only those Next can send.
    /// </summary>
    public int PendingCount { get { lock (gate) return Convert.ToInt32(Scalar("SELECT count(*) FROM rows WHERE draft IS NOT NULL")); } }
    public void Save(Guid project, Guid id, EntryValues values, bool deleted = false, long? expectedVersion = null)
        => Edit(project, id, new(values, deleted), expectedVersion: expectedVersion);
    /// <summary>
    /// Returns the before and after states, or null when nothing changed. Validation runs before
    /// taking the lock. expectedState is an optimistic check: it must match what the row currently
    /// shows, otherwise the edit is refused.
    /// </summary>
    internal EntryEdit? Edit(Guid project, Guid id, EntryState after,
        EntryState? expectedState = null, long? expectedVersion = null)
    {
        var (values, deleted) = after;
        if (values.Validate() is { } error) throw new ArgumentException(error);
        EntryEdit? edit = null;
        lock (gate) Atomic(() =>
        {
            TimeEntry? server = null;
            EntryState? visible = null;
            using (var c = Cmd("SELECT project,server,draft,deleted,conflict,error FROM rows WHERE id=@id",
                ("@id", id.ToString()))) using (var r = c.ExecuteReader())
            {
                if (r.Read())
                {
                    if (Guid.Parse(r.GetString(0)) != project) throw new InvalidOperationException("Vnos pripada drugemu projektu.");
                    server = r.IsDBNull(1) ? null : Unpack<TimeEntry>(r.GetString(1));
                    var draft = r.IsDBNull(2) ? null : Unpack<EntryValues>(r.GetString(2));
                    visible = new(draft ?? server!.Values, draft == null ? server!.Deleted : r.GetBoolean(3));
                    if (r.GetBoolean(4)) throw new InvalidOperationException("Najprej razrešite konflikt tega vnosa.");
                    // Only edits carrying expectedState are refused for rows in error; plain saves
                    // overwrite the draft and clear the error.
                    if (expectedState != null && !r.IsDBNull(5))
                        throw new InvalidOperationException("Najprej odpravite napako tega vnosa.");
                }
            }
            // A missing row counts as deleted, so it passes only when the expected state is
            // deleted.
            if (expectedState != null && (visible == null ? !expectedState.Deleted : visible != expectedState))
                throw new InvalidOperationException("Vrstica se je medtem spremenila. Razveljavitev ali ponovitev bi prepisala novejše podatke; najprej preverite vrstico in njeno zgodovino.");
            // Nothing to do when the state is unchanged or a row that does not exist is deleted.
            if (visible == after || (visible == null && deleted)) return;
            // For a new row the before state is the new values marked deleted.
            edit = new(project, id, visible ?? new(values, true), after);
            // A brand-new, unsent row that is deleted again leaves no trace at all.
            if (deleted && server == null && Scalar("SELECT id FROM outbox WHERE id=@id", ("@id", id.ToString())) == null)
            { Exec("DELETE FROM rows WHERE id=@id", ("@id", id.ToString())); return; }
            // expectedVersion wins, then the server version, then 0. The upsert keeps the existing
            // base_version while a draft exists, so a chain of edits stays based on the first one.
            // Each edit raises generation, which Acknowledge compares, and clears error so Next
            // can pick the row again.
            var baseVersion = expectedVersion ?? server?.Version ?? 0L;
            Exec("""
            INSERT INTO rows(id,project,draft,base_version,generation,deleted) VALUES(@id,@p,@d,@v,1,@del)
            ON CONFLICT(id) DO UPDATE SET draft=excluded.draft,
              base_version=CASE WHEN rows.draft IS NULL THEN excluded.base_version ELSE rows.base_version END,
              generation=rows.generation+1,deleted=excluded.deleted,error=NULL
            """, ("@id", id.ToString()), ("@p", project.ToString()), ("@d", Pack(values)),
            ("@v", baseVersion), ("@del", deleted));
        });
        return edit;
    }
    /// <summary>
    /// An outbox entry is returned first. Otherwise the oldest draft without conflict or error
    /// becomes a mutation with a fresh id, written to the outbox in the same transaction, so after
    /// a failure or restart the identical mutation is sent again.
    /// </summary>
    public PendingChange? Next()
    {
        lock (gate)
        {
            // A deterministic resend after an ambiguous transport failure has priority.
            using (var c = Cmd("SELECT project,mutation,generation FROM outbox ORDER BY rowid LIMIT 1"))
            using (var r = c.ExecuteReader())
                if (r.Read()) return new(Guid.Parse(r.GetString(0)), Unpack<Mutation>(r.GetString(1)), r.GetInt64(2));
            PendingChange? pending = null;
            Atomic(() =>
            {
                using (var c = Cmd("SELECT id,project,draft,base_version,generation,deleted FROM rows WHERE draft IS NOT NULL AND conflict=0 AND error IS NULL ORDER BY rowid LIMIT 1"))
                using (var r = c.ExecuteReader())
                    if (r.Read()) pending = new(Guid.Parse(r.GetString(1)),
                        new(Guid.NewGuid(), Guid.Parse(r.GetString(0)), r.GetInt64(3), Unpack<EntryValues>(r.GetString(2)), r.GetBoolean(5)), r.GetInt64(4));
                if (pending != null) Exec("INSERT INTO outbox VALUES(@id,@p,@m,@g)", ("@id", pending.Mutation.EntryId.ToString()),
                    ("@p", pending.ProjectId.ToString()), ("@m", Pack(pending.Mutation)), ("@g", pending.Generation));
            });
            return pending;
        }
    }
    /// <summary>Settle one proven mutation. The outbox row is deleted in the same transaction as its outcome.</summary>
    public void Acknowledge(PendingChange pending, TimeEntry accepted)
    {
        lock (gate) Atomic(() =>
        {
            Apply(accepted);
            // If generation still equals the sent one, the draft is settled and cleared; otherwise
            // the user edited meanwhile, so the newer draft stays and is rebased, e.g. sent
            // generation 2 while the row is at 3 keeps the draft with base_version set to the
            // accepted version.
            if (Convert.ToInt64(Scalar("SELECT generation FROM rows WHERE id=@id", ("@id", accepted.Id.ToString()))) == pending.Generation)
                Exec("UPDATE rows SET draft=NULL,error=NULL,conflict=0 WHERE id=@id", ("@id", accepted.Id.ToString()));
            else Exec("UPDATE rows SET base_version=@v WHERE id=@id", ("@v", accepted.Version), ("@id", accepted.Id.ToString()));
            Exec("DELETE FROM outbox WHERE id=@id", ("@id", accepted.Id.ToString()));
        });
    }
    public void Reject(PendingChange pending, Conflict? conflict, string message)
    {
        lock (gate) Atomic(() =>
        {
            // The draft is kept and the row is flagged, so Next skips it until Edit clears the
            // error or Resolve clears the conflict; Edit throws on a conflicted row.
            if (conflict?.Current is { } current) Apply(current);
            Exec("UPDATE rows SET conflict=@c,error=@e WHERE id=@id", ("@c", conflict is not null), ("@e", message),
                ("@id", pending.Mutation.EntryId.ToString()));
            Exec("DELETE FROM outbox WHERE id=@id", ("@id", pending.Mutation.EntryId.ToString()));
        });
    }
    /// <summary>
    /// keepMine rebases the draft on the current server version, 0 if none, and raises generation;
    /// otherwise the draft is dropped, or the whole row when it was never confirmed. The outbox
    /// entry is removed either way.
    /// </summary>
    public void Resolve(Guid id, bool keepMine)
    {
        lock (gate) Atomic(() =>
        {
        var server = Scalar("SELECT server FROM rows WHERE id=@id", ("@id", id.ToString())) as string;
        if (keepMine) Exec("UPDATE rows SET conflict=0,error=NULL,base_version=@v,generation=generation+1 WHERE id=@id",
            ("@v", server == null ? 0 : Unpack<TimeEntry>(server).Version), ("@id", id.ToString()));
        else if (server == null) Exec("DELETE FROM rows WHERE id=@id", ("@id", id.ToString()));
        else Exec("UPDATE rows SET draft=NULL,conflict=0,error=NULL WHERE id=@id", ("@id", id.ToString()));
        Exec("DELETE FROM outbox WHERE id=@id", ("@id", id.ToString()));
        });
    }
    /// <summary>
    /// Takes the lock so the connection cannot close during another operation.
    /// </summary>
    public void Dispose() { lock (gate) db.Dispose(); }
}
