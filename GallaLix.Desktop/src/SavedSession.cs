/*
 * Keeps the last sign-in as session.json in the per-user local application data folder, the same
 * folder that holds each user's local store. Load gives null when no file exists.
 */
using System.IO;
using System.Text.Json;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

/// <summary>The last sign-in, kept as JSON beside the local stores.</summary>
public record SavedSession(string Server, LoginResponse Login)
{
    public static string Folder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaLix");
    private static string FilePath => Path.Combine(Folder, "session.json");

    public static SavedSession? Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<SavedSession>(File.ReadAllText(FilePath)) : null;

    public void Save() { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
}
