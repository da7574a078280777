// Signs in, saves one entry to the first project through a SyncEngine and prints what synchronised.
// Arguments: server URL, user name, password, activity, hours.
using System.Globalization;
using System.Net.Http.Json;
using GallaLix.Client.Core;
using GallaLix.Contracts;

if (args.Length != 5) { Console.Error.WriteLine("Uporaba: GallaLix.SyncExample <strežnik> <uporabnik> <geslo> <dejavnost> <ure>"); return 2; }
using var http = new HttpClient { BaseAddress = new Uri(args[0].TrimEnd('/') + "/") };
using var answer = await http.PostAsJsonAsync("api/login", new LoginRequest(args[1], args[2]));
if (!answer.IsSuccessStatusCode) { Console.Error.WriteLine("Prijava ni uspela."); return 1; }
var login = (await answer.Content.ReadFromJsonAsync<LoginResponse>())!;
// A new temporary folder on each run, so the store starts empty and projects arrive only through
// the engine's synchronisation.
using var store = new LocalStore(Path.Combine(Directory.CreateTempSubdirectory("gallalix-").FullName, "local.db"));
await using var engine = new SyncEngine(args[0], login, store);
engine.Start();
// Start returns at once and synchronises in the background. The example waits up to ten seconds
// for projects to reach the store, and prints the engine status if none arrive.
if (!await Until(() => store.Projects().Count > 0)) { Console.Error.WriteLine(engine.Status); return 1; }
var project = store.Projects()[0];
engine.SelectProject(project.Id);
try
{
    // A new id makes this a new row. Values the store refuses, such as more than 24 hours, throw
    // ArgumentException, which is caught below.
    engine.Save(project.Id, Guid.NewGuid(), new(DateOnly.FromDateTime(DateTime.Today), login.User.DisplayName, args[3],
        decimal.Parse(args[4], CultureInfo.InvariantCulture), 0, ""));
}
catch (ArgumentException refused) { Console.Error.WriteLine(refused.Message); return 1; }
// The result is ignored: after ten seconds the rows are printed anyway, and a row still waiting
// shows its pending state.
await Until(() => store.PendingCount == 0);
Console.WriteLine(project.Name);
foreach (var row in store.Rows(project.Id))
    Console.WriteLine($"{row.Values.Date:yyyy-MM-dd}  {row.Values.Worker}  {row.Values.Activity}  {row.Values.Hours} h  {row.State}  {row.Error}");
Console.WriteLine(engine.Status);
return 0;

// Polls for up to ten seconds.
static async Task<bool> Until(Func<bool> done)
{
    // Up to 100 checks 100 ms apart. A final done() call decides the result, so a condition met
    // during the last delay still counts.
    for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
    return done();
}
