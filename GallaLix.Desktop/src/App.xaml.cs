/*
 * Starts the desktop client. Unless the first argument asks for the UI smoke run, it reuses a
 * saved sign-in that has not expired, or else shows the sign-in dialog. It then opens the main
 * window over a local store file named after the signed-in user's id.
 */
using System.IO;
using System.Windows;
using GallaLix.Client.Core;

namespace GallaLix.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == "--ui-smoke") { UiSmoke.Run(e.Args); return; }
        // The sign-in dialog is closed before MainWindow opens, so closing it must not end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var session = SavedSession.Load();
        if (session is null || session.Login.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            var signIn = new SignInWindow(session?.Server);
            session = signIn.ShowDialog() == true ? signIn.Session : null;
        }
        if (session is null) { Shutdown(); return; }
        var store = new LocalStore(Path.Combine(SavedSession.Folder, session.Login.User.Id + ".db"));
        MainWindow = new MainWindow(session, store, new RowClipboard());
        // Switched back once the main window exists, so closing that window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
