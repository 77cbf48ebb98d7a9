using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// Drives the real Werkbank window as a user would, on the WebView2 stand-in with the portal stand-in behind it.
public class WerkbankTests
{
    private const string Einstieg = "https://werkbank.invalid/";
    private const string Spiel7 = "https://portal.lorrazo.de/portal/7/spiel?t=0123456789abcdef";
    /// <summary>
    /// This writer is never cleared, so it holds the portal lines of every earlier test in the run
    /// as well.
    /// </summary>
    private static readonly StringWriter protokoll = new StringWriter();
    private static readonly int portal = FreierPort();
    private static readonly BlockingCollection<Action> auftraege = new BlockingCollection<Action>();

    static WerkbankTests()
    {
        // The writer is synchronized because the portal thread writes while the test thread reads.
        Console.SetOut(TextWriter.Synchronized(protokoll));
        // The portal knows only game 7, with this token; any other game number gets 404.
        new Thread(() => Portal.Main(new[] { portal.ToString(), "7:0123456789abcdef" })) { IsBackground = true }.Start();
        var ui = new Thread(() =>
        {
            // Wie Application.Run: Fortsetzungen nach await laufen auf diesem Faden.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The loop runs queued tests one after another and blocks between them. Being a
            // background thread, it does not keep the process alive.
            foreach (Action auftrag in auftraege.GetConsumingEnumerable()) auftrag();
        }) { IsBackground = true };
        // The apartment must be set before Start, since SetApartmentState throws on a running
        // thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    private Werkbank w;
    private WebView2 view;
    private TextBox adresse, seite;
    private System.Windows.Forms.Timer uhr;

    [Fact]
    public void UnvollstaendigeAppZeigtNurDieHilfe() => Sta(() =>
    {
        string loader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", "win-x64", "native", "WebView2Loader.dll");
        // The native loader is moved aside only for this test and moved back in finally, so later
        // tests find it again.
        File.Move(loader, loader + ".weg");
        try
        {
            // The first box is answered with Yes and the second with OK, and their texts are
            // collected in order.
            List<string> texte = Antworten("Yes", "OK");
            typeof(Start).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.StartsWith("Die App ist unvollständig.", texte[0]);
            Assert.Equal("Öffne im Browser https://portal.lorrazo.de/portal/spiel/desktop/", texte[1]);
            Assert.Empty(Application.OpenForms.OfType<Werkbank>());
        }
        finally { File.Move(loader + ".weg", loader); }
    });

    [Fact]
    public void StartseiteKommtAusDenRessourcen() => Sta(() =>
    {
        Starten();
        Assert.Equal("Werkbank 24  ·  LorraZo", w.Text);
        string html = null;
        // Multicast handlers run in the order they were attached, so this one runs after those
        // attached before it and sees the response they set.
        view.CoreWebView2.WebResourceRequested += (s, a) => html = System.Text.Encoding.UTF8.GetString(((MemoryStream)a.Response.Content).ToArray());
        view.CoreWebView2.Navigate(Einstieg);
        Warten(() => html != null);
        Assert.Contains("data:image/png;base64,iVBORw0KGgo", html);
        Assert.DoesNotContain("@@", html);
    });

    [Theory]
    [InlineData(Spiel7, "Spiel 7")]
    [InlineData("https://portal.lorrazo.de/portal/spiel/koop", "Koop-Schicht")]
    [InlineData("https://portal.lorrazo.de/portal/spiel/koop#einladung=abcdefghijklmnopqrstuvwxyz_-0123", "Koop-Schicht")]
    public void SpiellinkLaedtDiePortalseite(string link, string text) => Sta(() =>
    {
        Starten();
        Oeffnen(link);
        Warten(() => seite.Text.Contains(text));
        Assert.Equal(link, view.CoreWebView2.Source);
        Assert.True(view.ContainsFocus);
        // PathAndQuery drops the fragment, so the invitation case must match a line for
        // /portal/spiel/koop. For Spiel7 the pattern is "GET /portal/7/spiel\?t=0123456789abcdef
        // 200 .* Werkbank24/1\.0".
        Assert.Matches("GET " + System.Text.RegularExpressions.Regex.Escape(new Uri(link).PathAndQuery) + " 200 .* Werkbank24/1\\.0", protokoll.ToString());
    });

    [Theory]
    [InlineData("https://portal.lorrazo.de/portal/7/spiel?t=0123456789abcde")]
    [InlineData("https://portal.lorrazo.de/portal/7/spiel?t=0123456789ABCDEF")]
    [InlineData("https://portal.lorrazo.de/portal/spiel/koop#einladung=abcdefghijklmnopqrstuvwxyz01234")]
    public void AndererLinkBleibtDraussen(string link) => Sta(() =>
    {
        // Each case differs from an accepted link: one token is a character short, one is in upper
        // case, and one invitation has 31 characters instead of 32.
        Starten();
        string vorher = seite.Text;
        Oeffnen(link);
        Assert.Equal(Einstieg, view.CoreWebView2.Source);
        Assert.Equal(vorher, seite.Text);
    });

    [Theory]
    [InlineData("https://portal.lorrazo.de/portal/7/spiel?t=fedcba9876543210", true, "Der Link ist ungültig.")]
    [InlineData("https://portal.lorrazo.de/portal/9/spiel?t=0123456789abcdef", true, "Die Werkstatt ist nicht erreichbar.")]
    [InlineData(Spiel7, false, "Die Werkstatt ist nicht erreichbar.")]
    public void FehlgeschlageneSpielseiteBringtDieStartseiteMitMeldung(string link, bool portalDa, string meldung) => Sta(() =>
    {
        // Game 9 gets 404 and the wrong token gets 403. A fresh free port has no listener, so the
        // fetch fails and gives CannotConnect.
        Starten(portalDa ? portal : FreierPort());
        Oeffnen(link);
        Warten(() => seite.Text.Contains(meldung));
        Assert.Equal(Einstieg, view.CoreWebView2.Source);
    });

    [Fact]
    public void FehlgeschlageneStartseiteSchliesstDasFenster() => Sta(() =>
    {
        Starten();
        // This handler is attached only after the start page has loaded, and from then on every
        // filtered request gets an empty 500.
        view.CoreWebView2.WebResourceRequested += (s, a) => a.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 500, "Fehler", "");
        List<string> texte = Antworten("No");
        Oeffnen("https://portal.lorrazo.de/portal/9/spiel?t=0123456789abcdef");
        Warten(() => w.IsDisposed);
        Assert.StartsWith("Die Linkeingabe konnte nicht geladen werden.", texte.Single());
    });

    [Fact]
    public void StartfehlerZeigtDieHilfeUndSchliesstDasFenster() => Sta(() =>
    {
        // GetTempFileName creates an empty file, so no folder can be made below XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetTempFileName());
        try
        {
            List<string> texte = Antworten("No");
            Starten(startseite: false);
            Warten(() => w.IsDisposed);
            Assert.StartsWith("Werkbank 24 konnte nicht starten.", texte.Single());
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Liesmich.txt")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    });

    [Fact]
    public void VollbildUndZurueck() => Sta(() =>
    {
        Starten();
        FormWindowState zustand = w.WindowState;
        Taste(seite, Keys.F11);
        Warten(() => w.FormBorderStyle == FormBorderStyle.None);
        Assert.Equal(Screen.FromControl(w).Bounds, w.Bounds);
        // Alt+Enter goes to the address box but must not navigate, as the unchanged Source shows.
        Taste(adresse, Keys.Enter | Keys.Alt);
        Warten(() => w.FormBorderStyle == FormBorderStyle.Sizable);
        Assert.Equal(zustand, w.WindowState);
        Assert.Equal(Einstieg, view.CoreWebView2.Source);
    });

    [Fact]
    public void StrgLFuehrtNachRueckfrageZurStartseite() => Sta(() =>
    {
        Starten();
        Oeffnen(Spiel7);
        // The first Ctrl+L is answered No and the second Yes.
        List<string> texte = Antworten("No", "Yes");
        Taste(seite, Keys.Control | Keys.L);
        DateTime bis = DateTime.Now.AddSeconds(1);
        // The one-second pause gives a navigation that should not happen the time to show in
        // Source.
        Warten(() => DateTime.Now > bis);
        Assert.StartsWith("Zurück zur Linkeingabe?", texte.Single());
        Assert.Equal(Spiel7, view.CoreWebView2.Source);
        Taste(seite, Keys.Control | Keys.L);
        Warten(() => view.CoreWebView2.Source == Einstieg && seite.Text.Contains("Spiellink"));
    });

    private void Sta(Action test)
    {
        Exception fehler = null;
        var fertig = new ManualResetEventSlim();
        auftraege.Add(() =>
        {
            try { test(); }
            catch (Exception e) { fehler = e; }
            finally { uhr?.Stop(); w?.Dispose(); fertig.Set(); }
        });
        fertig.Wait();
        // Capture keeps the original stack trace of the exception rethrown on the xUnit thread.
        if (fehler != null) ExceptionDispatchInfo.Capture(fehler).Throw();
    }

    private void Starten(int port = 0, bool startseite = true)
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_HOSTS", "portal.lorrazo.de=http://127.0.0.1:" + (port == 0 ? portal : port));
        w = new Werkbank();
        w.Show();
        view = w.Controls.OfType<WebView2>().Single();
        // The editable box is the address box and the read-only box is the page box.
        adresse = view.Controls.OfType<TextBox>().Single(b => !b.ReadOnly);
        seite = view.Controls.OfType<TextBox>().Single(b => b.ReadOnly);
        if (startseite) Warten(() => seite.Text.Contains("Spiellink"));
    }

    private void Oeffnen(string link)
    {
        bool fertig = false;
        EventHandler<CoreWebView2NavigationCompletedEventArgs> ende = (s, a) => fertig = true;
        view.CoreWebView2.NavigationCompleted += ende;
        adresse.Text = link;
        Taste(adresse, Keys.Enter);
        Warten(() => fertig);
        // The handler is removed so later navigations no longer set this local.
        view.CoreWebView2.NavigationCompleted -= ende;
    }

    private static void Taste(Control box, Keys taste)
    {
        // OnKeyDown is protected, and calling it raises KeyDown as if the key had been pressed,
        // with no real key message.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(taste) });
    }

    private List<string> Antworten(params string[] knoepfe)
    {
        var texte = new List<string>();
        var beantwortet = new HashSet<Form>();
        uhr = new System.Windows.Forms.Timer { Interval = 50 };
        uhr.Tick += delegate
        {
            // Mono's WinForms message box is found by its type name, and its text is read from a
            // private field. Each box is answered only once.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && !beantwortet.Contains(f));
            if (box == null) return;
            beantwortet.Add(box);
            texte.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            // Tracing Antworten("No", "Yes"): the first box makes Count 1 and gets "No"; the
            // second makes Count 2, equal to the length, so the timer stops and "Yes" is clicked.
            if (texte.Count == knoepfe.Length) uhr.Stop();
            box.Controls.OfType<Button>().Single(b => b.Text == knoepfe[texte.Count - 1]).PerformClick();
        };
        uhr.Start();
        return texte;
    }

    private static void Warten(Func<bool> bis)
    {
        // The deadline is 10 seconds. DoEvents lets timer ticks, await continuations and key
        // handling run on this thread meanwhile.
        DateTime ende = DateTime.Now.AddSeconds(10);
        while (!bis())
        {
            Assert.True(DateTime.Now < ende, "Zeit abgelaufen");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static int FreierPort()
    {
        // Binding port 0 lets the system choose a free loopback port, which is read and then
        // released.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        int port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        return port;
    }
}
