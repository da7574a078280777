// Stand-in for the GallaLix server, which is not to be had here: the HTTP calls and the /live hub
// that SyncEngine uses, in memory. Sign-in is a plain stand-in: users and passwords come from
// appsettings.json and every sign-in gets a new random token.
using GallaLix.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace GallaLix.Server;

public record StubUser(Guid Id, string UserName, string Password, string DisplayName, string Role);

public static class ServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the whole server; tests call it too and start it on 127.0.0.1.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var users = config.GetSection("Users").Get<List<StubUser>>() ?? [];
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(new Ledger(config.GetSection("Projects").Get<List<ProjectInfo>>() ?? [], config.GetValue("PageSize", 100)));
        var app = builder.Build();
        var ledger = app.Services.GetRequiredService<Ledger>();
        // Every call but sign-in needs a token, as a Bearer header or, for the hub, access_token.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api/login") || ledger.UserOf(context) is not null) await next();
            else context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });
        app.MapPost("api/login", (LoginRequest request) => users.FirstOrDefault(u => u.UserName == request.UserName && u.Password == request.Password) is { } user
            ? Results.Ok(ledger.SignIn(new(user.Id, user.UserName, user.DisplayName, user.Role))) : Results.Unauthorized());
        app.MapGet("api/projects", () => ledger.Projects);
        app.MapGet("api/projects/{project:guid}/snapshot", (Guid project) => ledger.Snapshot(project));
        app.MapGet("api/projects/{project:guid}/changes", (Guid project, long after) => ledger.Changes(project, after));
        app.MapPost("api/projects/{project:guid}/entries", async (Guid project, Mutation mutation, HttpContext context, IHubContext<LiveHub> hub) =>
        {
            var user = ledger.UserOf(context)!;
            if (user.Role == "Viewer") return Results.StatusCode(StatusCodes.Status403Forbidden);
            var (result, change) = ledger.Apply(project, mutation, user.DisplayName);
            if (change is not null) await hub.Clients.Group(project.ToString()).SendAsync("Changed", change);
            return result;
        });
        app.MapHub<LiveHub>("/live");
        return app;
    }
}
