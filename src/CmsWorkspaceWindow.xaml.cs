/*
 * Opens a remote site workspace inside an embedded WebView2 browser in a WPF window. When the
 * window loads, it creates a per-user browser profile folder, turns off dev tools and default
 * context menus, asks ModForgeApi for a handoff Uri for the starting path and navigates there.
 * Each navigation is checked against the installation's site URL: other http or https addresses
 * open in the system browser, and any other scheme is cancelled. Toolbar handlers go back,
 * forward, reload, or request a new handoff for the page editor, with progress and errors shown in
 * the status text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ModForge.Windows.Services;

namespace ModForge.Windows
{
    public partial class CmsWorkspaceWindow : Window
    {
        private readonly ModForgeApi _api;
        private readonly string _initialPath;
        private readonly string _workspaceName;

        public CmsWorkspaceWindow(ModForgeApi api, string initialPath, string workspaceName)
        {
            _api = api;
            _initialPath = initialPath;
            _workspaceName = workspaceName;
            InitializeComponent();
            WorkspaceTitle.Text = _workspaceName + " // SECURE NATIVE CONTAINER";
            // WebView2 setup is asynchronous, so it runs in the Loaded handler rather than in the
            // constructor.
            Loaded += Workspace_Loaded;
        }

        private async void Workspace_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ModForge", "WebView2", "CmsWorkspace");
                // Keeping the profile in its own folder under local app data separates this
                // window's cookies and cache; CreateDirectory does nothing if the folder already
                // exists.
                Directory.CreateDirectory(userDataFolder);

                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // CoreWebView2 stays null until this completes, so the settings and event hooks
                // below must come after it.
                await Browser.EnsureCoreWebView2Async(environment);

                Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                Browser.CoreWebView2.NavigationStarting += NavigationStarting;
                Browser.CoreWebView2.NavigationCompleted += (_, args) =>
                {
                    Status.Text = args.IsSuccess
                        ? _workspaceName + " READY // " + Browser.Source?.Host
                        : $"WORKSPACE ERROR // {args.WebErrorStatus}";
                };

                // The handoff is requested only after NavigationStarting is attached, so the first
                // navigation is already checked.
                Uri handoff = await _api.IssueWebHandoffAsync(_initialPath);
                Browser.CoreWebView2.Navigate(handoff.ToString());
                Status.Text = "SECURE WEB HANDOFF ISSUED // OPENING INSIDE STUDIO…";
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "Native CMS Workspace", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Without an installation or a parseable site or target URL, the navigation goes ahead
            // unchecked.
            if (_api.Installation == null
                || !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target)
                || !Uri.TryCreate(_api.Installation.SiteUrl, UriKind.Absolute, out Uri site))
            {
                return;
            }

            // Scheme, host and port must all match; a target on the site's host but on port 8443,
            // while the site uses the https default 443, counts as external.
            if (string.Equals(target.Scheme, site.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, site.Host, StringComparison.OrdinalIgnoreCase)
                && target.Port == site.Port)
            {
                return;
            }

            e.Cancel = true;
            // Non-web schemes such as mailto stay cancelled and are not opened anywhere.
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                return;
            }

            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Browser.CanGoBack)
            {
                Browser.GoBack();
            }
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (Browser.CanGoForward)
            {
                Browser.GoForward();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Browser.Reload();
        }

        /// <summary>
        /// Unlike the load handler, failures here update only the status text and show no dialog.
        /// </summary>
        private async void Pages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Uri handoff = await _api.IssueWebHandoffAsync("admin/page-forge.php");
                Browser.CoreWebView2.Navigate(handoff.ToString());
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
            }
        }
    }
}
