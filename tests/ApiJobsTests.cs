/*
 * Runs the client's ModForgeApi against the in-process node that Node.Create builds, plus one
 * throwaway server for the refusal case. NodeFixture starts that node once on loopback, and xUnit
 * hands the same instance to every test in ApiJobsTests through IClassFixture. Each test builds
 * its own client, either bare, discovered only (Connected) or signed in as forge (SignedIn).
 * Sessions, handoff links and drafts live on the shared node for the fixture's lifetime, so tests
 * that write to them must not rely on another test's writes.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ModForge.Windows.Services;
using Xunit;

namespace ModForge.Tests;

/// <summary>
/// The stand-in node on a free loopback port, shared by the tests of the API jobs.
/// </summary>
public sealed class NodeFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 in --urls lets the operating system choose a free port.
    /// </summary>
    private readonly WebApplication _app = Node.Create(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// Read this only after InitializeAsync. Once the app is started, Urls holds the port actually
    /// bound instead of 0, with no trailing slash.
    /// </summary>
    public string Address => _app.Urls.First();
    public Task InitializeAsync() => _app.StartAsync();
    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    public async Task<ModForgeApi> Connected() { var api = new ModForgeApi(); await api.DiscoverAsync(Address); return api; }
    /// <summary>
    /// The node matches the identity against username or email ignoring case, and the password
    /// exactly.
    /// </summary>
    public async Task<ModForgeApi> SignedIn() { var api = await Connected(); await api.LoginAsync("forge", "forge-pass"); return api; }
}

public sealed class ApiJobsTests(NodeFixture node) : IClassFixture<NodeFixture>
{
    [Fact]
    public async Task Connect_reads_the_installation()
    {
        // The trailing slash is added on purpose. SiteUrl must still equal Address, because the
        // node builds it from scheme and host alone and folds any doubled slash in the request
        // path.
        var installation = await new ModForgeApi().DiscoverAsync(node.Address + "/");
        Assert.Equal("mf-stand-in-node-01", installation.InstallationId);
        Assert.Equal(node.Address, installation.SiteUrl);
        Assert.Equal(("ModForge Stand-in", "Stand-in Board", "Node 01"), (installation.SiteName, installation.BbsName, installation.NodeLabel));
        Assert.True(installation.Features["page_forge"]);
        Assert.Equal(node.Address + "/api/v1/page-forge.php", installation.Endpoints["page_forge"]);
        Assert.Equal(node.Address + "/artwork/startup.png", installation.StartupBackgroundUrl);
    }

    /// <summary>
    /// Both messages are matched word for word, so any change to the client's address checks must
    /// be copied here.
    /// </summary>
    [Theory]
    [InlineData("http://modforge.example.com", "Public installations require HTTPS. HTTP is accepted only for localhost/private LAN testing.")]
    [InlineData("modforge.example.com", "Enter a complete HTTP(S) ModForge installation address.")]
    public async Task Connect_refuses_an_address_before_asking(string address, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModForgeApi().DiscoverAsync(address));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task Connect_refuses_a_server_that_is_not_a_ModForge_node()
    {
        // This server has its own free port and two bases: /site answers JSON whose product is not
        // ModForge CMS, and /gateway answers an HTML 502.
        await using var other = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        other.MapGet("/site/api/discovery.php", () => new { product = "Another CMS" });
        other.MapGet("/gateway/api/discovery.php", () => Results.Content("<html>Bad Gateway</html>", "text/html", statusCode: 502));
        await other.StartAsync();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModForgeApi().DiscoverAsync(other.Urls.First() + "/site"));
        Assert.Equal("This server is not a compatible ModForge CMS node.", error.Message);
        // The non-JSON error body still gives a message that carries the status code.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModForgeApi().DiscoverAsync(other.Urls.First() + "/gateway"));
        Assert.Equal("Server request failed (502).", error.Message);
    }

    [Fact]
    public async Task Sign_in_gives_the_member_and_a_wrong_password_the_servers_message()
    {
        var api = await node.Connected();
        // The node's 401 error message reaches the caller unchanged as the exception text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("forge", "wrong"));
        Assert.Equal("The identity or password is not correct.", error.Message);
        // Signing in by email works too, and the node's User copy drops the password field before
        // answering.
        var user = await api.LoginAsync("forge@example.test", "forge-pass");
        Assert.Equal("forge", user["username"]?.ToString());
        Assert.Null(user["password"]);
    }

    [Fact]
    public async Task Stored_refresh_token_signs_in_through_one_refresh()
    {
        // Only the refresh token carries over to the second client, which never signs in itself.
        var token = (await node.SignedIn()).RefreshToken;
        var api = await node.Connected();
        api.SetRefreshToken(token);
        Assert.Equal("forge", (await api.MeAsync())["username"]?.ToString());
        // The node's refresh replaces only the access token and keeps the session's refresh token,
        // so the stored token stays valid.
        Assert.Equal(token, api.RefreshToken);
    }

    [Fact]
    public async Task Forums_projects_and_releases_give_their_lists()
    {
        var api = await node.SignedIn();
        var forums = await api.GetEndpointAsync("forums");
        Assert.Equal("Community", forums["categories"]![0]!["name"]!.ToString());
        Assert.Equal(2, forums["forums"]!.AsArray().Count);
        Assert.Equal("Iron Tools", (await api.GetEndpointAsync("projects"))["projects"]![0]!["name"]!.ToString());
        Assert.Equal("1.2.0", (await api.GetEndpointAsync("releases"))["releases"]![0]!["version"]!.ToString());
        // media is not among the node's listed endpoints, so the client refuses by name.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetEndpointAsync("media"));
        Assert.Equal("Server endpoint 'media' is unavailable.", error.Message);
    }

    [Fact]
    public async Task Page_forge_loads_the_draft_and_saves_only_an_object()
    {
        var api = await node.SignedIn();
        // The node keeps one draft per username for the fixture's lifetime. This is the only test
        // that writes forge's draft, so the first title read here is the node's initial one.
        Assert.Equal("Welcome to the forge", (await api.GetPageForgeAsync())["draft"]!["title"]!.ToString());
        var saved = await api.SendEndpointAsync("page_forge", "POST", new JsonObject { ["draft"] = new JsonObject { ["title"] = "Saved" } });
        Assert.Equal("Saved", saved["draft"]!["title"]!.ToString());
        Assert.Equal("Saved", (await api.GetPageForgeAsync())["draft"]!["title"]!.ToString());
        // A string draft is refused by the node with 422, and its message becomes the exception
        // text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.SendEndpointAsync("page_forge", "POST", new JsonObject { ["draft"] = "text" }));
        Assert.Equal("The draft must be a JSON object.", error.Message);
    }

    [Fact]
    public async Task Handoff_link_signs_a_browser_in_once()
    {
        // The node trims leading slashes from the return path and prefixes one, so the browser
        // lands on /admin/cms.php?section=media.
        var link = await (await node.SignedIn()).IssueWebHandoffAsync("admin/cms.php?section=media");
        using var browser = new HttpClient();
        // HttpClient follows the redirect by default, so RequestUri is the final page and the
        // handoff cookie is sent with that request.
        var page = await browser.GetAsync(link);
        Assert.Equal(node.Address + "/admin/cms.php?section=media", page.RequestMessage!.RequestUri!.ToString());
        Assert.Contains("Signed in as forge.", await page.Content.ReadAsStringAsync());
        // The first visit removed the token, so the same link now gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync(link)).StatusCode);
    }

    [Fact]
    public async Task Log_out_ends_the_session()
    {
        var api = await node.SignedIn();
        var token = api.RefreshToken;
        // Logout removes the session keyed by its refresh token, leaving the token below with no
        // session to refresh.
        await api.LogoutAsync();
        var again = await node.Connected();
        again.SetRefreshToken(token);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(again.MeAsync);
        Assert.Equal("Sign in to continue.", error.Message);
    }
}
