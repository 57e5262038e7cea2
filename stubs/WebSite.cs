// Stand-in for the Checker's web site, which can't be had here: a small HTTP server on 127.0.0.1 that
// answers only what the program calls. /api/login, /api/weekly and /api/logout work on the accounts in
// accounts.json, with a session cookie; /descargas/ publishes the build of the program found in a folder,
// whose version and SHA-256 are worked out from the file when the stand-in starts.
// Usage: mono WebSite.exe <port> [folder holding BelroTor-Checker-win-x64.exe]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class WebSite
{
    private const string Executable = "BelroTor-Checker-win-x64.exe";
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private static readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
    private static Account[] accounts;
    private static string published;
    private static string release;

    private static void Main(string[] args)
    {
        accounts = json.Deserialize<Account[]>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")));
        if (args.Length > 1 && File.Exists(Path.Combine(args[1], Executable)))
        {
            published = Path.Combine(args[1], Executable);
            using (var sha = SHA256.Create())
                release = json.Serialize(new
                {
                    version = AssemblyName.GetAssemblyName(published).Version.ToString(3),
                    sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(published))).Replace("-", "").ToLowerInvariant()
                });
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Web de prueba en http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context.Request, context.Response); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var route = request.HttpMethod + " " + request.Url.AbsolutePath;
        var cookie = request.Cookies["session"];
        Account account = null;
        if (cookie != null)
            sessions.TryGetValue(cookie.Value, out account);
        if (route == "POST /api/login")
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var login = json.Deserialize<Dictionary<string, string>>(body);
            account = accounts.FirstOrDefault(a => a.userName == login["userName"] && a.password == login["password"]);
            if (account == null)
            {
                Send(response, 401, new { error = "Usuario o contraseña incorrectos." });
                return;
            }
            var session = Guid.NewGuid().ToString("N");
            sessions[session] = account;
            response.AppendHeader("Set-Cookie", "session=" + session + "; Path=/; HttpOnly");
            Send(response, 200, new { name = account.name });
        }
        else if (route == "GET /api/weekly")
        {
            if (account == null)
                Send(response, 401, new { error = "Inicia sesión para ver tus packs." });
            else
                Send(response, 200, new { name = account.name, claimedPacks = account.claimedPacks });
        }
        else if (route == "POST /api/logout")
        {
            if (cookie != null)
                sessions.Remove(cookie.Value);
            Send(response, 200, new { });
        }
        else if (route == "GET /descargas/checker-version.json" && release != null)
        {
            Write(response, 200, "application/json", Encoding.UTF8.GetBytes(release));
        }
        else if (route == "GET /descargas/" + Executable && published != null)
        {
            Write(response, 200, "application/octet-stream", File.ReadAllBytes(published));
        }
        else
        {
            Send(response, 404, new { error = "No encontrado." });
        }
    }

    private static void Send(HttpListenerResponse response, int status, object body)
    {
        Write(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(body)));
    }

    private static void Write(HttpListenerResponse response, int status, string type, byte[] data)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
    }

    private sealed class Account
    {
        public string userName { get; set; }
        public string password { get; set; }
        public string name { get; set; }
        public object[] claimedPacks { get; set; }
    }
}
