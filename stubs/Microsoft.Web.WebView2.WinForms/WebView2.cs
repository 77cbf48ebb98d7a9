/*
 * Stand-in for the WebView2 runtime (Edge): an address box (Enter navigates, as no page scripts
 * run) above the shown text; keys reach the control's own KeyDown first.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public bool? IsInPrivateModeEnabled { get; set; }
        public string ProfileName { get; set; }
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly TextBox adresse = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox seite = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public WebView2()
        {
            Controls.Add(seite);
            Controls.Add(adresse);
            adresse.KeyDown += Taste;
            seite.KeyDown += Taste;
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; }

        /// <summary>Makes the user data folder, whose failure ends the start as the runtime's does.</summary>
        public async Task EnsureCoreWebView2Async()
        {
            await Task.Yield();
            Directory.CreateDirectory(CreationProperties.UserDataFolder);
            CoreWebView2 = new CoreWebView2(text => seite.Text = text);
            // Mono leaves the filled page box one line high until the control is laid out again.
            PerformLayout();
        }

        private void Taste(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
            if (e.Handled) e.SuppressKeyPress = true;
            else if (sender == adresse && e.KeyData == Keys.Enter && CoreWebView2 != null) CoreWebView2.Navigate(adresse.Text);
        }
    }
}
