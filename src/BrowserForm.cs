/*
 * A WinForms browser window that hosts a WebView2 page under a hidden toolbar holding an address
 * box and a start-page star. It runs in one of two modes, chosen by whether a smoke folder is
 * passed. In normal mode it opens full screen and shows the page. In smoke mode it stays invisible
 * and loads the start page once. It then checks that cookies, localStorage and the saved favorite
 * survive between runs, saves a picture of the toolbar, and writes a PASS or FAIL line to
 * result.txt before closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalviRel
{
    internal sealed class BrowserForm : Form
    {
        /// <summary>
        /// The web control is added before the toolbar and the hint. WinForms docks later-added
        /// controls first, so the Top toolbar and Bottom hint claim their edges and the Fill
        /// browser takes the space left over.
        /// </summary>
        private readonly WebView2 web = new WebView2();
        private readonly Panel toolbar = new Panel();
        private readonly TextBox address = new TextBox();
        private readonly Label hint = new Label();
        /// <summary>
        /// The start URL is fixed at construction and reused by SetToolbar when no page is loaded
        /// yet. The smoke check also compares it with the stored favorite.
        /// </summary>
        private readonly string startUrl;
        /// <summary>
        /// When non-null, this turns on smoke mode. It is used as the settings folder, the profile
        /// parent and the folder for the marker and result files.
        /// </summary>
        private readonly string smokeRoot;
        /// <summary>
        /// Smoke-mode watchdog: if the 30 s interval elapses before a result is written, it records
        /// a timeout FAIL.
        /// </summary>
        private readonly Timer timeout = new Timer();
        private readonly ToolTip tooltips = new ToolTip();
        private readonly BrowserIcon favorite = new BrowserIcon("star", "Сделать страницу стартовой");
        /// <summary>
        /// These fields hold the window's bounds and state from before full screen, so
        /// ToggleFullscreen can restore them.
        /// </summary>
        private bool fullscreen;
        private Rectangle normalBounds;
        private FormWindowState normalState;

        /// <summary>
        /// Settings live in the smoke folder during smoke runs, so test runs never touch the real
        /// favorite under Program.Data.
        /// </summary>
        private string SettingsFolder { get { return smokeRoot ?? Program.Data; } }

        public BrowserForm(string url, string smoke)
        {
            smokeRoot = smoke;
            // Only smoke mode reads the favorite here, falling back to url when none is stored. In
            // normal mode the given url is used unchanged.
            startUrl = smoke == null ? url : Program.ReadFavorite(smoke) ?? url;
            Text = "JalviRel";
            Icon = Program.Logo;
            ClientSize = new Size(1200, 800);
            MinimumSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;

            web.Dock = DockStyle.Fill;
            Controls.Add(web);

            toolbar.Height = 68;
            toolbar.Dock = DockStyle.Top;
            toolbar.BackColor = Color.White;
            toolbar.Visible = false;
            Controls.Add(toolbar);

            // The six columns hold back, reload, address, go, star and hide. Every button column
            // is 48 px wide, and the 100% column gives the address box all the remaining width.
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Padding = new Padding(12, 10, 12, 10),
                BackColor = Color.White
            };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            toolbar.Controls.Add(row);

            var back = new BrowserIcon("back", "Назад");
            back.Click += delegate { if (web.CanGoBack) web.GoBack(); };
            row.Controls.Add(back, 0, 0);
            tooltips.SetToolTip(back, "Назад");

            var reload = new BrowserIcon("reload", "Обновить страницу");
            reload.Click += delegate { web.Reload(); };
            row.Controls.Add(reload, 1, 0);
            tooltips.SetToolTip(reload, "Обновить страницу");

            var addressSurface = new AddressSurface { Dock = DockStyle.Fill, Margin = new Padding(8, 2, 8, 2) };
            row.Controls.Add(addressSurface, 2, 0);
            address.BorderStyle = BorderStyle.None;
            address.Font = new Font("Segoe UI", 11);
            address.BackColor = Color.FromArgb(241, 244, 249);
            address.ForeColor = Color.FromArgb(26, 37, 54);
            address.AccessibleName = "Адрес сайта";
            address.Dock = DockStyle.Fill;
            address.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // Enter navigates. SuppressKeyPress stops the key from reaching the single-line
                // box, which would otherwise beep.
                if (e.KeyCode == Keys.Return)
                {
                    OpenAddress();
                    e.SuppressKeyPress = true;
                }
            };
            addressSurface.Controls.Add(address);

            var go = new BrowserIcon("go", "Открыть адрес");
            go.Click += delegate { OpenAddress(); };
            row.Controls.Add(go, 3, 0);
            tooltips.SetToolTip(go, "Открыть адрес");

            favorite.Click += delegate { ToggleFavorite(); };
            row.Controls.Add(favorite, 4, 0);
            // This runs before any page exists, so the star starts disabled because Source is
            // still null.
            UpdateFavorite();

            var hide = new BrowserIcon("hide", "Свернуть адресную строку");
            hide.Click += delegate { SetToolbar(false); };
            row.Controls.Add(hide, 5, 0);
            tooltips.SetToolTip(hide, "Свернуть адресную строку · Esc");

            hint.Text = "Ctrl+L — адрес сайта    •    F11 — полный экран    •    Alt+F4 — закрыть";
            hint.Dock = DockStyle.Bottom;
            hint.Height = 38;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.BackColor = Color.FromArgb(242, 245, 250);
            Controls.Add(hint);
            // A smoke run must not flash a window: it is made transparent, kept off the taskbar
            // and minimized.
            if (smokeRoot != null) { Opacity = 0; ShowInTaskbar = false; WindowState = FormWindowState.Minimized; }
            Shown += async delegate
            {
                if (smokeRoot == null)
                {
                    // In normal mode the window goes full screen, and the shortcut hint hides
                    // itself after 7 s using a one-shot timer that stops and disposes itself.
                    ToggleFullscreen();
                    var tip = new Timer();
                    tip.Interval = 7000;
                    tip.Tick += delegate { hint.Visible = false; tip.Stop(); tip.Dispose(); };
                    tip.Start();
                }
                else
                {
                    // The smoke folder is created up front because the profile, the marker file
                    // and result.txt are all written under it.
                    Directory.CreateDirectory(smokeRoot);
                    timeout.Interval = 30000;
                    timeout.Tick += delegate { FinishSmoke("FAIL: navigation timed out"); };
                    timeout.Start();
                }
                try
                {
                    // The user-data folder keeps cookies and localStorage between launches. The
                    // smoke repeat run relies on this to find the values stored by the previous
                    // run.
                    string profile = smokeRoot == null ? Path.Combine(Program.Data, "Profile") : Path.Combine(smokeRoot, "Profile");
                    var environment = await CoreWebView2Environment.CreateAsync(null, profile);
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                    // The address box follows navigation only while the user is not typing in it,
                    // so edits in progress are not overwritten. The star's state is refreshed on
                    // every source change.
                    web.CoreWebView2.SourceChanged += delegate { if (!address.Focused) address.Text = web.Source.AbsoluteUri; UpdateFavorite(); };
                    web.CoreWebView2.NewWindowRequested += delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e)
                    {
                        // Popups never open a second window. A user-initiated request with an
                        // address that Normalize accepts is loaded in this view instead, and all
                        // other requests are dropped.
                        e.Handled = true;
                        if (e.IsUserInitiated && Program.Normalize(e.Uri) != null)
                            web.CoreWebView2.Navigate(e.Uri);
                    };
                    web.CoreWebView2.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs e)
                    {
                        Uri uri;
                        // Absolute URIs with any scheme other than http, https or about are
                        // cancelled. Strings that do not parse as absolute URIs are not cancelled
                        // here.
                        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) &&
                            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != "about")
                            e.Cancel = true;
                    };
                    web.CoreWebView2.ProcessFailed += delegate
                    {
                        if (smokeRoot != null) FinishSmoke("FAIL: WebView process stopped");
                        else MessageBox.Show(this, "Не удалось продолжить работу браузера. Закройте и откройте приложение снова.", "JalviRel");
                    };
                    // These keys reach this handler while focus is inside the page. Each action is
                    // deferred with BeginInvoke, so it runs after the key event has been handled.
                    web.KeyDown += delegate (object sender, KeyEventArgs e)
                    {
                        switch (e.KeyCode)
                        {
                            case Keys.F11:
                                e.Handled = true;
                                BeginInvoke(new Action(ToggleFullscreen));
                                break;
                            case Keys.L:
                                if ((Control.ModifierKeys & Keys.Control) != 0)
                                {
                                    e.Handled = true;
                                    BeginInvoke(new Action(delegate { SetToolbar(true); }));
                                }
                                break;
                            case Keys.Escape:
                                if (toolbar.Visible)
                                {
                                    e.Handled = true;
                                    BeginInvoke(new Action(delegate { SetToolbar(false); }));
                                }
                                break;
                        }
                    };
                    // Only smoke mode listens for completion. The handler detaches itself after
                    // the first navigation.
                    if (smokeRoot != null) web.CoreWebView2.NavigationCompleted += SmokeCompleted;
                    web.CoreWebView2.Navigate(startUrl);
                }
                catch (Exception ex)
                {
                    // A failed initialization is recorded in smoke mode or reported to the user,
                    // and either way the form then closes.
                    if (smokeRoot != null) FinishSmoke("FAIL: " + ex.GetType().Name + ": " + ex.Message);
                    else MessageBox.Show(this, "Не удалось запустить браузер. Установите Microsoft Edge WebView2 Runtime и повторите запуск.\n\n" + ex.Message,
                                "JalviRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                }
            };
            // Timers, tooltips and the browser are released when the form closes. Stopping the
            // timeout here keeps it from firing against a closed form.
            FormClosed += delegate { timeout.Stop(); timeout.Dispose(); tooltips.Dispose(); web.Dispose(); };
        }

        /// <summary>
        /// Smoke check. A first run, with no first-run.txt present, stores a localStorage item, a
        /// cookie and a marker, then saves the favorite. A repeat run first demands that all of
        /// these came back. Any exception becomes a FAIL line in result.txt.
        /// </summary>
        private async void SmokeCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The handler is detached first, so later navigations, such as redirects or pages the
            // check triggers, are never checked again.
            web.CoreWebView2.NavigationCompleted -= SmokeCompleted;
            try
            {
                // Both a network failure and any HTTP status of 400 or above fail the run; for
                // example, a 404 is written as "FAIL: … HTTP 404".
                if (!e.IsSuccess || e.HttpStatusCode >= 400)
                {
                    FinishSmoke("FAIL: " + e.WebErrorStatus + " HTTP " + e.HttpStatusCode);
                    return;
                }
                // ExecuteScriptAsync returns JSON, so a stored "ok" comes back with its quotes as
                // "\"ok\"", and a missing item comes back as "null".
                string stored = await web.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('jalvirel-build-smoke')");
                bool repeat = File.Exists(Path.Combine(smokeRoot, "first-run.txt"));
                if (repeat && stored != "\"ok\"") { FinishSmoke("FAIL: local storage not restored"); return; }
                var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync("https://portal.example/");
                if (repeat && !cookies.Exists(item => item.Name == "jalvirel_build_smoke" &&
                        item.Value == "ok")) { FinishSmoke("FAIL: persistent cookie not restored"); return; }
                await web.CoreWebView2.ExecuteScriptAsync("localStorage.setItem('jalvirel-build-smoke','ok')");
                var cookie = web.CoreWebView2.CookieManager.CreateCookie("jalvirel_build_smoke", "ok", "portal.example", "/");
                // An expiry makes the cookie persistent rather than session-only, so it can
                // survive into the next run's process.
                cookie.Expires = DateTime.UtcNow.AddDays(1);
                cookie.IsSecure = true;
                web.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
                File.WriteAllText(Path.Combine(smokeRoot, "first-run.txt"), "ok");
                // On a repeat run the constructor read the favorite into startUrl, so the stored
                // value must still equal it.
                if (repeat && Program.ReadFavorite(SettingsFolder) != startUrl)
                    throw new Exception("Favorite was not used at startup");
                string active = Program.Normalize(web.Source.AbsoluteUri);
                // If the current page is already the favorite, one toggle must clear it. The next
                // toggle then has to save it again, and the star must show as selected.
                if (Program.ReadFavorite(SettingsFolder) == active)
                {
                    ToggleFavorite();
                    if (Program.ReadFavorite(SettingsFolder) != null) throw new Exception("Favorite was not removed");
                }
                ToggleFavorite();
                if (Program.ReadFavorite(SettingsFolder) != active || !favorite.Selected)
                    throw new Exception("Favorite was not saved");
                // The form is still minimized and the toolbar hidden, so both are undone and
                // layout is forced before drawing, giving the bitmap real sizes.
                WindowState = FormWindowState.Normal;
                SetToolbar(true);
                PerformLayout();
                toolbar.PerformLayout();
                using (var bitmap = new Bitmap(toolbar.Width, toolbar.Height))
                {
                    toolbar.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(smokeRoot, "toolbar.png"));
                }
                SetToolbar(false);
                FinishSmoke("PASS: HTTP " + e.HttpStatusCode + "; " + web.Source.GetLeftPart(UriPartial.Path) + (repeat ? "; cookies, localStorage and favorite restored" : "; profile initialized; favorite saved"));
            }
            catch (Exception ex) { FinishSmoke("FAIL: " + ex.Message); }
        }

        private void FinishSmoke(string message)
        {
            // Several sources can finish a run: the timeout, a process failure and the completion
            // check. Once the form is disposed, later calls write nothing.
            if (IsDisposed) return;
            File.WriteAllText(Path.Combine(smokeRoot, "result.txt"), message);
            Close();
        }

        /// <summary>
        /// The star is enabled only when the current page normalizes to a usable address. It is
        /// selected when that address equals the stored favorite, and its accessible name and
        /// tooltip follow that state.
        /// </summary>
        private void UpdateFavorite()
        {
            string current = web.Source == null ? null : Program.Normalize(web.Source.AbsoluteUri);
            favorite.Enabled = current != null;
            favorite.Selected = current != null && current == Program.ReadFavorite(SettingsFolder);
            favorite.AccessibleName = favorite.Selected ? "Убрать стартовую страницу" : "Сделать страницу стартовой";
            tooltips.SetToolTip(favorite, favorite.AccessibleName);
            favorite.Invalidate();
        }

        private void ToggleFavorite()
        {
            if (web.Source == null) return;
            string value = Program.Normalize(web.Source.AbsoluteUri);
            if (value == null) return;
            try
            {
                // Toggle rule: writing null when the page already is the favorite clears it, and
                // writing the page otherwise replaces any older favorite.
                Program.WriteFavorite(SettingsFolder, value == Program.ReadFavorite(SettingsFolder) ? null : value);
                UpdateFavorite();
            }
            catch
            {
                // Smoke mode rethrows so SmokeCompleted can record the failure. Normal mode only
                // shows a message.
                if (smokeRoot != null) throw;
                MessageBox.Show(this, "Не удалось сохранить стартовую страницу.", "JalviRel");
            }
        }

        private void OpenAddress()
        {
            // Input that Normalize rejects with null is never navigated to, and the user is asked
            // for an HTTP or HTTPS address.
            string value = Program.Normalize(address.Text);
            if (value == null)
            {
                MessageBox.Show(this, "Введите адрес HTTP или HTTPS.", "JalviRel");
                return;
            }
            web.CoreWebView2.Navigate(value);
            // Focus moves back to the page after navigating, so page keys work without an extra
            // click.
            web.Focus();
        }

        private void SetToolbar(bool show)
        {
            toolbar.Visible = show;
            // Showing the toolbar fills the box with the current address, or startUrl before any
            // load, and selects it all so typing replaces it.
            if (show) { address.Text = web.Source == null ? startUrl : web.Source.AbsoluteUri; address.Focus(); address.SelectAll(); }
            else web.Focus();
        }

        private void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                normalBounds = Bounds;
                normalState = WindowState;
                // A maximized window does not take new Bounds directly, so the state is set to
                // Normal first. The borderless window then covers the whole screen it is on.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                fullscreen = true;
            }
            else
            {
                // The border comes back before the old bounds are restored. The saved state is
                // applied last, so a window that was maximized is maximized again.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = normalBounds;
                WindowState = normalState;
                fullscreen = false;
            }
        }
        /// <summary>
        /// The same shortcuts are handled here for when focus is in a WinForms control such as the
        /// address box. Escape is consumed only while the toolbar is shown.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F11) { ToggleFullscreen(); return true; }
            if (keyData == (Keys.Control | Keys.L)) { SetToolbar(true); return true; }
            if (keyData == Keys.Escape && toolbar.Visible) { SetToolbar(false); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
