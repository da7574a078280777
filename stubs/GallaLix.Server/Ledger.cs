// Stand-in for the GallaLix server: its in-memory entries, change log, tokens and presence, and the
// /live hub that pushes changes and presence to each project's group.
using System.Collections.Concurrent;
using GallaLix.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace GallaLix.Server;

public sealed class Ledger(List<ProjectInfo> projects, int pageSize)
{
    private readonly ConcurrentDictionary<string, LoginResponse> tokens = new();
    private readonly Dictionary<Guid, TimeEntry> entries = [];
    private readonly Dictionary<Guid, TimeEntry> applied = [];
    private readonly List<Change> changes = [];

    public List<ProjectInfo> Projects => projects;

    public LoginResponse SignIn(UserInfo user)
    {
        var login = new LoginResponse(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddHours(12), user);
        return tokens[login.Token] = login;
    }

    public UserInfo? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].ToString();
        return tokens.TryGetValue(token, out var login) && login.ExpiresAt > DateTimeOffset.UtcNow ? login.User : null;
    }

    public Snapshot Snapshot(Guid project) { lock (entries) return new(changes.Count, entries.Values.Where(e => e.ProjectId == project).ToList()); }

    public ChangePage Changes(Guid project, long after)
    {
        lock (entries)
        {
            var waiting = changes.Where(c => c.Entry.ProjectId == project && c.Sequence > after).ToList();
            var page = waiting.Take(pageSize).ToList();
            return new(page, page.LastOrDefault()?.Sequence ?? after, waiting.Count > page.Count);
        }
    }

    /// <summary>Stores one mutation; the change is null when nothing was stored.</summary>
    public (IResult Result, Change? Change) Apply(Guid project, Mutation mutation, string user)
    {
        lock (entries)
        {
            // A resent mutation answers what it produced the first time.
            if (applied.TryGetValue(mutation.Id, out var done)) return (Results.Ok(done), null);
            if (mutation.Values.Validate() is { } error) return (Results.BadRequest(new Problem(error)), null);
            var current = entries.GetValueOrDefault(mutation.EntryId);
            if (current is not null && current.ProjectId != project) return (Results.BadRequest(new Problem("Vnos pripada drugemu projektu.")), null);
            if (mutation.BaseVersion != (current?.Version ?? 0))
                return (Results.Conflict(new Conflict("Vnos je medtem spremenil nekdo drug. Primerjajte obe različici.", current)), null);
            var entry = new TimeEntry(mutation.EntryId, project, mutation.Values, mutation.BaseVersion + 1, mutation.Deleted, DateTimeOffset.UtcNow, user);
            entries[entry.Id] = applied[mutation.Id] = entry;
            var change = new Change(changes.Count + 1, entry);
            changes.Add(change);
            return (Results.Ok(entry), change);
        }
    }

    /// <summary>Each hub connection that joined a project, with what it shows of itself there.</summary>
    public ConcurrentDictionary<string, (Guid Project, Presence Presence)> Present { get; } = new();
}

public sealed class LiveHub(Ledger ledger) : Hub
{
    /// <summary>Moves this connection into the project's group.</summary>
    public async Task Join(Guid project)
    {
        var user = ledger.UserOf(Context.GetHttpContext()!)!;
        if (ledger.Present.TryRemove(Context.ConnectionId, out var old) && old.Project != project)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, old.Project.ToString());
            await Announce(old.Project);
        }
        ledger.Present[Context.ConnectionId] = (project, new(Context.ConnectionId, user.DisplayName, null));
        await Groups.AddToGroupAsync(Context.ConnectionId, project.ToString());
        await Announce(project);
    }

    public async Task Focus(Guid? entry)
    {
        if (!ledger.Present.TryGetValue(Context.ConnectionId, out var place)) return;
        ledger.Present[Context.ConnectionId] = place with { Presence = place.Presence with { EntryId = entry } };
        await Announce(place.Project);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (ledger.Present.TryRemove(Context.ConnectionId, out var place)) await Announce(place.Project);
    }

    private Task Announce(Guid project) => Clients.Group(project.ToString())
        .SendAsync("Presence", ledger.Present.Values.Where(p => p.Project == project).Select(p => p.Presence).ToArray());
}
