using System.IO;
using System.Text.Json;

namespace ModForge.Windows.Services;

/// <summary>
/// The client's own settings, a JSON file under LocalApplicationData ModForge/, the folder the
/// WebView2 data already uses. A missing file loads as empty settings.
/// </summary>
public sealed class ClientSettings
{
    private static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ModForge","settings.json");
    public string? ServerUrl{get;set;}
    public string? InstallationId{get;set;}
    public static ClientSettings Load()=>File.Exists(FilePath)?JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath))??new():new();
    public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath,JsonSerializer.Serialize(this));}
}
