// Stand-in for a ModForge CMS node, the server that ModForge Studio talks to and that cannot be had
// here. It serves the discovery document, the v1 API that src/Services/ModForgeApi.cs calls and
// plain pages for the embedded browsers, from node.json beside it; sessions, handoff links and
// saved drafts live in memory. Start: dotnet run --project stubs/ModForgeNode -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

Node.Create(args).Run();

public static class Node
{
    private const string Api = "/api/v1/";
    private const string WebCookie = "modforge_web";
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["login"] = "auth/login.php", ["refresh"] = "auth/refresh.php", ["me"] = "me.php", ["forums"] = "forums.php",
        ["projects"] = "projects.php", ["releases"] = "releases.php", ["page_forge"] = "page-forge.php", ["web_handoff"] = "web-handoff.php",
    };

    private sealed class Session(JsonObject member, string refreshToken)
    {
        public JsonObject Member { get; } = member;
        public string RefreshToken { get; } = refreshToken;
        public string AccessToken { get; set; } = Token();
    }

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        var node = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "node.json")))!.AsObject();
        var sessions = new ConcurrentDictionary<string, Session>();
        var handoffs = new ConcurrentDictionary<string, (JsonObject Member, string ReturnPath)>();
        var browsers = new ConcurrentDictionary<string, JsonObject>();
        var drafts = new ConcurrentDictionary<string, JsonNode>();

        string Site(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        IResult Signed(HttpRequest r, Func<Session, IResult> answer) =>
            sessions.Values.FirstOrDefault(s => r.Headers.Authorization.ToString() == "Bearer " + s.AccessToken) is { } session
                ? answer(session) : Error(401, "Sign in to continue.");
        IResult Open(JsonObject member)
        {
            var session = new Session(member, Token());
            sessions[session.RefreshToken] = session;
            return Data(new JsonObject { ["user"] = User(member), ["session"] = Tokens(session) });
        }

        // A bare host is asked for as <address>//api/discovery.php, so repeated slashes are folded.
        app.Use((context, next) => { context.Request.Path = Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"); return next(context); });
        app.UseRouting();

        app.MapGet("/api/discovery.php", (HttpRequest r) => Results.Json(new JsonObject
        {
            ["product"] = "ModForge CMS",
            ["installation_id"] = node["installation_id"]!.DeepClone(),
            ["site_url"] = Site(r),
            ["api"] = new JsonObject { ["base"] = Site(r) + Api, ["current_version"] = "v1" },
            ["features"] = node["features"]!.DeepClone(),
            ["artwork"] = new JsonObject { ["windows_client_startup"] = Site(r) + "/artwork/startup.png" },
        }));
        app.MapGet("/artwork/startup.png", () => Results.Bytes(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgZ+H5DwABRAEX8SsodQAAAABJRU5ErkJggg=="), "image/png"));
        app.MapGet(Api + "index.php", (HttpRequest r) => Data(new JsonObject
        {
            ["endpoints"] = new JsonObject(Paths.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)(Site(r) + Api + p.Value)))),
            ["branding"] = node["branding"]!.DeepClone(),
        }));

        app.MapPost(Api + Paths["login"], (JsonObject body) =>
            node["members"]!.AsArray().OfType<JsonObject>().FirstOrDefault(m =>
                (string.Equals(m["username"]?.ToString(), body["identity"]?.ToString(), StringComparison.OrdinalIgnoreCase)
                 || string.Equals(m["email"]?.ToString(), body["identity"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                && m["password"]?.ToString() == body["password"]?.ToString()) is { } member
                ? Open(member) : Error(401, "The identity or password is not correct."));
        app.MapPost(Api + Paths["refresh"], (JsonObject body) =>
        {
            if (body["refresh_token"]?.ToString() is not { } token || !sessions.TryGetValue(token, out var session)) return Error(401, "The session has ended. Sign in again.");
            session.AccessToken = Token();
            return Data(new JsonObject { ["session"] = Tokens(session) });
        });
        app.MapPost(Api + "auth/logout.php", (HttpRequest r) => Signed(r, s => { sessions.TryRemove(s.RefreshToken, out _); return Data(new JsonObject()); }));
        app.MapGet(Api + Paths["me"], (HttpRequest r) => Signed(r, s => Data(new JsonObject { ["user"] = User(s.Member) })));

        app.MapGet(Api + Paths["forums"], (HttpRequest r) => Signed(r, _ => Data(Pick(node, "categories", "forums"))));
        app.MapGet(Api + Paths["projects"], (HttpRequest r) => Signed(r, _ => Data(Pick(node, "projects"))));
        app.MapGet(Api + Paths["releases"], (HttpRequest r) => Signed(r, _ => Data(Pick(node, "releases"))));

        // Each member has one homepage draft, first the node's own.
        JsonNode Draft(Session s) => drafts.GetOrAdd(s.Member["username"]!.ToString(), _ => node["draft"]!.DeepClone());
        app.MapGet(Api + Paths["page_forge"], (HttpRequest r) => Signed(r, s => Data(new JsonObject { ["draft"] = Draft(s).DeepClone() })));
        app.MapPost(Api + Paths["page_forge"], (HttpRequest r, JsonObject body) => Signed(r, s =>
        {
            if (body["draft"] is not JsonObject draft) return Error(422, "The draft must be a JSON object.");
            drafts[s.Member["username"]!.ToString()] = draft.DeepClone();
            return Data(new JsonObject { ["draft"] = Draft(s).DeepClone() });
        }));

        // A handoff link signs a browser in once (a cookie), then sends it to the return path.
        app.MapPost(Api + Paths["web_handoff"], (HttpRequest r, JsonObject body) => Signed(r, s =>
        {
            var token = Token();
            handoffs[token] = (s.Member, body["return_path"]?.ToString() ?? "");
            return Data(new JsonObject { ["url"] = Site(r) + "/auth/handoff.php?token=" + token });
        }));
        app.MapGet("/auth/handoff.php", (HttpContext c, string? token) =>
        {
            if (token is null || !handoffs.TryRemove(token, out var handoff))
                return Results.Content(Page("HANDOFF REFUSED", "This sign-in link is unknown or was used already."), "text/html", statusCode: 403);
            var cookie = Token();
            browsers[cookie] = handoff.Member;
            c.Response.Cookies.Append(WebCookie, cookie, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect("/" + handoff.ReturnPath.TrimStart('/'));
        });
        app.MapFallback("{*path}", (HttpRequest r) => Results.Content(Page(r.Path + r.QueryString,
            r.Cookies[WebCookie] is { } cookie && browsers.TryGetValue(cookie, out var member) ? "Signed in as " + member["username"] + "." : "Not signed in."), "text/html"));
        return app;
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    private static JsonObject Tokens(Session s) => new() { ["access_token"] = s.AccessToken, ["refresh_token"] = s.RefreshToken };
    private static JsonObject User(JsonObject member) { var user = member.DeepClone().AsObject(); user.Remove("password"); return user; }
    private static JsonObject Pick(JsonObject node, params string[] keys) => new(keys.Select(k => KeyValuePair.Create(k, node[k]?.DeepClone())));
    private static IResult Data(JsonNode data) => Results.Json(new JsonObject { ["data"] = data });
    private static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: status);
    private static string Page(string title, string text) =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>";
}
