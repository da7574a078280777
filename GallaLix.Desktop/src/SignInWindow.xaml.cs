/*
 * Sign-in dialog. It posts the entered user name and password to the server's api/login. On
 * success it saves the server and the answer as the session and closes with DialogResult true,
 * which App reads.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

public partial class SignInWindow : Window
{
    public SavedSession? Session { get; private set; }

    public SignInWindow(string? server)
    {
        InitializeComponent();
        ServerBox.Text = server ?? "";
    }

    /// <summary>Signs in through api/login; a refusal or a connection error is shown and the window stays open.</summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // Disabled while a request is in flight, so a second click cannot send a second sign-in;
        // finally re-enables it on every path.
        SignInButton.IsEnabled = false;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(ServerBox.Text.Trim().TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(12) };
            using var answer = await http.PostAsJsonAsync("api/login", new LoginRequest(UserBox.Text.Trim(), PasswordBox.Password));
            if (answer.StatusCode == HttpStatusCode.Unauthorized) ErrorText.Text = "Napačno uporabniško ime ali geslo.";
            else if (!answer.IsSuccessStatusCode) ErrorText.Text = $"Strežnik je zavrnil prijavo ({(int)answer.StatusCode}).";
            else
            {
                Session = new(ServerBox.Text.Trim(), (await answer.Content.ReadFromJsonAsync<LoginResponse>())!);
                Session.Save();
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                DialogResult = true;
            }
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            ErrorText.Text = "Strežnik ni dosegljiv. Preverite naslov in povezavo.";
        }
        finally { SignInButton.IsEnabled = true; }
    }
}
