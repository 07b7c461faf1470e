// Stand-in for the Microsoft.Web.WebView2 package off Windows, where its runtime cannot load. No
// browser engine: it fetches pages over HTTP, keeps cookies and localStorage in the profile folder,
// runs scripts with Jint and shows a page's title and text with its links.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly LinkLabel page = new LinkLabel { Dock = DockStyle.Fill, BackColor = Color.White, UseMnemonic = false };

        public WebView2()
        {
            Controls.Add(page);
            page.LinkClicked += delegate (object sender, LinkLabelLinkClickedEventArgs e)
            {
                // A target="_blank" link asks for a new window.
                if (e.Link.Name == "_blank") CoreWebView2.RequestWindow((string)e.Link.LinkData);
                else CoreWebView2.Navigate((string)e.Link.LinkData);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get { return CoreWebView2 == null ? null : CoreWebView2.Source; } }

        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.Entry > 0; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment.UserDataFolder);
            return Task.FromResult(0);
        }

        public void GoBack() { CoreWebView2.Go(CoreWebView2.Entry - 1); }

        public void Reload() { CoreWebView2.Go(CoreWebView2.Entry); }

        // The title and text of the page, its links clickable; scripts, styles and images are left out.
        internal void Show(Uri uri, string html)
        {
            var text = new StringBuilder();
            var links = new List<LinkLabel.Link>();
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", Options);
            int last = 0;
            foreach (Match a in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a\s*>", Options))
            {
                text.Append(Clean(html.Substring(last, a.Index - last)));
                last = a.Index + a.Length;
                string label = Clean(a.Groups[2].Value);
                Match href = Regex.Match(a.Groups[1].Value, @"href\s*=\s*[""']?([^""'\s>]+)", Options);
                Uri target;
                if (label.Length > 0 && href.Success && Uri.TryCreate(uri, WebUtility.HtmlDecode(href.Groups[1].Value), out target))
                    links.Add(new LinkLabel.Link(text.Length, label.Length, target.AbsoluteUri) { Name = Regex.IsMatch(a.Groups[1].Value, @"target\s*=\s*[""']?_blank", Options) ? "_blank" : "" });
                text.Append(label);
            }
            // The runtime's LinkLabel fails when it loses focus after its links changed.
            if (page.Focused) Focus();
            page.Text = text.Append(Clean(html.Substring(last))).ToString();
            page.Links.Clear();
            foreach (var link in links) page.Links.Add(link);
        }

        private static string Clean(string html)
        {
            html = Regex.Replace(Regex.Replace(html, @"\s+", " "), @"<(br|p|div|li|tr|h\d|/title)\b[^>]*>", "\n", Options);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment { UserDataFolder = userDataFolder };
            });
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        private readonly WinForms.WebView2 view;
        private readonly string folder;
        private readonly List<string> history = new List<string>();
        internal int Entry = -1;
        internal Uri Source;

        internal CoreWebView2(WinForms.WebView2 view, string folder)
        {
            this.view = view;
            this.folder = folder;
            Settings = new CoreWebView2Settings();
            CookieManager = new CoreWebView2CookieManager(folder);
        }

        public CoreWebView2Settings Settings { get; private set; }

        public CoreWebView2CookieManager CookieManager { get; private set; }

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // Never raised: there is no browser process.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

        public void Navigate(string uri) { Load(uri, -1); }

        internal void Go(int entry) { if (entry >= 0 && entry < history.Count) Load(history[entry], entry); }

        internal void RequestWindow(string uri)
        {
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = true });
        }

        // Loads history entry entry, or a new one when it is -1; events come on the caller's (UI) thread.
        private async void Load(string address, int entry)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            var uri = new Uri(address);
            var completed = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
            string html = "";
            try
            {
                // Redirects are followed here so that each response's cookies are kept.
                for (int hops = 0; uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps; hops++)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    string sent = string.Join("; ", CookieManager.Match(uri).Select(c => c.Name + "=" + c.Value));
                    if (sent != "") request.Headers.Add("Cookie", sent);
                    using (var response = await Http.SendAsync(request))
                    {
                        IEnumerable<string> cookies;
                        if (response.Headers.TryGetValues("Set-Cookie", out cookies)) foreach (string cookie in cookies) CookieManager.Keep(uri, cookie);
                        completed.HttpStatusCode = (int)response.StatusCode;
                        completed.IsSuccess = completed.HttpStatusCode < 400;
                        if (response.Headers.Location == null || completed.HttpStatusCode / 100 != 3 || hops == 20)
                        {
                            html = await response.Content.ReadAsStringAsync();
                            break;
                        }
                        uri = new Uri(uri, response.Headers.Location);
                    }
                }
            }
            catch (Exception ex)
            {
                var socket = ex.GetBaseException() as SocketException;
                completed.IsSuccess = false;
                completed.WebErrorStatus = socket == null ? CoreWebView2WebErrorStatus.Unknown : socket.SocketErrorCode == SocketError.HostNotFound ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.CannotConnect;
                html = completed.WebErrorStatus.ToString();
            }
            if (entry < 0)
            {
                history.RemoveRange(Entry + 1, history.Count - Entry - 1);
                history.Add(uri.AbsoluteUri);
                entry = history.Count - 1;
            }
            Entry = entry;
            bool changed = Source != uri;
            Source = uri;
            view.Show(uri, html);
            if (changed && SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            if (NavigationCompleted != null) NavigationCompleted(this, completed);
        }

        // localStorage is the current page origin's.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            string file = Path.Combine(folder, "localStorage.json");
            var engine = new Engine()
                .SetValue("origin", Source == null ? "" : Source.GetLeftPart(UriPartial.Authority))
                .SetValue("stored", File.Exists(file) ? File.ReadAllText(file) : "{}")
                .SetValue("save", new Action<string>(text => File.WriteAllText(file, text)));
            engine.Execute("var localStorage = (function (all) { var own = all[origin] || (all[origin] = {}); return {" +
                " getItem: function (key) { return own.hasOwnProperty(key) ? own[key] : null; }," +
                " setItem: function (key, value) { own[key] = String(value); save(JSON.stringify(all)); } }; })(JSON.parse(stored));");
            var json = engine.SetValue("result", engine.Evaluate(javaScript)).Evaluate("JSON.stringify(result)");
            return Task.FromResult(json.IsString() ? json.AsString() : "null");
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    // The profile's cookies; those with an expiry date are kept in its cookies.txt.
    public class CoreWebView2CookieManager
    {
        private readonly string file;
        private readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

        internal CoreWebView2CookieManager(string folder)
        {
            file = Path.Combine(folder, "cookies.txt");
            if (!File.Exists(file)) return;
            foreach (string[] field in File.ReadAllLines(file).Select(line => line.Split('\t')))
                cookies.Add(new CoreWebView2Cookie { Name = field[0], Value = field[1], Domain = field[2], Path = field[3], Expires = new DateTime(long.Parse(field[4]), DateTimeKind.Utc), IsSecure = field[5] == "True" });
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) { return Task.FromResult(Match(new Uri(uri))); }

        public CoreWebView2Cookie CreateCookie(string name, string cookieValue, string Domain, string Path) { return new CoreWebView2Cookie { Name = name, Value = cookieValue, Domain = Domain, Path = Path }; }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            cookies.Add(cookie);
            File.WriteAllLines(file, cookies.Where(c => c.Expires > DateTime.UtcNow).Select(c =>
                string.Join("\t", c.Name, c.Value, c.Domain, c.Path, c.Expires.ToUniversalTime().Ticks, c.IsSecure)));
        }

        // The unexpired cookies for uri's host, path and scheme; a session cookie has no Expires.
        internal List<CoreWebView2Cookie> Match(Uri uri)
        {
            return cookies.FindAll(c => (uri.Host == c.Domain || uri.Host.EndsWith("." + c.Domain)) && uri.AbsolutePath.StartsWith(c.Path) &&
                (!c.IsSecure || uri.Scheme == Uri.UriSchemeHttps) && (c.Expires == DateTime.MinValue || c.Expires > DateTime.UtcNow));
        }

        // Adds or replaces the cookie of a Set-Cookie header that uri answered with.
        internal void Keep(Uri uri, string header)
        {
            string[] parts = header.Split(';');
            int equals = parts[0].IndexOf('=');
            if (equals <= 0) return;
            var cookie = CreateCookie(parts[0].Substring(0, equals).Trim(), parts[0].Substring(equals + 1).Trim(), uri.Host, uri.AbsolutePath.Substring(0, Math.Max(1, uri.AbsolutePath.LastIndexOf('/'))));
            foreach (string[] pair in parts.Skip(1).Select(part => part.Split(new[] { '=' }, 2)))
            {
                string value = pair.Length > 1 ? pair[1].Trim() : "";
                DateTime expires;
                int seconds;
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    case "domain": cookie.Domain = value.TrimStart('.'); break;
                    case "path": cookie.Path = value; break;
                    case "secure": cookie.IsSecure = true; break;
                    case "max-age": if (int.TryParse(value, out seconds)) cookie.Expires = DateTime.UtcNow.AddSeconds(seconds); break;
                    case "expires":
                        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out expires)) cookie.Expires = expires;
                        break;
                }
            }
            AddOrUpdateCookie(cookie);
        }
    }

    public class CoreWebView2Cookie
    {
        internal string Domain, Path;
        public string Name { get; internal set; }
        public string Value { get; set; }
        public DateTime Expires { get; set; }
        public bool IsSecure { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    // The package's values of the errors that the stand-in reports.
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CannotConnect = 12,
        HostNameNotResolved = 13
    }
}
