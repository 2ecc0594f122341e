/*
 * Drives a WPF client for a ModForge server through three views: connect, login and shell. The
 * flow always starts with discovery, which fills `_installation` and saves the server URL. An
 * optional stored refresh token then sign in silently; otherwise a password login does. After
 * sign-in, the sidebar buttons fill `ContentHost` with either cards built from JSON endpoints or
 * WebView2 surfaces opened through a web handoff URL. Most server calls go through `Busy`, which
 * disables the window, reports progress in a status text block and turns exceptions into that
 * block's text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModForge.Windows.Services;
using Microsoft.Web.WebView2.Core;

namespace ModForge.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once at construction, so a saved server URL can prefill the address box and trigger
    /// discovery when the window loads.
    /// </summary>
    private readonly ClientSettings _settings = ClientSettings.Load();
    private readonly ModForgeApi _api = new();
    /// <summary>
    /// Null until discovery succeeds; most rendering methods read it with null-conditional access
    /// and fall back to placeholders.
    /// </summary>
    private Installation? _installation;
    /// <summary>
    /// User JSON returned by login, refresh or `MeAsync`; its "username" and "tagline" keys feed
    /// the shell header and overview card.
    /// </summary>
    private JsonObject? _user;

    public MainWindow()
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(_settings.ServerUrl)) ServerAddress.Text = _settings.ServerUrl;
        // Only a previously saved server triggers discovery on load, and only this path passes
        // `autoLogin` true, so a manual Discover click never reuses a stored token.
        Loaded += async (_, _) => { if (!string.IsNullOrWhiteSpace(_settings.ServerUrl)) await DiscoverAsync(true); };
    }

    private async void Discover_Click(object s, RoutedEventArgs e) => await DiscoverAsync(false);

    private async Task DiscoverAsync(bool autoLogin)
    {
        await Busy(async () =>
        {
            // Discovery runs before any setting is saved, so a failed lookup leaves the stored URL
            // and installation id unchanged and shows the error in `ConnectStatus`.
            _installation = await _api.DiscoverAsync(ServerAddress.Text);
            ApplyStartupArtwork(_installation.StartupBackgroundUrl);
            // The site URL the server reports is stored, not the text typed, and the installation
            // id becomes the key for `CredentialVault`.
            _settings.ServerUrl = _installation.SiteUrl; _settings.InstallationId = _installation.InstallationId; _settings.Save();
            NodeIdentity.Text = $"{_installation.SiteName} // {_installation.BbsName} // {_installation.NodeLabel}";
            ConnectView.Visibility = Visibility.Collapsed; LoginView.Visibility = Visibility.Visible;
            // A missing or empty token skips silent sign-in and leaves the login view showing; the
            // same happens when the refresh fails.
            if (autoLogin && CredentialVault.Read(_installation.InstallationId) is var token && token is not null && token.Length > 0)
            {
                _api.SetRefreshToken(token);
                if (await _api.TryRefreshAsync()) { _user = await _api.MeAsync(); ShowShell(); }
            }
        }, ConnectStatus);
    }

    private async void Login_Click(object s, RoutedEventArgs e)
    {
        await Busy(async () =>
        {
            if (_installation is null) return;
            _user = await _api.LoginAsync(Identity.Text, Password.Password);
            // The refresh token is stored under the installation id right after login, which lets
            // the next launch sign in through the `autoLogin` branch of `DiscoverAsync`.
            CredentialVault.Write(_installation.InstallationId, _api.RefreshToken);
            Password.Clear(); ShowShell();
        }, LoginStatus);
    }

    private void ShowShell()
    {
        LoginView.Visibility = Visibility.Collapsed; ConnectView.Visibility = Visibility.Collapsed; ShellView.Visibility = Visibility.Visible;
        // Falls back to "MODFORGE" only when no installation is known; the subtitle below has no
        // fallback and reads " // " in that case.
        BrandTitle.Text = _installation?.SiteName.ToUpperInvariant() ?? "MODFORGE";
        BrandSubtitle.Text = _installation?.BbsName + " // " + _installation?.NodeLabel;
        SignedInUser.Text = _user?["username"]?.ToString() ?? "MEMBER";
        RenderOverview();
    }

    private void ChangeServer_Click(object s, RoutedEventArgs e) { LoginView.Visibility = Visibility.Collapsed; ConnectView.Visibility = Visibility.Visible; }
    /// <summary>
    /// The stored token is removed only after `LogoutAsync` completes, and the footer text marks
    /// the return to the login view.
    /// </summary>
    private async void Logout_Click(object s, RoutedEventArgs e) { await _api.LogoutAsync(); if (_installation is not null) CredentialVault.Delete(_installation.InstallationId); _user = null; ShellView.Visibility = Visibility.Collapsed; LoginView.Visibility = Visibility.Visible; FooterStatus.Text = "CARRIER DROPPED"; }
    /// <summary>
    /// Re-fetches the user and redraws the overview; it does nothing before sign-in.
    /// </summary>
    private async void Sync_Click(object s, RoutedEventArgs e) { if (_user is null) return; await Busy(async () => { _user = await _api.MeAsync(); RenderOverview(); }, FooterStatus); }

    private async void Navigate_Click(object s, RoutedEventArgs e)
    {
        // The clicked button's `Tag` picks the view; a sender that is not a Button, or has no tag,
        // falls back to the overview, and unknown tags do nothing.
        var key = (s as Button)?.Tag?.ToString() ?? "overview";
        switch (key)
        {
            case "overview": RenderOverview(); break;
            case "profile": await RenderProfile(); break;
            // Forums draws two arrays from one response, "categories" first and then "forums",
            // both as name/description cards.
            case "forums": await RenderCollection("BBS / FORUMS", "forums", "categories", "forums", "name", "description"); break;
            case "projects": await RenderCollection("PROJECTS", "projects", "projects", null, "name", "description"); break;
            case "releases": await RenderReleases(); break;
            case "pageforge": OpenPageForge(); break;
            case "pages": await RenderPages(); break;
            case "builder": RenderServerBuilder(); break;
            case "media": RenderCapability(key); break;
            case "admin": OpenServer("admin/"); break;
        }
    }

    private void RenderOverview()
    {
        SetTitle("CONNECTED NODE", "OVERVIEW");
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Card($"WELCOME, {_user?["username"]}", _user?["tagline"]?.ToString() ?? "Carrier established."));
        ContentHost.Children.Add(Card("SERVER-AUTHORITATIVE SESSION", $"{_installation?.SiteUrl}\nInstallation {_installation?.InstallationId}\nAPI {_installation?.ApiVersion}\nStudio 0.3.0 // Integrated Page Forge Workspace\nEvery mutation is validated and stored by the server."));
        // Lists only features whose flag is true, upper-cased and joined by bullets; with no
        // installation the card body is empty.
        ContentHost.Children.Add(Card("CAPABILITY SYNC", string.Join("  •  ", _installation?.Features.Where(x=>x.Value).Select(x=>x.Key.ToUpperInvariant()) ?? [])));
    }


    private void OpenPageForge()
    {
        // Page Forge opens only when the installation advertises "page_forge" as true; otherwise
        // the capability page for "builder" is shown instead.
        if (_installation?.Features.TryGetValue("page_forge", out var ready) != true || !ready)
        { RenderCapability("builder"); return; }
        SetTitle("MODFORGE STUDIO // LIVE HOMEPAGE", "PAGE FORGE 0.2 ALPHA");
        ContentHost.Children.Clear();
        // Height tracks the shell with a 720 floor: a shell 1000 high gives 850, one 600 high
        // gives 720.
        ContentHost.Children.Add(new PageForgeWorkspace(_api) { Height = Math.Max(720, ShellView.ActualHeight - 150), MinHeight = 680 });
        FooterStatus.Text = "PAGE FORGE // SERVER DRAFT";
    }

    private async Task RenderProfile() => await Busy(async () =>
    {
        // The user is re-fetched first so the title shows the current username before the browser
        // loads.
        _user = await _api.MeAsync();
        SetTitle("LIVE NODE // IDENTITY", _user?["username"]?.ToString() ?? "MY PROFILE");
        ContentHost.Children.Clear();
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            Height = Math.Max(720, ShellView.ActualHeight - 150),
            MinHeight = 620,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(7,4,12)
        };
        ContentHost.Children.Add(browser);
        // Each visit builds a new WebView2, and disposing it when it leaves the tree releases the
        // browser process tied to the replaced control.
        browser.Unloaded += (_, _) => browser.Dispose();
        // A dedicated user-data folder under local app data keeps this surface's cookies and cache
        // apart from the Pages surface.
        var profileData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModForge","WebView2","ProfileSurface");
        Directory.CreateDirectory(profileData);
        var environment = await CoreWebView2Environment.CreateAsync(null, profileData);
        await browser.EnsureCoreWebView2Async(environment);
        browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // Navigations to the same scheme, host and port as the site continue inside the control;
        // any other target is cancelled and handed to `OpenExternal`.
        browser.CoreWebView2.NavigationStarting += (_, args) =>
        {
            if (_installation is null || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) || !Uri.TryCreate(_installation.SiteUrl, UriKind.Absolute, out var own)) return;
            if (string.Equals(target.Scheme, own.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(target.Host, own.Host, StringComparison.OrdinalIgnoreCase) && target.Port == own.Port) return;
            args.Cancel = true; OpenExternal(target);
        };
        // This fires after `Busy` has already written "SYNCED", so the footer ends up showing the
        // navigation result.
        browser.CoreWebView2.NavigationCompleted += (_, args) => FooterStatus.Text = args.IsSuccess ? "LIVE PROFILE SYNCED // " + DateTime.Now.ToString("T") : $"PROFILE SURFACE ERROR // {args.WebErrorStatus}";
        // The server issues a handoff URL for the profile page, and the embedded browser is
        // pointed at it.
        var handoff = await _api.IssueWebHandoffAsync("profile.php?native_client=windows");
        browser.CoreWebView2.Navigate(handoff.ToString());
    }, FooterStatus);

    private async Task RenderCollection(string title, string endpoint, string primary, string? secondary, string name, string description) => await Busy(async () =>
    {
        var json = await _api.GetEndpointAsync(endpoint);
        SetTitle("LIVE SERVER DATA", title); ContentHost.Children.Clear();
        // Items that are not JSON objects are skipped; a missing name becomes "UNTITLED" and a
        // missing description an empty body.
        void Add(JsonArray? items) { if (items is null) return; foreach (var item in items.OfType<JsonObject>()) ContentHost.Children.Add(Card(item[name]?.ToString() ?? "UNTITLED", item[description]?.ToString() ?? "")); }
        // A missing or non-array key yields null and adds nothing, so an empty response clears the
        // page and leaves it blank.
        Add(json[primary] as JsonArray); if (secondary is not null) Add(json[secondary] as JsonArray);
    }, FooterStatus);

    private async Task RenderReleases() => await Busy(async () =>
    {
        var json = await _api.GetEndpointAsync("releases");
        SetTitle("SERVER-SYNCHRONIZED DELIVERY", "RELEASES"); ContentHost.Children.Clear();
        // A missing "releases" array gives an empty loop rather than an error.
        foreach (var item in (json["releases"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var panel = new StackPanel(); var name = item["name"]?.ToString() ?? "UNTITLED"; var version = item["version"]?.ToString();
            panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(version) ? name : name + " // " + version, FontSize=20, FontWeight=FontWeights.Bold, Foreground=(Brush)FindResource("CyanBrush") });
            panel.Children.Add(new TextBlock { Text=item["description"]?.ToString()??"", TextWrapping=TextWrapping.Wrap, Foreground=(Brush)FindResource("TextBrush"), FontSize=15, LineHeight=23, Margin=new Thickness(0,8,0,0) });
            // A download button appears only when "download_url" parses as an absolute URI, and
            // clicks still pass through the scheme check in `OpenExternal`.
            if (Uri.TryCreate(item["download_url"]?.ToString(), UriKind.Absolute, out var download)) { var btn=new Button{Content="OPEN DOWNLOAD", HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,14,0,0),Tag=download}; btn.Click += (_,_) => OpenExternal(download); panel.Children.Add(btn); }
            ContentHost.Children.Add(new Border{Background=(Brush)FindResource("SurfaceBrush"),BorderBrush=new SolidColorBrush(Color.FromRgb(77,31,96)),BorderThickness=new Thickness(1),Padding=new Thickness(22),Margin=new Thickness(0,0,0,14),Child=panel});
        }
    }, FooterStatus);

    private async Task RenderPages() => await Busy(async () =>
    {
        SetTitle("CMS OPERATIONS // LIVE NODE", "PAGES");
        ContentHost.Children.Clear();
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            Height = Math.Max(720, ShellView.ActualHeight - 150),
            MinHeight = 620,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(7,4,12)
        };
        ContentHost.Children.Add(browser);
        browser.Unloaded += (_, _) => browser.Dispose();
        // A separate data folder from the profile surface, so the two WebView2 environments do not
        // share state.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModForge","WebView2","PageLibrary");
        Directory.CreateDirectory(data);
        var environment = await CoreWebView2Environment.CreateAsync(null, data);
        await browser.EnsureCoreWebView2Async(environment);
        browser.CoreWebView2.Settings.AreDevToolsEnabled=false; browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
        // Same origin rule as the profile surface: same scheme, host and port stay embedded,
        // anything else opens externally.
        browser.CoreWebView2.NavigationStarting += (_,args)=>{ if(_installation is null||!Uri.TryCreate(args.Uri,UriKind.Absolute,out var target)||!Uri.TryCreate(_installation.SiteUrl,UriKind.Absolute,out var own))return; if(string.Equals(target.Scheme,own.Scheme,StringComparison.OrdinalIgnoreCase)&&string.Equals(target.Host,own.Host,StringComparison.OrdinalIgnoreCase)&&target.Port==own.Port)return; args.Cancel=true; OpenExternal(target); };
        // After each successful load, a style element with id mf-studio-embed is created once and
        // then reused, so repeated navigations replace the CSS instead of stacking it; it hides
        // the site chrome and forces the dark background. `JsonSerializer.Serialize` turns the CSS
        // into a quoted, escaped JavaScript string literal.
        browser.CoreWebView2.NavigationCompleted += async (_,args)=>{ if(!args.IsSuccess){FooterStatus.Text=$"PAGE LIBRARY ERROR // {args.WebErrorStatus}";return;} var script="(()=>{let s=document.getElementById('mf-studio-embed');if(!s){s=document.createElement('style');s.id='mf-studio-embed';document.head.appendChild(s)}s.textContent="+JsonSerializer.Serialize(".admin-operator-bar,.site-header,.admin-console-sidebar,.ambient,.site-footer,.composer-edge-tab{display:none!important}html,body{background:#07040c!important;color:#f7f2fa!important}body.admin-control-surface{display:block!important;margin:0!important;padding:0!important}body.admin-control-surface main.admin-workspace{display:block!important;width:100%!important;max-width:none!important;margin:0!important;padding:0!important;background:#07040c!important}.pf-simple-shell{max-width:none!important;padding:18px!important}")+";})()"; await browser.CoreWebView2.ExecuteScriptAsync(script); FooterStatus.Text="PAGE LIBRARY SYNCED // "+DateTime.Now.ToString("T"); };
        var handoff = await _api.IssueWebHandoffAsync("admin/page-forge.php?native_client=windows");
        browser.CoreWebView2.Navigate(handoff.ToString());
    }, FooterStatus);


    private void RenderServerBuilder()
    {
        SetTitle("MODFORGE STUDIO // RESERVED", "SERVER BUILDER");
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Card("NOT YET IMPLEMENTED", "Server Builder is a separate future tool. It will not redirect to Page Forge or imply that it is ready. Page Forge remains the homepage builder; Pages remains the managed-page library."));
    }

    private void RenderCapability(string key)
    {
        SetTitle("CMS OPERATIONS", key.ToUpperInvariant());
        ContentHost.Children.Clear();
        // The "cms_admin" flag changes only the heading and the note; the button below is added in
        // both cases.
        var hasCmsApi = _installation?.Features.TryGetValue("cms_admin", out var ready) == true && ready;
        var detail = "Open the shared CMS Media Library used by pages, projects, releases, artwork slots, and builder components.";
        ContentHost.Children.Add(Card(hasCmsApi ? "NATIVE WORKSPACE AVAILABLE" : "CURRENT SERVER WORKSPACE",
            detail + (hasCmsApi ? "" : "\n\nNative mutations remain disabled until this installation advertises the secured CMS administration API.")));
        var button = new Button{Content="OPEN CURRENT CMS WORKSPACE",HorizontalAlignment=HorizontalAlignment.Left};
        button.Click += (_,_) => OpenCmsWorkspace("admin/cms.php?section=media", "MEDIA LIBRARY");
        ContentHost.Children.Add(button);
    }

    private void OpenCmsWorkspace(string path, string title)
    {
        // Owned by this window, so it stays above the main window and closes with it.
        new CmsWorkspaceWindow(_api, path, title) { Owner = this }.Show();
    }

    private void OpenServer(string path)
    {
        if (_installation is null) return;
        var target = new Uri(new Uri(_installation.SiteUrl.TrimEnd('/') + "/"), path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.ToString()) { UseShellExecute = true });
    }

    private static void OpenExternal(Uri target)
    {
        // Only http, https and mailto targets reach the shell; any other scheme is ignored without
        // notice.
        if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeMailto) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.ToString()) { UseShellExecute = true });
    }

    private void ApplyStartupArtwork(string? source)
    {
        // Artwork is used only when it shares the site's scheme, host and port; anything else
        // leaves the backgrounds as they are.
        if (_installation is null || !Uri.TryCreate(source, UriKind.Absolute, out var uri) ||
            !Uri.TryCreate(_installation.SiteUrl, UriKind.Absolute, out var site) ||
            !string.Equals(uri.Scheme, site.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, site.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != site.Port) return;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // `OnLoad` caches the whole image in memory when it loads, and `Freeze` makes the
            // bitmap read-only so both backgrounds can share one instance.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            ConnectBackground.ImageSource = image;
            LoginBackground.ImageSource = image;
        }
        catch { }
    }

    private void SetTitle(string eyebrow, string title) { PageEyebrow.Text=eyebrow; PageTitle.Text=title; }

    private Border Card(string title, string body)
    {
        // Brushes come from window resources by key, so each of "CyanBrush", "TextBrush" and
        // "SurfaceBrush" must be defined or `FindResource` throws.
        var stack=new StackPanel(); stack.Children.Add(new TextBlock{Text=title,FontSize=20,FontWeight=FontWeights.Bold,Foreground=(Brush)FindResource("CyanBrush")}); stack.Children.Add(new TextBlock{Text=body,TextWrapping=TextWrapping.Wrap,Foreground=(Brush)FindResource("TextBrush"),FontSize=15,LineHeight=23,Margin=new Thickness(0,8,0,0)});
        return new Border{Background=(Brush)FindResource("SurfaceBrush"),BorderBrush=new SolidColorBrush(Color.FromRgb(77,31,96)),BorderThickness=new Thickness(1),Padding=new Thickness(22),Margin=new Thickness(0,0,0,14),Child=stack};
    }

    private async Task Busy(Func<Task> action, TextBlock status)
    {
        // Disabling the whole window blocks overlapping clicks while a call runs. An exception's
        // message replaces the status text, and `finally` re-enables the window on both paths. An
        // action that returns early, such as login with no installation, still reports "SYNCED".
        try { status.Text="CONTACTING NODE…"; IsEnabled=false; await action(); status.Text="SYNCED // "+DateTime.Now.ToString("T"); }
        catch(Exception ex){ status.Text=ex.Message; }
        finally{ IsEnabled=true; }
    }
}
