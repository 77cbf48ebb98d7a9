/*
 * Stand-in for the LorraZo portal (a game's server): `Portal.exe PORT GAME:TOKEN...` answers the
 * game pages on 127.0.0.1:PORT with 200, 403 or 404, and the coop page, printing each request.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public static class Portal
{
    public static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext k = listener.GetContext();
            string anfrage = k.Request.HttpMethod + " " + k.Request.Url.AbsolutePath;
            Match spiel = Regex.Match(anfrage, "\\AGET /portal/([0-9]+)/spiel\\z");
            int status = 404;
            string text = "Nicht gefunden";
            if (anfrage == "GET /portal/spiel/koop") { status = 200; text = "Koop-Schicht"; }
            else if (spiel.Success)
            {
                foreach (string spielUndToken in args)
                {
                    if (!spielUndToken.StartsWith(spiel.Groups[1].Value + ":")) continue;
                    bool passt = spielUndToken == spiel.Groups[1].Value + ":" + k.Request.QueryString["t"];
                    status = passt ? 200 : 403;
                    text = passt ? "Spiel " + spiel.Groups[1].Value : "Zugriff verweigert";
                }
            }
            Console.WriteLine("{0} {1} {2} {3}", k.Request.HttpMethod, k.Request.Url.PathAndQuery, status, k.Request.UserAgent);
            byte[] seite = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>LorraZo</title></head><body><h1>" + text + "</h1></body></html>");
            k.Response.StatusCode = status;
            k.Response.ContentType = "text/html; charset=utf-8";
            k.Response.OutputStream.Write(seite, 0, seite.Length);
            k.Response.Close();
        }
    }
}
