/*
 * Keeps a local store of time entries in step with a server, using HTTP for bulk transfer and a
 * SignalR hub for live changes and presence. Each public edit call updates EditHistory or the
 * store, raises Updated and calls Wake. Synchronize connects the hub and pushes pending mutations
 * through Flush. It then refreshes the project list, joins the selected project's live group, and
 * pulls a snapshot or change pages per project before flushing again. Changes pushed by the hub go
 * straight into the store, and joined is cleared on every reconnect, close or offline switch so
 * the next Synchronize joins again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using GallaLix.Contracts;

namespace GallaLix.Client.Core;

public sealed partial class SyncEngine : IAsyncDisposable
{
    public LocalStore Store { get; }
    public EditHistory History { get; }
    public HttpClient Http { get; }
    public UserInfo User { get; }
    public bool Offline { get; private set; }
    public long? LastAcknowledgementMs { get; private set; }
    public event Action? Updated;
    public event Action<Presence[]>? PresenceChanged;
    public string ConnectionId => hub.ConnectionId!;

    private readonly HubConnection hub;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Capacity one with DropWrite means a Wake sent while a signal is already pending is dropped
    /// instead of blocking, so a burst of edits collapses into a single signal.
    /// </summary>
    private readonly Channel<bool> wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private Task? loop;
    private Guid? selected;
    /// <summary>
    /// Compared with selected in Synchronize, so Join is invoked only when the selection changed or
    /// the connection was renewed.
    /// </summary>
    private Guid? joined;
    public string Status { get; private set; } = "Povezovanje …";

    public SyncEngine(string server, LoginResponse login, LocalStore store)
    {
        Store = store;
        History = new EditHistory(store, 30); User = login.User;
        Http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(12) };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        // Automatic reconnect retries immediately, then after 1, 3 and 10 seconds; after the last
        // failure the Closed handler runs.
        hub = new HubConnectionBuilder().WithUrl(new Uri(Http.BaseAddress, "live"), o =>
        {
            o.AccessTokenProvider = () => Task.FromResult<string?>(login.Token);
            o.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
        }).WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10)]).Build();
        hub.On<Change>("Changed", change => { Store.ApplyRemote(change.Entry); Updated?.Invoke(); });
        hub.On<Presence[]>("Presence", people => PresenceChanged?.Invoke(people));
        // Clearing joined on reconnect, close or offline forces a fresh Join once Synchronize next
        // runs on a connected hub.
        hub.Reconnecting += _ => { joined = null; SetStatus("Obnavljanje povezave • podatki so lokalno shranjeni"); PresenceChanged?.Invoke([]); return Task.CompletedTask; };
        hub.Reconnected += _ => { joined = null; Wake(); return Task.CompletedTask; };
        hub.Closed += _ => { joined = null; PresenceChanged?.Invoke([]); Wake(); return Task.CompletedTask; };
    }

    /// <summary>
    /// The ??= starts the background loop only on the first call; later calls keep the existing
    /// task.
    /// </summary>
    public void Start() => loop ??= Task.Run(Run);

    private async Task Synchronize()
    {
        if (hub.State == HubConnectionState.Disconnected) { await hub.StartAsync(stop.Token); }
        await Flush();
        var projects = await Http.GetFromJsonAsync<List<ProjectInfo>>("api/projects", stop.Token) ?? [];
        Store.SetProjects(projects);
        // Join is sent only while connected and only for a project present in the freshly fetched
        // list.
        if (selected is { } project && project != joined && hub.State == HubConnectionState.Connected && projects.Any(p => p.Id == project)) { await hub.InvokeAsync("Join", project, stop.Token); joined = project; }
        foreach (var p in projects)
        {
            // Projects without a snapshot load one in full; others fetch pages after Store.Cursor,
            // which is read again for each request, until HasMore is false or stop is cancelled.
            if (!Store.HasSnapshot(p.Id)) { var snapshot = await Http.GetFromJsonAsync<Snapshot>($"api/projects/{p.Id}/snapshot", stop.Token); Store.ApplySnapshot(p.Id, snapshot!); }
            else { ChangePage page; do { page = (await Http.GetFromJsonAsync<ChangePage>($"api/projects/{p.Id}/changes?after={Store.Cursor(p.Id)}", stop.Token))!; Store.ApplyPage(p.Id, page); } while (page.HasMore && !stop.IsCancellationRequested); }
        }
        Updated?.Invoke();
        // A second flush sends edits queued while the pull was running.
        await Flush();
        SetStatus(hub.State == HubConnectionState.Connected ? "Povezano • sprotna sinhronizacija" : "Povezano • obnavljanje sprotnega kanala");
    }

    private async Task Flush()
    {
        // At most 100 mutations per call; if any remain, the Wake below signals for another pass.
        for (var limit = 0; limit < 100 && !Offline && !stop.IsCancellationRequested; limit++)
        {
            var pending = Store.Next(); if (pending is null) break;
            var timer = Stopwatch.StartNew();
            using var response = await Http.PostAsJsonAsync($"api/projects/{pending.ProjectId}/entries", pending.Mutation, stop.Token);
            // Success acknowledges with the server's entry, 409 and 400/403 reject with a message,
            // and any other status throws from EnsureSuccessStatusCode, leaving the item neither
            // acknowledged nor rejected.
            if (response.IsSuccessStatusCode) { var entry = await response.Content.ReadFromJsonAsync<TimeEntry>(stop.Token); Store.Acknowledge(pending, entry!); LastAcknowledgementMs = timer.ElapsedMilliseconds; }
            else if (response.StatusCode == HttpStatusCode.Conflict) { var conflict = await response.Content.ReadFromJsonAsync<Conflict>(stop.Token); Store.Reject(pending, conflict, conflict?.Message ?? "Konflikt sprememb."); }
            else if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden) { var problem = response.StatusCode == HttpStatusCode.Forbidden ? "Nimate pravice za ta vnos. Obrnite se na skrbnika." : (await response.Content.ReadFromJsonAsync<Problem>(stop.Token))?.Message ?? "Neveljaven vnos."; Store.Reject(pending, null, problem); }
            else response.EnsureSuccessStatusCode();
            Updated?.Invoke();
        }
        if (Store.Next() is not null) Wake();
    }

    public void Wake() => wake.Writer.TryWrite(true);
    public void SelectProject(Guid project) { selected = project; Wake(); }
    public void Save(Guid project, Guid id, EntryValues values, bool deleted = false, long? expectedVersion = null) { History.Save(project, id, values, deleted, expectedVersion); Updated?.Invoke(); Wake(); }
    public Guid? Undo(Guid project) { var changed = History.Undo(project); Updated?.Invoke(); Wake(); return changed; }
    public Guid? Redo(Guid project) { var changed = History.Redo(project); Updated?.Invoke(); Wake(); return changed; }
    public void Resolve(Guid id, bool keepMine) { Store.Resolve(id, keepMine); History.Forget(id); Updated?.Invoke(); Wake(); }
    /// <summary>
    /// Focus is sent only while connected, and any failure is ignored.
    /// </summary>
    public async Task Focus(Guid? entry) { if (hub.State == HubConnectionState.Connected) { try { await hub.InvokeAsync("Focus", entry, stop.Token); } catch { } } }
    public async Task SetOffline(bool offline)
    {
        Offline = offline;
        // Stopping the hub fires Closed; Flush then posts nothing while Offline is true.
        if (offline) { await hub.StopAsync(); joined = null; PresenceChanged?.Invoke([]); }
        Wake();
    }
    private void SetStatus(string value) { Status = value; Updated?.Invoke(); }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the loop end; only OperationCanceledException from it is
        // swallowed, other exceptions propagate.
        stop.Cancel(); if (loop is not null) { try { await loop; } catch (OperationCanceledException) { } }
        await hub.DisposeAsync(); Http.Dispose(); stop.Dispose();
    }
}
