namespace GallaLix.Client.Core;

public sealed partial class SyncEngine
{
    /// <summary>
    /// One pass at once, then one per Wake. A failed pass keeps the loop alive and retries on the
    /// next Wake or after a few seconds, whichever is first. Only cancelling stop ends the loop.
    /// </summary>
    private async Task Run()
    {
        while (true)
        {
            var failed = false;
            // Offline never calls Synchronize, because Synchronize starts the hub.
            try { if (Offline) SetStatus("Brez povezave • podatki so lokalno shranjeni"); else await Synchronize(); }
            catch (Exception) when (!stop.IsCancellationRequested) { failed = true; SetStatus("Strežnik ni dosegljiv • podatki so lokalno shranjeni"); }
            using var retry = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            if (failed) retry.CancelAfter(TimeSpan.FromSeconds(3));
            try { await wake.Reader.ReadAsync(retry.Token); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
        }
    }
}
