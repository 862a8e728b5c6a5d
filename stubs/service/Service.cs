// Stand-in for the TordaTra service and the identity service's password sign-in, neither of which
// can be reached from here. Sign-in is a plain stand-in with the accounts seeded below, and the AI's
// answer is a plain stand-in computed from the input. Tokens, handoff tickets, GitHub connections,
// repositories and each project's chat history are real state, kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Service
{
    static readonly Dictionary<string, string> Accounts = new Dictionary<string, string> { { "demo@example.com", "demo-password" } };
    static readonly Dictionary<string, string> Projects = new Dictionary<string, string> { { "alpha", "Alpha" }, { "beta", "Beta" } };
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
    /// <summary>Bearer tokens and handoff tickets, each mapped to the account's email.</summary>
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>(), Tickets = new Dictionary<string, string>();
    /// <summary>The repositories of each account whose GitHub is connected; the login is their owner.</summary>
    static readonly Dictionary<string, List<string>> Repositories = new Dictionary<string, List<string>>();
    static readonly Dictionary<string, List<Dictionary<string, object>>> Histories = new Dictionary<string, List<Dictionary<string, object>>>();
    static int lastMessage;

    static void Main(string[] args)
    {
        string origin = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080") + "/";
        var listener = new HttpListener(); listener.Prefixes.Add(origin); listener.Start();
        Console.WriteLine("Serving " + origin);
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context, origin); }
            catch (Exception e) { try { Fail(context, 400, e.Message); } catch (Exception) { } }
        }
    }

    static void Answer(HttpListenerContext context, string origin)
    {
        var request = context.Request; var query = request.QueryString; string path = request.Url.AbsolutePath, account, password;
        var body = request.HasEntityBody ? Json.DeserializeObject(new StreamReader(request.InputStream).ReadToEnd()) as Dictionary<string, object> : null;
        if (request.HttpMethod == "POST" && path == "/v1/accounts:signInWithPassword")
        {
            // Any non-empty key passes here, while Firebase's password sign-in rejects a key that
            // is not a valid API key.
            if (string.IsNullOrEmpty(query["key"]) || !Accounts.TryGetValue(Text(body, "email"), out password) || password != Text(body, "password"))
            { Fail(context, 400, "INVALID_LOGIN_CREDENTIALS"); return; }
            // These tokens never lapse, although the reply says 3600 seconds; a Firebase ID token
            // expires after that time.
            var token = NewSecret(); Tokens[token] = Text(body, "email");
            // Only idToken and expiresIn come back, whereas Firebase also returns fields such as
            // refreshToken and localId.
            Reply(context, 200, new { idToken = token, expiresIn = "3600" }); return;
        }
        if (request.HttpMethod == "GET" && path == "/api/auth/github/browser")
        {
            if (!Tickets.TryGetValue(query["ticket"] ?? "", out account)) { Write(context, 404, "text/plain", "This GitHub link is unknown or was already used."); return; }
            Tickets.Remove(query["ticket"]); string login = account.Split('@')[0];
            Repositories[account] = Projects.Keys.Select(id => login + "/" + id).ToList();
            Write(context, 200, "text/plain", "GitHub is connected as " + login + ". Return to the TordaTra window."); return;
        }
        var bearer = request.Headers["Authorization"] ?? "";
        if (!path.StartsWith("/api/")) { Fail(context, 404, "Not found."); return; }
        if (!bearer.StartsWith("Bearer ") || !Tokens.TryGetValue(bearer.Substring(7), out account)) { Fail(context, 401, "Sign in first."); return; }
        List<string> repositories; Repositories.TryGetValue(account, out repositories);
        switch (request.HttpMethod + " " + path)
        {
            case "GET /api/projects": Reply(context, 200, new { projects = Projects.Select(p => new { id = p.Key, name = p.Value }) }); return;
            case "GET /api/github/status":
                if (repositories == null) Reply(context, 200, new { connected = false });
                else Reply(context, 200, new { connected = true, login = account.Split('@')[0] });
                return;
            case "POST /api/auth/github/start":
                var ticket = NewSecret(); Tickets[ticket] = account;
                Console.WriteLine("GitHub handoff for " + account + ": " + origin + "api/auth/github/browser?ticket=" + ticket);
                Reply(context, 200, new { url = "https://tordatra.com/api/auth/github/browser?ticket=" + ticket }); return;
            case "GET /api/github/repos":
                if (repositories == null) { Fail(context, 409, "GitHub is not connected."); return; }
                Reply(context, 200, new { repos = repositories.Select(name => new { fullName = name }) }); return;
            case "POST /api/github/disconnect": Repositories.Remove(account); Reply(context, 200, new { connected = false }); return;
            case "GET /api/ai/chat":
                var history = History(account, query["projectId"]);
                if (history == null) { Fail(context, 404, "Unknown project."); return; }
                int end = query["before"] == null ? history.Count : history.FindIndex(message => (string)message["id"] == query["before"]);
                if (end < 0) { Fail(context, 400, "Unknown cursor."); return; }
                int start = Math.Max(0, end - 10);
                Reply(context, 200, new { messages = history.GetRange(start, end - start), nextCursor = start > 0 ? (string)history[start]["id"] : null }); return;
            case "POST /api/ai/chat":
                var project = History(account, Text(body, "projectId"));
                if (project == null) { Fail(context, 404, "Unknown project."); return; }
                string repository = Text(body, "repoUrl"), repositoryPath = Text(body, "repoPath"), prompt = Text(body, "prompt");
                if (repository != "" && (repositories == null || !repositories.Contains(repository))) { Fail(context, 400, "Repository is not connected."); return; }
                string answer = "(" + Text(body, "locale") + ") " + Projects[Text(body, "projectId")] + (repository == "" ? "" : ", " + repository + (repositoryPath == "" ? "" : " at " + repositoryPath)) + ": you asked \"" + prompt + "\".";
                Store(project, "user", prompt); Store(project, "assistant", answer);
                Reply(context, 200, new { message = answer }); return;
            case "POST /api/v1/chat":
                var messages = (object[])body["messages"]; var last = (Dictionary<string, object>)messages[messages.Length - 1];
                string content = "(" + Text(body, "locale") + ") You said \"" + last["content"] + "\"; this conversation has " + messages.Length + " messages.";
                Reply(context, 200, new { choices = new[] { new { message = new { role = "assistant", content = content } } } }); return;
        }
        Fail(context, 404, "Not found.");
    }

    static List<Dictionary<string, object>> History(string account, string project)
    {
        List<Dictionary<string, object>> history;
        if (project == null || !Projects.ContainsKey(project)) return null;
        if (!Histories.TryGetValue(account + " " + project, out history)) Histories[account + " " + project] = history = new List<Dictionary<string, object>>();
        return history;
    }
    static void Store(List<Dictionary<string, object>> history, string role, string content)
    {
        history.Add(new Dictionary<string, object> { { "id", (++lastMessage).ToString() }, { "role", role }, { "content", content } });
    }
    static string Text(Dictionary<string, object> body, string key)
    {
        object value; return body != null && body.TryGetValue(key, out value) && value is string ? (string)value : "";
    }
    /// <summary>32 random bytes in unpadded URL-safe Base64: the 43 characters a handoff ticket has.</summary>
    static string NewSecret()
    {
        var bytes = new byte[32]; Random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    static void Fail(HttpListenerContext context, int code, string message) { Reply(context, code, new { error = new { message = message } }); }
    static void Reply(HttpListenerContext context, int code, object value) { Write(context, code, "application/json", Json.Serialize(value)); }
    static void Write(HttpListenerContext context, int code, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = code; context.Response.ContentType = type + "; charset=utf-8"; context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
    }
}
