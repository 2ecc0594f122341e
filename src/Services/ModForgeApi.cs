/*
 * Connects a Windows client to a ModForge CMS node through its JSON HTTP API. DiscoverAsync must
 * run first: it reads the node's discovery document and API index, then stores an Installation
 * whose endpoint map the named calls resolve through Endpoint. LoginAsync and TryRefreshAsync keep
 * the tokens from the response's session object. Send attaches the access token as a bearer header
 * and, on a 401, refreshes once and replays the request. Failed responses become
 * InvalidOperationException carrying the server's error message when one exists.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModForge.Windows.Services;

public sealed record Installation(string InstallationId,string SiteUrl,string SiteName,string BbsName,string NodeLabel,string ApiVersion,Dictionary<string,string> Endpoints,Dictionary<string,bool> Features,string? StartupBackgroundUrl);

public sealed class ModForgeApi
{
    /// <summary>
    /// One client serves every request, and each request times out after 25 seconds.
    /// </summary>
    private readonly HttpClient _http=new(){Timeout=TimeSpan.FromSeconds(25)};
    public Installation? Installation{get;private set;}
    /// <summary>
    /// This token is held only in memory. RefreshToken, unlike it, can be read and set from
    /// outside.
    /// </summary>
    private string? _accessToken;
    public string? RefreshToken{get;private set;}
    public void SetRefreshToken(string? token)=>RefreshToken=token;

    public async Task<Installation> DiscoverAsync(string input){
        // Only absolute http or https addresses are accepted.
        if(!Uri.TryCreate(input.Trim().TrimEnd('/'),UriKind.Absolute,out var baseUri)||(baseUri.Scheme is not "http" and not "https"))throw new InvalidOperationException("Enter a complete HTTP(S) ModForge installation address.");
        // The check reads the host text, so a hostname that resolves to a LAN address still needs
        // HTTPS.
        if(baseUri.Scheme=="http"&&!IsPrivate(baseUri.Host))throw new InvalidOperationException("Public installations require HTTPS. HTTP is accepted only for localhost/private LAN testing.");
        // The product field must equal "ModForge CMS" exactly, and a missing field fails the same
        // way.
        var discovery=await GetRoot(new Uri($"{baseUri}/api/discovery.php"));if(discovery["product"]?.ToString()!="ModForge CMS")throw new InvalidOperationException("This server is not a compatible ModForge CMS node.");
        var apiObj=discovery["api"] as JsonObject??throw new InvalidOperationException("The server has no native API.");
        // Missing or null flags become false, while a non-boolean value makes GetValue throw.
        var features=(discovery["features"] as JsonObject)?.ToDictionary(x=>x.Key,x=>x.Value?.GetValue<bool>()??false)??new Dictionary<string,bool>();
        // The api base is concatenated directly with index.php, and the index's data object
        // supplies the endpoints and branding.
        var index=await GetRoot(new Uri(apiObj["base"]!.ToString()+"index.php"));var contract=index["data"] as JsonObject??throw new InvalidOperationException("Invalid API index.");
        var endpoints=(contract["endpoints"] as JsonObject)?.ToDictionary(x=>x.Key,x=>x.Value?.ToString()??"")??new Dictionary<string,string>();
        var branding=contract["branding"] as JsonObject;var art=discovery["artwork"] as JsonObject;
        // Branding falls back to fixed names and the version to "v1". The result is stored before
        // it is returned, so Endpoint works from then on.
        return Installation=new Installation(discovery["installation_id"]!.ToString(),discovery["site_url"]!.ToString(),branding?["site_name"]?.ToString()??"ModForge",branding?["bbs_name"]?.ToString()??"Community Board",branding?["node_label"]?.ToString()??"Node 01",apiObj["current_version"]?.ToString()??"v1",endpoints,features,art?["windows_client_startup"]?.ToString());
    }
    public async Task<JsonObject> LoginAsync(string identity,string password){
        // auth is false because no token exists yet, so a rejected login throws instead of trying
        // a refresh.
        var data=await Send("POST",Endpoint("login"),new JsonObject{["identity"]=identity,["password"]=password,["client_name"]="ModForge Windows",["platform"]="windows"},false,true);
        Capture(data);return (JsonObject)data["user"]!;
    }
    public async Task<bool> TryRefreshAsync(){
        if(string.IsNullOrWhiteSpace(RefreshToken))return false;
        // Any failure returns false instead of throwing. auth false keeps Send from starting a
        // nested refresh.
        try{var data=await Send("POST",Endpoint("refresh"),new JsonObject{["refresh_token"]=RefreshToken},false,false);Capture(data);return true;}catch{return false;}
    }
    public async Task<JsonObject> MeAsync(){return (JsonObject)(await Send("GET",Endpoint("me"),null,true,true))["user"]!;}
    public Task<JsonObject> GetEndpointAsync(string name)=>Send("GET",Endpoint(name),null,true,true);
    public Task<JsonObject> GetPageForgeAsync(){
        // The id is a lowercase hex SHA-256 of machine name, user name and a fixed suffix. It
        // stays stable per user and machine without sending those names.
        var clientId=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName+"|"+Environment.UserName+"|modforge-studio"))).ToLowerInvariant();
        return Send("GET",new Uri(Endpoint("page_forge").ToString()+"?client_id="+Uri.EscapeDataString(clientId)),null,true,true);
    }
    public Task<JsonObject> SendEndpointAsync(string name,string method,JsonObject? body=null)=>Send(method,Endpoint(name),body,true,true);
    public async Task<Uri> IssueWebHandoffAsync(string returnPath){
        var data=await Send("POST",Endpoint("web_handoff"),new JsonObject{["return_path"]=returnPath},true,true);
        if(!Uri.TryCreate(data["url"]?.ToString(),UriKind.Absolute,out var uri))throw new InvalidOperationException("The node returned an invalid web handoff URL.");
        return uri;
    }
    /// <summary>
    /// Server errors are ignored and both tokens are cleared regardless. The URL comes from
    /// SiteUrl, not the endpoint map.
    /// </summary>
    public async Task LogoutAsync(){try{if(Installation!=null)await Send("POST",new Uri(Installation.SiteUrl.TrimEnd('/')+"/api/v1/auth/logout.php"),new JsonObject(),true,true);}catch{}finally{_accessToken=null;RefreshToken=null;}}
    /// <summary>
    /// Both tokens are replaced together, so each refresh also rotates the refresh token.
    /// </summary>
    private void Capture(JsonObject data){var s=(JsonObject)data["session"]!;_accessToken=s["access_token"]!.ToString();RefreshToken=s["refresh_token"]!.ToString();}
    /// <summary>
    /// Throws when discovery has not run or the node did not list this name.
    /// </summary>
    private Uri Endpoint(string name){if(Installation==null||!Installation.Endpoints.TryGetValue(name,out var v))throw new InvalidOperationException($"Server endpoint '{name}' is unavailable.");return new Uri(v);}
    private async Task<JsonObject> Send(string method,Uri uri,JsonObject? body=null,bool auth=true,bool refresh=true){
        using var req=new HttpRequestMessage(new HttpMethod(method),uri);
        if(auth&&!string.IsNullOrWhiteSpace(_accessToken))req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",_accessToken);
        if(body!=null)req.Content=JsonContent.Create(body);
        // The body is parsed before the status check so that error messages can be read from it.
        using var res=await _http.SendAsync(req);var root=await Parse(res);
        // The replay passes refresh false, so a second 401 throws instead of looping. For example,
        // an expired token gets a 401, the refresh succeeds, and the request is sent once more.
        if(res.StatusCode==HttpStatusCode.Unauthorized&&auth&&refresh&&await TryRefreshAsync())return await Send(method,uri,body,true,false);
        if(!res.IsSuccessStatusCode)throw ApiError(root,res.StatusCode);
        // A success without a data object yields an empty object.
        return root["data"] as JsonObject??new JsonObject();
    }
    /// <summary>
    /// Unlike Send, this returns the whole body and sends no token.
    /// </summary>
    private async Task<JsonObject> GetRoot(Uri uri){using var res=await _http.GetAsync(uri);var root=await Parse(res);if(!res.IsSuccessStatusCode)throw ApiError(root,res.StatusCode);return root;}
    /// <summary>
    /// A body that is empty, not JSON, or parses to an array or literal becomes an empty object, so
    /// ApiError falls back to the status-code message.
    /// </summary>
    private static async Task<JsonObject> Parse(HttpResponseMessage res){var t=await res.Content.ReadAsStringAsync();try{return JsonNode.Parse(t) as JsonObject??new JsonObject();}catch(JsonException){return new JsonObject();}}
    /// <summary>
    /// If error.message is absent, the message reads, for example, "Server request failed (503)."
    /// </summary>
    private static Exception ApiError(JsonObject root,HttpStatusCode code){return new InvalidOperationException(((root["error"] as JsonObject)?["message"]?.ToString()) ?? $"Server request failed ({(int)code}).");}
    private static bool IsPrivate(string host)=>host.Equals("localhost",StringComparison.OrdinalIgnoreCase)||host=="127.0.0.1"||host.StartsWith("192.168.")||host.StartsWith("10.")||Regex.IsMatch(host,@"^172\.(1[6-9]|2\d|3[01])\.");
}
