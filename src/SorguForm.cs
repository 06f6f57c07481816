/*
 * Shows the remote declaration query page in a second WebView2 that shares the main window's
 * environment. A pending number is kept and typed into the page by a supplied fill script after
 * each completed navigation. The same event runs a reader script, and any non-null result goes to
 * the onResult callback. Query may be called before initialisation. It then only stores the
 * number, which OnLoad's first navigation uses.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GumrukTakip
{
    // Beyanname Sorgulama penceresi: Gümrük'ün kendi sorgulama sayfası. Numara betikle doldurulur;
    // kullanıcı güvenlik kodunu elle yazıp butona basar, sonuç uygulamaya teslim edilir.
    class SorguForm : Form
    {
        private readonly WebView2 web = new WebView2();
        private readonly CoreWebView2Environment env;
        private readonly string fillScript;
        private readonly Action<string> onResult;
        /// <summary>
        /// Returns null while the status label is empty. Otherwise it returns number, status and
        /// output serial. __NO__ is replaced by the quoted pending number, used when the input box
        /// is empty.
        /// </summary>
        private const string ResultScript = @"(function(){var d=document.getElementById('lblBeyannameDurum');var t=d?(d.innerText||d.textContent||'').trim():'';if(!t)return null;var n=document.getElementById('txtBeyannameNo');var c=document.getElementById('lblCiktiSeriNo');return {no:(n&&n.value)||__NO__,durum:t,cikti:c?(c.innerText||'').trim():''};})()";
        private const string SorguAdresi = "https://uygulama.gtb.gov.tr/BeyannameSorgulama/";
        /// <summary>
        /// Stays set after filling, so every later navigation fills the same number again.
        /// </summary>
        private string pendingNo;
        private bool ready;

        public SorguForm(CoreWebView2Environment env, string fillScript, Action<string> onResult)
        {
            this.env = env;
            this.fillScript = fillScript;
            this.onResult = onResult;
            Text = "Beyanname Sorgulama — güvenlik kodunu yazıp Sorgula'ya basın; sonuç Gümrük Takip'e kaydedilir";
            Icon = Program.AppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(1100, 820);
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            Load += OnLoad;
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            try { await web.EnsureCoreWebView2Async(env); }
            catch (Exception ex)
            {
                MessageBox.Show("Sorgulama sayfası açılamadı:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Both steps run after every navigation, including the postback that shows a result,
            // which is when ReadResult finds a status.
            web.CoreWebView2.NavigationCompleted += delegate { Fill(); ReadResult(); };
            web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a)
            {
                // Popups are loaded into this same view instead of opening new windows.
                a.Handled = true;
                web.CoreWebView2.Navigate(a.Uri);
            };
            ready = true;
            web.CoreWebView2.Navigate(SorguAdresi);
        }

        // Uygulamadan hedefli açılış: sorgu sayfası açıksa numarayı doldurur, değilse sayfayı yükler.
        public void Query(string no)
        {
            // An empty number keeps the earlier pending one.
            if (!string.IsNullOrEmpty(no)) pendingNo = no;
            if (!ready) return;
            if (web.Source != null && web.Source.AbsoluteUri.StartsWith(
                SorguAdresi, StringComparison.OrdinalIgnoreCase))
                Fill();
            else
                web.CoreWebView2.Navigate(SorguAdresi);
        }

        // Bekleyen numarayı JavaScript dizgesi olarak verir.
        private string NoLiteral()
        {
            // Escapes backslashes and quotes and drops line breaks, so ab"c becomes "ab\"c".
            return "\"" + (pendingNo ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\r", "").Replace("\n", "") + "\"";
        }

        private async void Fill()
        {
            if (string.IsNullOrEmpty(pendingNo) || string.IsNullOrEmpty(fillScript) || web.CoreWebView2 == null) return;
            try { await web.CoreWebView2.ExecuteScriptAsync(fillScript.Replace("__NO__", NoLiteral())); }
            catch { }
        }

        // Sonuç geldiyse uygulamaya teslim et.
        private async void ReadResult()
        {
            if (web.CoreWebView2 == null || onResult == null) return;
            try
            {
                string r = await web.CoreWebView2.ExecuteScriptAsync(ResultScript.Replace("__NO__", NoLiteral()));
                // ExecuteScriptAsync returns the text "null" when the script returns null, so only
                // real results are passed on.
                if (!string.IsNullOrEmpty(r) && r != "null") onResult(r);
            }
            catch { }
        }
    }
}
