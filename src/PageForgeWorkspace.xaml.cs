using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ModForge.Windows.Services;

namespace ModForge.Windows;

/// <summary>
/// The member's homepage draft as the server stores it, edited as indented JSON and saved back
/// through the node's page_forge endpoint.
/// </summary>
public partial class PageForgeWorkspace : UserControl
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly ModForgeApi _api;

    public PageForgeWorkspace(ModForgeApi api)
    {
        _api = api;
        InitializeComponent();
        Loaded += async (_, _) => await Sync(_api.GetPageForgeAsync);
    }

    private async void Reload_Click(object s, RoutedEventArgs e) => await Sync(_api.GetPageForgeAsync);

    /// <summary>
    /// Text that is not a JSON object is not sent; the parser's message shows instead.
    /// </summary>
    private async void Save_Click(object s, RoutedEventArgs e)
    {
        JsonObject? draft;
        try { draft = JsonSerializer.Deserialize<JsonObject>(DraftText.Text); }
        catch (JsonException ex) { Status.Text = "DRAFT NOT SENT // " + ex.Message; return; }
        await Sync(() => _api.SendEndpointAsync("page_forge", "POST", new JsonObject { ["draft"] = draft }));
    }

    /// <summary>
    /// The workspace is disabled while the request runs, and the draft the server answers replaces
    /// the text. An exception's message replaces the status text.
    /// </summary>
    private async Task Sync(Func<Task<JsonObject>> request)
    {
        try { Status.Text = "CONTACTING NODE…"; IsEnabled = false; var data = await request(); DraftText.Text = data["draft"]?.ToJsonString(Indented) ?? "{}"; Status.Text = "DRAFT SYNCED // " + DateTime.Now.ToString("T"); }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }
}
