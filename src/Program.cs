/*
 * Starts the application: makes sure the per-user data folder exists, sets WinForms rendering
 * defaults and runs MainForm until it closes. Also provides helpers for the window icon, embedded
 * resources and opening links outside the program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GumrukTakip
{
    static class Program
    {
        // Kullanıcı verisi (WebView2 profili) bu klasörde durur.
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GumrukTakip");

        [STAThread]
        static void Main()
        {
            // CreateDirectory does nothing when the folder already exists, so each start can call
            // it.
            Directory.CreateDirectory(DataDir);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        // Pencere simgesi programın kendi dosyasından alınır.
        public static Icon AppIcon()
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        public static byte[] ReadResource(string name)
        {
            // The name must be the full manifest resource name. For an unknown name the stream is
            // null and CopyTo throws NullReferenceException.
            using (var s = typeof(Program).Assembly.GetManifestResourceStream(name))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // Adresi sistemin tarayıcısında (mailto: için e-posta programında) açar.
        public static void OpenExternal(string url)
        {
            try { Process.Start(url); }
            catch
            {
                // Mono, Linux'ta adresleri açmaz; orada xdg-open çağrılır.
                try { Process.Start("xdg-open", "\"" + url + "\""); }
                catch { }
            }
        }
    }
}
