/*
 * Serves the UI's web files from an in-memory dictionary, checks a remote surum.json in the
 * background and replaces the running executable. Kontrol records a newer version in yeni and
 * stages the files of its web.zip in bekleyen. Oku swaps those files in only when the main
 * document is requested, so a page already loaded keeps reading one set of files. SurumJson and
 * Hata reach the page through Bildir, and ExeGuncelle acts only after Kontrol has found a newer
 * version. The shared fields are read and written under kilit, since Kontrol runs on a pool
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GumrukTakip
{
    // Güncelleme: yeni sürümü denetler, yeni web dosyalarını hazırda tutar, programın kendisini yeniler.
    static class Guncelleyici
    {
        // surum.json, web.zip ve GumrukTakip.exe bu adresten okunur; GUMRUKTAKIP_GUNCELLEME başka bir adres verebilir.
        private const string ADRES = "https://gumruktakip.example/guncelleme/";

        // Denetimin bulduğu (ya da güncellemenin hatası) sayfaya bununla iletilir.
        public static Action<string> Bildir;

        private static readonly object kilit = new object();
        private static Dictionary<string, byte[]> dosyalar;
        private static Dictionary<string, byte[]> bekleyen;
        /// <summary>
        /// Code of the version whose web.zip is staged. It stays set after Oku applies the files,
        /// so later checks for the same code do not download the archive again.
        /// </summary>
        private static int bekleyenKod;
        /// <summary>
        /// Null until a newer version is seen, then its kod and ad. SurumJson sends it as "yeni",
        /// and ExeGuncelle does nothing while it is null.
        /// </summary>
        private static Dictionary<string, object> yeni;

        public static void Baslat(Dictionary<string, byte[]> files)
        {
            // The caller's dictionary itself is kept, and Oku later clears and refills it. Oku
            // throws NullReferenceException if this has not run.
            dosyalar = files;
        }

        private static string Adres()
        {
            var adres = Environment.GetEnvironmentVariable("GUMRUKTAKIP_GUNCELLEME");
            return string.IsNullOrEmpty(adres) ? ADRES : adres;
        }

        // Web dosyası; ana sayfa yüklenirken bekleyen yeni dosyalar önce yerine konur.
        public static byte[] Oku(string path, bool mainDoc)
        {
            lock (kilit)
            {
                if (mainDoc && bekleyen != null)
                {
                    dosyalar.Clear();
                    foreach (var d in bekleyen) dosyalar[d.Key] = d.Value;
                    bekleyen = null;
                }
                byte[] data;
                // Keys carry a leading slash: Oku("index.html", …) looks up "/index.html", and an
                // unknown path gives null.
                return dosyalar.TryGetValue("/" + path, out data) ? data : null;
            }
        }

        public static string SurumJson()
        {
            lock (kilit)
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "kod", Surum.Kod }, { "ad", Surum.Ad }, { "yeni", yeni }
                });
        }

        // Arka planda surum.json'a bakar; daha yeni sürüm varsa web dosyalarını indirip sayfaya bildirir.
        public static void Kontrol()
        {
            var adres = Adres();
            Task.Run(() =>
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        var surum = (Dictionary<string, object>)new JavaScriptSerializer()
                            .DeserializeObject(wc.DownloadString(adres + "surum.json"));
                        int kod = Convert.ToInt32(surum["kod"]);
                        // With Surum.Kod 12, a remote kod of 12 or less returns here without
                        // touching yeni or calling Bildir; a kod of 13 goes on.
                        if (kod <= Surum.Kod) return;
                        lock (kilit)
                            yeni = new Dictionary<string, object> { { "kod", kod }, { "ad", Convert.ToString(surum["ad"]) } };
                        if (kod != bekleyenKod)
                            try
                            {
                                // The files go into a fresh dictionary that is staged only after
                                // LoadWebFiles returns, so a failed or partial archive never
                                // replaces bekleyen.
                                var web = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                                MainForm.LoadWebFiles(wc.DownloadData(adres + "web.zip"), web);
                                lock (kilit)
                                {
                                    bekleyen = web;
                                    bekleyenKod = kod;
                                }
                            }
                            catch { } // web.zip olmayabilir; o sürümde web dosyası değişmemiştir.
                    }
                    // Runs on the pool thread, and also runs when web.zip failed, so handlers of
                    // Bildir must pass the text to the UI thread themselves.
                    Bildir?.Invoke(SurumJson());
                }
                catch { } // Ağ yok, dosya yok ya da bozuk: bir sonraki denetim yeniden dener.
            });
        }

        // Yeni programı "<exe>.yeni" olarak indirir, çalışan dosyayla yer değiştirip yeniden başlatır.
        public static void ExeGuncelle(Form owner)
        {
            lock (kilit)
                if (yeni == null) return;
            var adres = Adres();
            var exe = Application.ExecutablePath;
            Task.Run(() =>
            {
                try
                {
                    using (var wc = new WebClient())
                        wc.DownloadFile(adres + "GumrukTakip.exe", exe + ".yeni");
                    owner.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Clears the backup left by the previous update first, because
                            // File.Move fails when its destination exists; the first move then
                            // frees the path for the new file.
                            File.Delete(exe + ".eski");
                            File.Move(exe, exe + ".eski");
                            File.Move(exe + ".yeni", exe);
                            Process.Start(exe);
                            owner.Close();
                        }
                        catch (Exception ex) { Hata(ex); }
                    }));
                }
                catch (Exception ex) { Hata(ex); }
            });
        }

        private static void Hata(Exception ex)
        {
            // Errors reach the page as {"hata": message}, on the same channel as the version
            // reports.
            Bildir?.Invoke(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "hata", ex.Message } }));
        }
    }
}
