/*
 * Drives a shown MainForm through the stub browser view to check how the form serves its embedded
 * web UI, opens and fills the customs query window, routes links and popups, answers permission
 * prompts and takes updates. Each test gets its own form from the field initializer and disposes
 * it afterwards. Page requests are replayed by navigating under BASE and catching the response
 * that MainForm's handler sets during the synchronous stub navigation. Events that only the
 * browser raises are fired through reflection on the stub's event fields.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace GumrukTakip.Tests
{
    // WinForms under Mono wants one thread, so every test that opens a form stays in this class.
    public class PencereTestleri : IDisposable
    {
        private const string BASE = "https://gumruktakip.example/";
        private const string SORGU_ADRESI = "https://uygulama.gtb.gov.tr/BeyannameSorgulama/";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh form at its
        /// start page.
        /// </summary>
        private readonly MainForm form = new MainForm();

        public PencereTestleri()
        {
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private CoreWebView2 Core
        {
            get { return ((WebView2)form.Controls[0]).CoreWebView2; }
        }

        // Plays the page's request and returns the response MainForm gave.
        private CoreWebView2WebResourceResponse Iste(string yol)
        {
            CoreWebView2WebResourceResponse yanit = null;
            // The handler is attached for this one navigation only; yanit stays null when the path
            // falls under no request filter that MainForm added.
            EventHandler<CoreWebView2WebResourceRequestedEventArgs> h = (s, e) => yanit = e.Response;
            Core.WebResourceRequested += h;
            Core.Navigate(BASE + yol);
            Core.WebResourceRequested -= h;
            return yanit;
        }

        private static string Govde(CoreWebView2WebResourceResponse yanit)
        {
            return new StreamReader(yanit.Content, Encoding.UTF8).ReadToEnd();
        }

        // Raises an event of the view as the browser would (popups, permission prompts).
        private void Yayinla<T>(string olay, T args)
        {
            // A field-like event is backed by a private field of the same name. If nothing has
            // subscribed, that field is null and this call throws.
            var d = (EventHandler<T>)typeof(CoreWebView2).GetField(olay, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Core);
            d(Core, args);
        }

        [Fact]
        public void Baslangic_ArayuzSanalAdrestenBellektenSunulur()
        {
            Assert.Equal(BASE + "index.html", ((WebView2)form.Controls[0]).Source.AbsoluteUri);
            // An empty path asks for BASE itself, which MainForm serves as the HTML index page.
            var yanit = Iste("");
            Assert.Equal(200, yanit.StatusCode);
            Assert.Equal("text/html; charset=utf-8", yanit.Headers.GetHeader("Content-Type"));
            Assert.Contains("__gumrukSorguSonuc", Govde(yanit));
        }

        [Fact]
        public void WebDosyalari_BuyukKucukHarfIcerikTuruVeBulunamayan()
        {
            Assert.Equal(Govde(Iste("index.html")), Govde(Iste("INDEX.HTML")));
            Assert.Equal("text/javascript; charset=utf-8", Iste("sorgu_fill.js").Headers.GetHeader("Content-Type"));

            var yok = Iste("yok.png");
            Assert.Equal(404, yok.StatusCode);
            Assert.Equal("text/plain; charset=utf-8", yok.Headers.GetHeader("Content-Type"));
            Assert.Equal("Bulunamadı", Govde(yok));
        }

        [Fact]
        public void Sorgu_PencereAcilirNumaraDoldurulurPopupAyniPencereyeGider()
        {
            Assert.Equal("{\"filled\":true}", Govde(Iste("__sorgu?no=25341300EX000123")));
            var sorgu = Assert.Single(form.OwnedForms.OfType<SorguForm>());
            Assert.Equal(SORGU_ADRESI, ((WebView2)sorgu.Controls[0]).Source.AbsoluteUri);

            // Without a number, the query window that is already open is reused, and the answer is
            // filled:false.
            Assert.Equal("{\"filled\":false}", Govde(Iste("__sorgu")));
            Assert.Same(sorgu, Assert.Single(form.OwnedForms.OfType<SorguForm>()));

            sorgu.Close();
            var popup = new CoreWebView2NewWindowRequestedEventArgs { Uri = SORGU_ADRESI + "Sorgula" };
            // After the query window has been closed, a popup for the query site is handled by
            // opening a new SorguForm in place of the disposed one.
            Yayinla("NewWindowRequested", popup);
            Assert.True(popup.Handled);
            Assert.NotSame(sorgu, Assert.Single(form.OwnedForms.OfType<SorguForm>(), f => !f.IsDisposed));
        }

        [Fact]
        public void SorguNumarasi_ArtiBoslukturSonNoGecerlidir()
        {
            // In a query string "+" decodes to a space, so the number is blank. With "no=5&no=",
            // the last value, which is empty, is the one that counts.
            Assert.Equal("{\"filled\":false}", Govde(Iste("__sorgu?no=+")));
            Assert.Equal("{\"filled\":false}", Govde(Iste("__sorgu?no=5&no=")));
        }

        [Fact]
        public void SorguNumarasi_BetikDizgesineKacirilir()
        {
            using (var sorgu = new SorguForm(null, null, null))
            {
                sorgu.Query("12\"3\\4\r\n");
                var literal = typeof(SorguForm).GetMethod("NoLiteral", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sorgu, null);
                // Trace: 12"3\4 followed by CR LF gives the script literal "12\"3\\4". The quote
                // and backslash are escaped and the trailing line break is dropped.
                Assert.Equal("\"12\\\"3\\\\4\"", literal);
            }
        }

        [Fact]
        public void Surum_SurumJsonIleYanitlanir()
        {
            var govde = Govde(Iste("__surum"));
            // Only the prefix is fixed, because yeni is static and may already hold a version from
            // the update test.
            Assert.StartsWith("{\"kod\":12,\"ad\":\"1.9.3\"", govde);
            Assert.Equal(Guncelleyici.SurumJson(), govde);
        }

        [Fact]
        public void Baglantilar_SistemTarayicisindaAcilirDigerSemalarDusulur()
        {
            // A stand-in xdg-open on PATH records what the system would open.
            var klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var kayit = Path.Combine(klasor, "acilan");
            // The fake xdg-open appends its first argument to kayit, and putting its folder first
            // on PATH lets OpenExternal's fallback find it. The chmod call and the ':' separator
            // need a Unix system.
            File.WriteAllText(Path.Combine(klasor, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + kayit + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + klasor + "/xdg-open").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", klasor + ":" + path);
            try
            {
                CoreWebView2NavigationStartingEventArgs son = null;
                Core.NavigationStarting += (s, e) => son = e;
                foreach (var adres in new[] { "https://example.org/a", "mailto:bilgi@example.org", "ftp://example.org/" })
                {
                    Core.Navigate(adres);
                    // External http, mailto and ftp navigations are all cancelled in the view,
                    // though only the first two reach the system opener.
                    Assert.True(son.Cancel);
                }
                Core.Navigate(BASE + "index.html");
                Assert.False(son.Cancel);

                var disari = new CoreWebView2NewWindowRequestedEventArgs { Uri = "https://example.org/p" };
                Yayinla("NewWindowRequested", disari);
                Assert.True(disari.Handled);
                var icerde = new CoreWebView2NewWindowRequestedEventArgs { Uri = BASE + "yazdir.html" };
                Yayinla("NewWindowRequested", icerde);
                // A popup inside the app is left unhandled, so the view opens it itself.
                Assert.False(icerde.Handled);

                var beklenen = new[] { "https://example.org/a", "https://example.org/p", "mailto:bilgi@example.org" };
                // The opener runs as separate processes, so this waits up to 50 × 100 ms for three
                // lines, then 200 ms more so that an extra, wrongly opened line would show.
                // Sorting removes any dependence on the order in which they finish.
                for (int i = 0; i < 50 && (!File.Exists(kayit) || File.ReadAllLines(kayit).Length < 3); i++) Thread.Sleep(100);
                Thread.Sleep(200);
                Assert.Equal(beklenen, File.ReadAllLines(kayit).OrderBy(x => x, StringComparer.Ordinal));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void Izinler_YalnizUygulamaAdresineVerilir()
        {
            var kamera = new CoreWebView2PermissionRequestedEventArgs { Uri = BASE + "index.html", PermissionKind = CoreWebView2PermissionKind.Camera };
            var konum = new CoreWebView2PermissionRequestedEventArgs { Uri = BASE + "index.html", PermissionKind = CoreWebView2PermissionKind.Geolocation };
            var yabanci = new CoreWebView2PermissionRequestedEventArgs { Uri = "https://example.org/", PermissionKind = CoreWebView2PermissionKind.Notifications };
            foreach (var istek in new[] { kamera, konum, yabanci }) Yayinla("PermissionRequested", istek);
            // Only the camera request from the app's own address is allowed; geolocation from the
            // app and a foreign site's notifications stay Default.
            Assert.Equal(CoreWebView2PermissionState.Allow, kamera.State);
            Assert.Equal(CoreWebView2PermissionState.Default, konum.State);
            Assert.Equal(CoreWebView2PermissionState.Default, yabanci.State);
        }

        [Fact]
        public void Guncelleme_YeniSurumBildirilirWebDosyalariAnaSayfaIleGecer()
        {
            var klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            using (var zip = new ZipArchive(File.Create(Path.Combine(klasor, "web.zip")), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("index.html").Open()))
                w.Write("yeni arayüz");
            var bildirimler = new BlockingCollection<string>();
            Guncelleyici.Bildir = bildirimler.Add;
            // WebClient reads file: URIs, so the local folder serves as the update address.
            Environment.SetEnvironmentVariable("GUMRUKTAKIP_GUNCELLEME", new Uri(klasor + "/").AbsoluteUri);
            try
            {
                string json;
                File.WriteAllText(Path.Combine(klasor, "surum.json"), "{\"kod\":12,\"ad\":\"1.9.3\"}");
                Guncelleyici.Kontrol();
                // A kod equal to the program's own, 12, gives no notification within 2 s, and yeni
                // stays null.
                Assert.False(bildirimler.TryTake(out json, 2000));
                Assert.EndsWith("\"yeni\":null}", Guncelleyici.SurumJson());

                File.WriteAllText(Path.Combine(klasor, "surum.json"), "{\"kod\":13,\"ad\":\"1.9.4\"}");
                Guncelleyici.Kontrol();
                Assert.True(bildirimler.TryTake(out json, 10000));
                // A kod of 13 is newer: the notification carries the current version and the new
                // one, and web.zip is staged.
                Assert.Equal("{\"kod\":12,\"ad\":\"1.9.3\",\"yeni\":{\"kod\":13,\"ad\":\"1.9.4\"}}", json);
                // Order matters here: a read that is not for the main document still gets the old
                // file, and only then does the main-document read apply the staged set.
                Assert.NotEqual("yeni arayüz", Encoding.UTF8.GetString(Guncelleyici.Oku("index.html", false)));
                Assert.Equal("yeni arayüz", Encoding.UTF8.GetString(Guncelleyici.Oku("index.html", true)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GUMRUKTAKIP_GUNCELLEME", null);
            }
        }
    }
}
