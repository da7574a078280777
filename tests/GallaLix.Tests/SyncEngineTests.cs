/*
 * Drives SyncEngine clients end to end against real ServerApp instances on loopback. The tests
 * check that saved rows reach the server and other clients, wait out an offline period or an
 * unreachable server, show conflicts until resolved, record refusals and share presence.
 * InitializeAsync starts one server on an OS-chosen port before each test. Client logs in over
 * HTTP, and Start ties an engine to a temp SQLite file, selects the project and starts syncing.
 * Engines and servers are tracked so DisposeAsync can tear them down, and checks poll through
 * Until because syncing runs in the background.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using GallaLix.Client.Core;
using GallaLix.Contracts;
using GallaLix.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using static GallaLix.Tests.LocalStoreTests;

namespace GallaLix.Tests;

/// <summary>Each test runs clients against its own server stand-in on 127.0.0.1.</summary>
public sealed class SyncEngineTests : IAsyncLifetime
{
    private static readonly Guid Project = Guid.Parse("8a4e2b7c-5d3f-4e61-b0a9-2c7d9e1f3a10");
    /// <summary>
    /// Each test instance gets its own temp folder, so local databases from other tests never
    /// collide with it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("gallalix-tests-").FullName;
    private readonly List<WebApplication> servers = [];
    private readonly List<SyncEngine> engines = [];
    private string url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so the bound address can only be read back from
        // Urls after StartAsync.
        servers.Add(ServerApp.Build(["--urls", "http://127.0.0.1:0"]));
        await servers[0].StartAsync();
        url = servers[0].Urls.First();
    }

    public async Task DisposeAsync()
    {
        // Engines are disposed before their stores, and the pools are cleared, so no pooled SQLite
        // connection still holds a file when the folder is deleted recursively.
        foreach (var engine in engines) { await engine.DisposeAsync(); engine.Store.Dispose(); }
        foreach (var server in servers) await server.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    private async Task<SyncEngine> Client(string user)
    {
        using var http = new HttpClient();
        using var answer = await http.PostAsJsonAsync(url + "/api/login", new LoginRequest(user, user));
        return Start(url, (await answer.Content.ReadFromJsonAsync<LoginResponse>())!);
    }

    private SyncEngine Start(string server, LoginResponse login)
    {
        // A fresh Guid file name gives each client its own local database, as separate devices
        // would have.
        var engine = new SyncEngine(server, login, new LocalStore(Path.Combine(folder, Guid.NewGuid() + ".db")));
        engines.Add(engine);
        engine.SelectProject(Project);
        engine.Start();
        return engine;
    }

    private static LocalRow? Row(SyncEngine engine, Guid id) => engine.Store.Rows(Project).SingleOrDefault(r => r.Id == id);

    private static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms for up to 150 tries, about 15 seconds, then asserts once more so a
        // timeout fails the test instead of returning silently.
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task ASavedEntryReachesTheServerAndTheOtherClient()
    {
        var (ana, marko) = (await Client("ana"), await Client("marko"));
        var id = Guid.NewGuid();
        ana.Save(Project, id, Work(8));
        // A PendingCount of zero shows the outgoing queue drained, not only that the row state
        // changed.
        await Until(() => Row(ana, id)?.State == "Shranjeno" && ana.Store.PendingCount == 0);
        await Until(() => Row(marko, id) is { State: "Shranjeno", Version: 1 } row && row.Values == Work(8));
    }

    [Fact]
    public async Task AnOfflineEditIsSentWhenBackOnline()
    {
        var ana = await Client("ana");
        await ana.SetOffline(true);
        var id = Guid.NewGuid();
        ana.Save(Project, id, Work(3));
        await Until(() => ana.Status.StartsWith("Brez povezave"));
        Assert.Equal("Čaka na prenos", Row(ana, id)!.State);
        await ana.SetOffline(false);
        await Until(() => Row(ana, id)?.State == "Shranjeno");
    }

    [Fact]
    public async Task TheLaterOfTwoEditsConflictsUntilResolved()
    {
        var (ana, marko) = (await Client("ana"), await Client("marko"));
        var id = Guid.NewGuid();
        ana.Save(Project, id, Work(8));
        await Until(() => Row(marko, id)?.State == "Shranjeno");
        await marko.SetOffline(true);
        ana.Save(Project, id, Work(5));
        // Version 2 here shows the server accepted the second edit while the other client, still
        // on version 1, was offline.
        await Until(() => Row(ana, id) is { State: "Shranjeno", Version: 2 });
        marko.Save(Project, id, Work(6));
        await marko.SetOffline(false);
        await Until(() => Row(marko, id)?.State == "Konflikt");
        // The conflicted row keeps the local values next to the server's copy, so both sides can
        // be compared before resolving.
        Assert.Equal((Work(6), Work(5)), (Row(marko, id)!.Values, Row(marko, id)!.Server!.Values));
        // keepMine sends the local values as a new version, which the other client then sees as
        // version 3.
        marko.Resolve(id, keepMine: true);
        await Until(() => Row(ana, id) is { Version: 3 } row && row.Values == Work(6) && Row(marko, id)!.State == "Shranjeno");
    }

    [Fact]
    public async Task AViewersSaveIsRefused()
    {
        var janez = await Client("janez");
        var id = Guid.NewGuid();
        janez.Save(Project, id, Work(2));
        // The row ends in the error state carrying the refusal message instead of becoming saved.
        await Until(() => Row(janez, id) is { State: "Napaka", Error: "Nimate pravice za ta vnos. Obrnite se na skrbnika." });
    }

    [Fact]
    public async Task PresenceListsWhoElseIsInTheProject()
    {
        var marko = await Client("marko");
        Presence[] seen = [];
        // The handler is subscribed before the second client connects, so the presence update
        // caused by its arrival is not missed.
        marko.PresenceChanged += people => seen = people;
        var ana = await Client("ana");
        await Until(() => seen.Any(p => p.DisplayName == "Ana Novak" && p.ConnectionId == ana.ConnectionId));
    }

    [Fact]
    public async Task EditsWaitForAServerThatAnswersLater()
    {
        // Binding to port 0 and then stopping yields a port that is free now, giving the late
        // server a known address before it runs.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var late = ServerApp.Build(["--urls", address]);
        servers.Add(late);
        // The login comes straight from the server's Ledger service, because an HTTP login cannot
        // succeed while the server is not yet started.
        var ana = Start(address, late.Services.GetRequiredService<Ledger>().SignIn(new(Guid.NewGuid(), "ana", "Ana Novak", "Admin")));
        var id = Guid.NewGuid();
        ana.Save(Project, id, Work(4));
        // Waiting for the unreachable status proves the edit was queued before the server came up.
        await Until(() => ana.Status.StartsWith("Strežnik ni dosegljiv"));
        await late.StartAsync();
        await Until(() => Row(ana, id)?.State == "Shranjeno");
    }
}
