/*
 * Runs a Windows Forms app that first checks that the WebView2 libraries sit next to the
 * executable, then opens a window hosting a WebView2 control. The window builds a start page from
 * embedded resources and answers requests for a reserved address with it. It allows navigation
 * only to that address and to game pages matching a pattern. Failed loads return to the start
 * page, with a message stored in a field before navigating. Startup failures go to a dialog
 * offering the browser instead. F11 or Alt+Enter toggles borderless fullscreen, and Ctrl+L returns
 * to the start page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

/// Werkbank 24 — natives Fenster fürs Browserspiel.
///
/// Das Spiel bleibt Originalcode des Portals.
/// Das Fenster zeigt ausschließlich diese Quelle.
internal static class Start
{
    /// <summary>
    /// Windows Forms and the COM-based WebView2 control need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Paths are resolved against the executable's folder, not the working directory, so
        // starting from elsewhere still finds them; one missing file ends the program before any
        // window exists.
        foreach (string datei in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", @"runtimes\win-x64\native\WebView2Loader.dll" })
        {
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, datei)))
            {
                Hilfe("Die App ist unvollständig. Entpacke die ganze ZIP und starte Werkbank24.exe im entpackten Ordner.");
                return;
            }
        }

        try
        {
            // Blocks until the window closes; only FileLoadException is handled here, and other
            // exceptions propagate.
            Application.Run(new Werkbank());
        }
        catch (FileLoadException)
        {
            // .NET meldet nicht ladbare Bibliotheken als FileLoadException.
            Hilfe("Eine Bibliothek konnte nicht geladen werden. Entpacke die ZIP erneut.");
        }
    }

    /// <summary>
    /// Shows the reason with a yes/no question; only on Yes does it open the portal page in the
    /// default browser, and if the shell cannot start it, the address is shown as text instead.
    /// </summary>
    internal static void Hilfe(string grund)
    {
        if (MessageBox.Show(grund + "\n\nMöchtest du die Werkbank im Browser öffnen?",
                "Werkbank 24", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            return;
        try { Process.Start(new ProcessStartInfo("https://portal.lorrazo.de/portal/spiel/desktop/") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { MessageBox.Show("Öffne im Browser https://portal.lorrazo.de/portal/spiel/desktop/", "Werkbank 24"); }
    }
}

internal sealed class Werkbank : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 spiel;
    /// <summary>
    /// Window state and bounds saved on entering fullscreen, read back by Vollbild when leaving it.
    /// </summary>
    private FormWindowState vorher;
    private System.Drawing.Rectangle fenster;
    /// <summary>
    /// Start page template with the image already inlined; the message placeholder stays until each
    /// request.
    /// </summary>
    private string start;
    /// <summary>
    /// Message substituted into the start page on every request for it.
    /// </summary>
    private string meldung;

    /// Eigene Adresse für die Startseite statt about:blank; sie wird von der App selbst beantwortet.
    private const string Einstieg = "https://werkbank.invalid/";

    internal Werkbank()
    {
        Text = "Werkbank 24  ·  LorraZo";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(1280, 760);
        MinimumSize = new System.Drawing.Size(840, 540);
        // Opens maximized; ClientSize only applies once the window is restored.
        WindowState = FormWindowState.Maximized;
        BackColor = System.Drawing.Color.FromArgb(10, 14, 23);

        spiel = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor,
            CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties
            {
                // Cookies, Caches und Chromium-Zustand der Werkbank bleiben aus dem Normalprofil heraus.
                IsInPrivateModeEnabled = true,
                ProfileName = "Werkbank24",
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorraZo", "Werkbank24", "WebView2")
            }
        };
        Controls.Add(spiel);
        Shown += Laden;
    }

    private async void Laden(object sender, EventArgs e)
    {
        try
        {
            // start.html und werkbank.png sind eingebettete Ressourcen der App.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // A missing resource makes the reader constructor throw, which the catch below turns
            // into the startup help dialog.
            using (var q = new StreamReader(asm.GetManifestResourceStream("start.html"))) start = q.ReadToEnd();
            using (var q = asm.GetManifestResourceStream("werkbank.png"))
            using (var m = new MemoryStream())
            { q.CopyTo(m); start = start.Replace("@@HALLE@@", Convert.ToBase64String(m.ToArray())); }
            // Uses the CreationProperties set in the constructor; CoreWebView2 is only usable
            // after this completes.
            await spiel.EnsureCoreWebView2Async();
            if (IsDisposed) return; // Fenster während des WebView-Starts geschlossen: nicht aufs entsorgte Control greifen.

            CoreWebView2 web = spiel.CoreWebView2;
            // Die Spielseite bleibt vollständig Portalcode. WebView2 ergänzt nur den App-Bezeichner; keine Brücke, keine Downloads, kein Formularabgriff.
            web.Settings.UserAgent = web.Settings.UserAgent + " Werkbank24/1.0";
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            // Eingaben: keine Speicherabfrage, kein Ausfüllvorschlag, keine Rechtsklickkopie.
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            // Without the built-in error page, failures surface only through the
            // NavigationCompleted handler, which shows the start page with a message.
            web.Settings.IsBuiltInErrorPageEnabled = false;
            spiel.AllowExternalDrop = false;

            // Kein zusätzliches Fenster.
            web.NewWindowRequested += delegate (object _, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
            // Downloads der Portalseite nicht zulassen.
            web.DownloadStarting += delegate (object _, CoreWebView2DownloadStartingEventArgs a) { a.Cancel = true; };
            // Every permission request, such as camera or location, is denied.
            web.PermissionRequested += delegate (object _, CoreWebView2PermissionRequestedEventArgs a) { a.State = CoreWebView2PermissionState.Deny; };

            // Unterrahmen werden nicht geladen.
            web.FrameNavigationStarting += delegate (object _, CoreWebView2NavigationStartingEventArgs a) { a.Cancel = true; };

            // Einstieg selbst füllen: die Startseite samt Meldung kommt aus der App.
            web.AddWebResourceRequestedFilter(Einstieg, CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
            // The filter narrows requests to documents; the exact-match check then answers only
            // the start address, building the response fresh each time from the current message.
            // no-store keeps a cached copy with an old message from being reused.
            web.WebResourceRequested += delegate (object _, CoreWebView2WebResourceRequestedEventArgs a)
            {
                if (a.Request.Uri != Einstieg) return; // nur die Startseite selbst.
                byte[] text = System.Text.Encoding.UTF8.GetBytes(start.Replace("@@FEHLER@@", meldung));
                a.Response = web.Environment.CreateWebResourceResponse(new MemoryStream(text), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            };

            // Nur die Startseite und die Spielseiten des Portals laden.
            web.NavigationStarting += delegate (object _, CoreWebView2NavigationStartingEventArgs a)
            { a.Cancel = a.Uri != Einstieg && !Spielseite.IsMatch(a.Uri); };

            // A blocked game URL, for example one whose t parameter has 15 or uppercase hex
            // digits, is cancelled by the navigation filter.
            web.NavigationCompleted += delegate (object _, CoreWebView2NavigationCompletedEventArgs a)
            {
                // Cancelled navigations report OperationCanceled; ignoring them keeps the current
                // page.
                if (a.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return; // vom Navigationsfilter abgebrochen.
                // If the start page itself fails there is no fallback, so the window closes after
                // the help dialog.
                if (web.Source == Einstieg && !a.IsSuccess) { Start.Hilfe("Die Linkeingabe konnte nicht geladen werden. Aktualisiere WebView2."); Close(); return; }
                // A 403 gets the invalid-link text, and any other failure or status of 400 or
                // more, e.g. 404, gets the unreachable text. Success moves focus into the view so
                // keys reach the game.
                if (!a.IsSuccess || a.HttpStatusCode >= 400)
                    Startseite(a.HttpStatusCode == 403 ? "Der Link ist ungültig. Kopiere ihn erneut aus dem Portal." : "Die Werkstatt ist nicht erreichbar. Prüfe deine Verbindung und versuche es erneut.");
                else spiel.Focus();
            };

            spiel.KeyDown += Taste;
            // First navigation, with an empty message.
            Startseite();
        }
        catch (Exception)
        {
            // Das Fenster kann während WebView2 noch starten schließen; keine Anzeige auf ein entsorgtes Control.
            if (IsDisposed) return;
            Start.Hilfe("Werkbank 24 konnte nicht starten. Prüfe, ob die aktuelle Microsoft Edge WebView2 Runtime installiert ist. Hinweise findest du in Liesmich.txt.");
            Close();
        }
    }

    // Erlaubte Spielseiten des Portals.
    private static readonly System.Text.RegularExpressions.Regex Spielseite = new System.Text.RegularExpressions.Regex("\\Ahttps://portal\\.lorrazo\\.de/portal/(?:[0-9]+/spiel\\?t=[a-f0-9]{16}|spiel/koop(?:#einladung=[a-zA-Z0-9_-]{32})?)\\z");

    /// <summary>
    /// Needs an initialized CoreWebView2, so it is only called after EnsureCoreWebView2Async.
    /// </summary>
    private void Startseite(string hinweis = "")
    {
        // Die Meldung wird vor dem Navigieren gesetzt und mit der Startseite ausgeliefert.
        meldung = hinweis; spiel.CoreWebView2.Navigate(Einstieg);
    }

    /// <summary>
    /// Both actions are posted with BeginInvoke, so they run after the key event has returned
    /// rather than inside it.
    /// </summary>
    private void Taste(object sender, KeyEventArgs e)
    {
        // F11 oder Alt+Enter: Vollbild umschalten.
        if (e.KeyData == Keys.F11 || e.KeyData == (Keys.Enter | Keys.Alt))
        { e.Handled = true; BeginInvoke((Action)Vollbild); }
        // Strg+L: zurück zur Linkeingabe.
        if (e.KeyData == (Keys.L | Keys.Control))
        {
            e.Handled = true;
            BeginInvoke((Action)(() => {
                if (MessageBox.Show(this, "Zurück zur Linkeingabe? Die Koop-Schicht läuft für dein Team weiter.", "Werkbank 24", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Startseite();
            }));
        }
    }

    /// <summary>
    /// A borderless style marks fullscreen. Leaving restores the border, the saved bounds and then
    /// the old state, so a window that was maximized comes back maximized with its normal size
    /// kept.
    /// </summary>
    private void Vollbild()
    {
        if (FormBorderStyle == FormBorderStyle.None)
        {
            FormBorderStyle = FormBorderStyle.Sizable; Bounds = fenster; WindowState = vorher;
        }
        else
        {
            // Screen.FromControl picks the monitor that holds the window.
            System.Drawing.Rectangle schirm = Screen.FromControl(this).Bounds;
            // For a maximized or minimized window, RestoreBounds gives its normal-size bounds,
            // which are saved instead of the current ones.
            vorher = WindowState; fenster = vorher == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The window is switched to Normal first so that the screen-sized Bounds take effect.
            WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = schirm;
        }
    }
}
