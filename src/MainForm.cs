/*
 * Hosts the bundled web interface in a WebView2 and serves it entirely from memory under a virtual
 * host prefix. The constructor unpacks the embedded zip into a path-keyed dictionary and hands it
 * to Guncelleyici. OnLoad then creates the WebView2 environment, installs the request, navigation,
 * popup and permission handlers, and navigates to the start page. OnWebResourceRequested answers
 * static files and three control paths: __sorgu opens or refocuses a single SorguForm, __surum
 * returns version JSON, and a POST to __guncelle starts an update. Results from SorguForm and
 * update notices flow back to the page as calls to optional window functions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GumrukTakip
{
    // Ana pencere: gömülü web arayüzünü sanal host adresinden sunar, Beyanname Sorgulama
    // iletişimini (__sorgu) ve güncelleme denetimini yürütür.
    class MainForm : Form
    {
        /// <summary>
        /// Every request under this prefix is answered by OnWebResourceRequested and never reaches
        /// the network; IsAppUrl uses the same prefix to tell in-app URLs from external ones.
        /// </summary>
        private const string BASE = "https://gumruktakip.example/";
        /// <summary>
        /// Popup URLs starting with this prefix open the in-app SorguForm instead of a browser
        /// window.
        /// </summary>
        private const string BEYANNAME_ANA = "https://uygulama.gtb.gov.tr/BeyannameSorgulama/";

        private readonly WebView2 web = new WebView2();
        private CoreWebView2Environment env;
        /// <summary>
        /// Keys are "/"-prefixed, forward-slash paths matched case-insensitively, so "/CSS/a.css"
        /// and "/css/a.css" are the same entry.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer guncellemeZamanlayici = new Timer();
        /// <summary>
        /// Only one query window is kept; ShowSorgu creates a new one once this is null or
        /// disposed.
        /// </summary>
        private SorguForm sorgu;

        public MainForm()
        {
            Text = "Gümrük Takip — Örnek Yazılım";
            Icon = Program.AppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1360, 860);
            MinimumSize = new Size(420, 500);
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(15, 23, 42);

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(15, 23, 42);
            Controls.Add(web);

            // The files must be loaded before Guncelleyici.Baslat receives the dictionary.
            // WebView2 setup waits for Load because it is asynchronous and needs a window handle.
            LoadWebFiles(Program.ReadResource("web.zip"), files);
            Guncelleyici.Baslat(files);
            Guncelleyici.Bildir = SayfayaBildir;
            Load += OnLoad;
        }

        /// <summary>
        /// Directory entries, whose names end in "/", are skipped. Backslashes become slashes, so
        /// "css\site.css" is stored as "/css/site.css". A later entry with the same key overwrites
        /// an earlier one.
        /// </summary>
        internal static void LoadWebFiles(byte[] zip, Dictionary<string, byte[]> files)
        {
            // Takip web arayüzü
            using (var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                foreach (var e in z.Entries)
                    if (!e.FullName.EndsWith("/"))
                        using (var s = e.Open())
                        using (var m = new MemoryStream())
                        {
                            s.CopyTo(m);
                            files["/" + e.FullName.Replace('\\', '/')] = m.ToArray();
                        }
        }

        // Güncelleme bilgisini sayfaya ileten betik çağrısı; her durumda sessizce geçer (sayfa o an açık olmayabilir).
        private void SayfayaBildir(string json)
        {
            try
            {
                // BeginInvoke moves the script call onto the UI thread that owns the WebView2, and
                // it throws if no handle exists yet or the form is disposed, hence this check.
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // CoreWebView2 stays null until EnsureCoreWebView2Async in OnLoad has
                        // finished.
                        if (web.CoreWebView2 != null)
                            web.CoreWebView2.ExecuteScriptAsync("window.__gumrukGuncelleme && window.__gumrukGuncelleme(" + json + ");");
                    }
                    catch { }
                }));
            }
            catch { }
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                var opts = new CoreWebView2EnvironmentOptions(null, null, null, false);
                opts.Language = "tr-TR";
                // Browser profile data lives in a WebView2Data folder under Program.DataDir.
                env = await CoreWebView2Environment.CreateAsync(null,
                    System.IO.Path.Combine(Program.DataDir, "WebView2Data"), opts);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(
                    "Bu bilgisayarda Microsoft Edge WebView2 bileşeni bulunamadı.\n\n" +
                    "Windows 10/11'de genellikle hazır gelir. \"Tamam\"a basınca Microsoft'un indirme sayfası açılır; kurduktan sonra programı yeniden başlatın.",
                    "Gümrük Takip — Örnek Yazılım", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    Program.OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
                // The window closes after either dialog because nothing can be shown without the
                // runtime.
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Uygulama penceresi açılamadı:\n" + ex.Message, "Gümrük Takip — Örnek Yazılım", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false; // kullanıcının üzerinde oynamasın
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true; // Ctrl +/-/0 yakınlaştırma
            // Without this filter, WebResourceRequested would not fire for the virtual host and
            // its requests would go to the network.
            core.AddWebResourceRequestedFilter(BASE + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.NewWindowRequested += OnNewWindowRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.PermissionRequested += OnPermissionRequested;
            // Keeps the window title fixed whatever title the page sets.
            core.DocumentTitleChanged += delegate { Text = "Gümrük Takip — Örnek Yazılım"; };

            // Sayfa masaüstünde çalıştığını anlayabilsin diye masaüstü bilgisi.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.GUMRUK_DESKTOP = true; window.GUMRUK_DESKTOP_SURUM_AD = '" + Surum.Ad + "';");

            // The startup script is registered before this navigation so index.html already sees
            // GUMRUK_DESKTOP when its document is created.
            core.Navigate(BASE + "index.html");

            // İlk denetim kısa tutuldu; ardından 3 saatte bir.
            guncellemeZamanlayici.Interval = 15000;
            // The first tick comes after 15,000 ms. Each tick sets the interval to 3×60×60×1000 =
            // 10,800,000 ms before calling Kontrol, so later checks run three hours apart.
            guncellemeZamanlayici.Tick += delegate { guncellemeZamanlayici.Interval = 3 * 60 * 60 * 1000; Guncelleyici.Kontrol(); };
            guncellemeZamanlayici.Start();
        }

        private static bool IsAppUrl(string uri)
        {
            return uri.StartsWith(BASE, StringComparison.OrdinalIgnoreCase);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // App, blob, data and about:blank navigations continue inside the view. Everything
            // else is cancelled. Of those, http, https and mailto open externally and other
            // schemes are dropped.
            if (IsAppUrl(e.Uri) || e.Uri.StartsWith("blob:") || e.Uri.StartsWith("data:") || e.Uri == "about:blank") return;
            e.Cancel = true;
            if (e.Uri.StartsWith("http://") || e.Uri.StartsWith("https://") || e.Uri.StartsWith("mailto:"))
                Program.OpenExternal(e.Uri);
        }

        // window.open vb. popup'ların tamamı; Beyanname Sorgulama uygulamanın kendi penceresinde açılır.
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // A null popup URI is treated as an empty string so the prefix checks below cannot
            // throw.
            var uri = e.Uri ?? "";
            if (uri.StartsWith(BEYANNAME_ANA, StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                ShowSorgu(null);
                return;
            }
            // Non-web popups and popups for the app's own host are left unhandled, so WebView2's
            // default popup behaviour applies.
            if (uri.StartsWith("http://") || uri.StartsWith("https://"))
                if (!IsAppUrl(uri))
                {
                    e.Handled = true;
                    Program.OpenExternal(uri);
                }
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only notifications, clipboard read and camera are granted, and only for the app
            // host. Other requests keep their default state.
            if (IsAppUrl(e.Uri))
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                    e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
                    e.PermissionKind == CoreWebView2PermissionKind.Camera)
                    e.State = CoreWebView2PermissionState.Allow;
        }

        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri u;
            // An unparsable URI gets no Response, so the request proceeds without an answer from
            // here.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u)) return;
            var path = Uri.UnescapeDataString(u.AbsolutePath);
            if (path == "/") path = "/index.html";

            if (path == "/__sorgu")
            {
                string no = "";
                // The last "no=" parameter wins. "+" is turned into a space before unescaping, so
                // "?no=12+AB%2B3" gives "12 AB+3".
                foreach (var q in u.Query.TrimStart('?').Split(new[] { '&' }))
                    if (q.StartsWith("no=")) no = Uri.UnescapeDataString(q.Substring(3).Replace('+', ' '));
                // The reply reports only whether filling was attempted, as decided by ShowSorgu,
                // not whether the page accepted the number.
                bool dolduruldu = ShowSorgu(no.Trim());
                e.Response = Respond(200, "OK", "application/json; charset=utf-8",
                    Encoding.UTF8.GetBytes(dolduruldu ? "{\"filled\":true}" : "{\"filled\":false}"));
                return;
            }
            if (path == "/__surum")
            {
                e.Response = Respond(200, "OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Guncelleyici.SurumJson()));
                return;
            }
            if (path == "/__guncelle")
            {
                // Only POST starts an update. Any other method still receives the same ok reply.
                if (string.Equals(e.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
                    Guncelleyici.ExeGuncelle(this);
                e.Response = Respond(200, "OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                return;
            }

            // This flag is true only for the top-level document load of index.html, not for
            // fetches of that same file.
            bool mainDoc = e.ResourceContext == CoreWebView2WebResourceContext.Document && path == "/index.html";
            var data = Guncelleyici.Oku(path.TrimStart('/'), mainDoc);
            if (data != null)
                e.Response = Respond(200, "OK", ContentType(path), data);
            else
                e.Response = Respond(404, "Not Found", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bulunamadı"));
        }

        private CoreWebView2WebResourceResponse Respond(int status, string reason, string type, byte[] body)
        {
            // Needs env, which OnLoad sets before any request can arrive. no-cache makes the
            // browser revalidate each served file.
            return env.CreateWebResourceResponse(new MemoryStream(body), status, reason,
                "Content-Type: " + type + "\r\nCache-Control: no-cache");
        }

        private static string ContentType(string path)
        {
            // The extension is lower-cased, so "/logo.PNG" is served as image/png. Unknown or
            // missing extensions fall back to application/octet-stream.
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".ico": return "image/x-icon";
                case ".svg": return "image/svg+xml";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }

        // Sorgulama penceresini açar/odaklar; no verilirse numarayı sayfaya doldurtur.
        private bool ShowSorgu(string no)
        {
            // The fill script is read again on every call and may be null, in which case no number
            // is filled.
            var fill = Guncelleyici.Oku("sorgu_fill.js", false);
            string fillScript = fill != null ? Encoding.UTF8.GetString(fill) : null;
            if (sorgu == null || sorgu.IsDisposed)
            {
                sorgu = new SorguForm(env, fillScript, DeliverSorguResult);
                sorgu.Show(this);
            }
            // For a new window, Query only stores the number because the form is not ready yet.
            // OnLoad's navigation later fills it when it completes.
            sorgu.Query(no);
            if (sorgu.WindowState == FormWindowState.Minimized) sorgu.WindowState = FormWindowState.Normal;
            sorgu.Activate();
            // True only when both a number and a fill script exist.
            return !string.IsNullOrEmpty(no) && !string.IsNullOrEmpty(fillScript);
        }

        private void DeliverSorguResult(string json)
        {
            // The json comes from ExecuteScriptAsync and is already serialized JSON, so it is
            // inserted directly as the argument literal.
            if (web.CoreWebView2 == null || string.IsNullOrEmpty(json)) return;
            try { web.CoreWebView2.ExecuteScriptAsync("window.__gumrukSorguSonuc && window.__gumrukSorguSonuc(" + json + ");"); }
            catch { }
        }
    }
}
