/*
 * Wraps an HttpClient for a chat service that needs a bearer token. SignIn trades email and
 * password at the identity endpoint for that token and a local expiry time. Every request method
 * other than SignIn refuses to run unless SignedIn is true. Project, history, GitHub and
 * project-chat calls go through Authorized, while Chat builds its request itself. All requests end
 * in Read, which limits time and body size and parses one JSON object. A 401 response or a failed
 * expiry check clears the token, so the caller must sign in again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal sealed class NativeApi : IDisposable {
  /// <summary>
  /// The serializer's length limit is the same 131072 that Read enforces as a byte cap on response
  /// bodies.
  /// </summary>
  readonly HttpClient client; readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 131072 };
  /// <summary>
  /// These two fields are the only session state: SignIn sets both and SignOut resets both.
  /// </summary>
  string idToken; DateTime expires;
  /// <summary>
  /// Both a token and a future expiry are required; after SignOut, expires is DateTime.MinValue, so
  /// this is false.
  /// </summary>
  public bool SignedIn { get { return idToken != null && DateTime.UtcNow < expires; } }
  /// <summary>
  /// Redirects are not followed, so a 3xx response is not a success and Read turns it into an
  /// IOException.
  /// </summary>
  public NativeApi() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }
  /// <summary>
  /// The handler can be swapped here; the 45-second timeout matches the CancelAfter in Read.
  /// </summary>
  internal NativeApi(HttpMessageHandler handler) { client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) }; }
  public void SignOut() { idToken = null; expires = DateTime.MinValue; }
  public async Task<Dictionary<string, object>> Projects(CancellationToken cancellation) { return await Authorized(HttpMethod.Get, "/api/projects", null, cancellation).ConfigureAwait(false); }
  public Task<Dictionary<string, object>> GitHubStatus(CancellationToken cancellation) { return Authorized(HttpMethod.Get, "/api/github/status", null, cancellation); }
  /// <summary>
  /// The returned url is accepted only if it is absolute https to the one fixed host on the default
  /// port, with no user info or fragment, the exact path, and a query holding just a ticket of 43
  /// URL-safe characters. Anything else throws before the caller gets a link to open.
  /// </summary>
  public async Task<string> StartGitHub(CancellationToken cancellation) { var response = await Authorized(HttpMethod.Post, "/api/auth/github/start", new { clientType = "native" }, cancellation).ConfigureAwait(false); object value; Uri uri; if (!response.TryGetValue("url", out value) || !(value is string) || !Uri.TryCreate((string)value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "tordatra.com" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/api/auth/github/browser" || !string.IsNullOrEmpty(uri.Fragment) || !Regex.IsMatch(uri.Query, "^\\?ticket=[A-Za-z0-9_-]{43}$")) throw new IOException("Invalid GitHub browser handoff. No browser was opened."); return uri.AbsoluteUri; }
  public Task<Dictionary<string, object>> GitHubRepos(CancellationToken cancellation) { return Authorized(HttpMethod.Get, "/api/github/repos", null, cancellation); }
  public Task<Dictionary<string, object>> DisconnectGitHub(CancellationToken cancellation) { return Authorized(HttpMethod.Post, "/api/github/disconnect", new { }, cancellation); }
  /// <summary>
  /// Null or an empty id fails, as does any character outside letters, digits, underscore and
  /// hyphen; for example "a/b" throws ArgumentException.
  /// </summary>
  static void ValidateProjectId(string id) { if (id == null || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,128}$")) throw new ArgumentException("Invalid business identifier."); }
  /// <summary>
  /// The cursor is optional; when it is null the before parameter is omitted entirely rather than
  /// sent empty.
  /// </summary>
  public async Task<Dictionary<string, object>> History(string projectId, string before, CancellationToken cancellation) { ValidateProjectId(projectId); if (before != null && !Regex.IsMatch(before, "^[A-Za-z0-9_-]{1,180}$")) throw new ArgumentException("Invalid history cursor."); return await Authorized(HttpMethod.Get, "/api/ai/chat?projectId=" + Uri.EscapeDataString(projectId) + (before == null ? "" : "&before=" + Uri.EscapeDataString(before)), null, cancellation).ConfigureAwait(false); }
  /// <summary>
  /// The prompt must be non-blank and at most 4000 characters. A repository must look like
  /// "owner/repo", with the owner starting with a letter or digit. A path is allowed only together
  /// with a repository, must be relative, and may not contain ".." or "//", so "src/app.js" passes
  /// but "/src" fails. Any locale other than "ru" is sent as "en". The github connector is listed
  /// only when a repository is given.
  /// </summary>
  public async Task<string> ProjectChat(string projectId, string prompt, string locale, CancellationToken cancellation, string repository = null, string selectedPath = null) { ValidateProjectId(projectId); if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 4000) throw new ArgumentException("Enter 1 to 4,000 characters."); if (repository != null && !Regex.IsMatch(repository, "^[A-Za-z0-9][A-Za-z0-9-]{0,99}/[A-Za-z0-9_.-]{1,100}$")) throw new ArgumentException("Invalid repository."); if (selectedPath != null && (repository == null || selectedPath.Length > 240 || !Regex.IsMatch(selectedPath, "^[A-Za-z0-9_. /-]+$") || selectedPath.StartsWith("/") || selectedPath.Contains("..") || selectedPath.Contains("//"))) throw new ArgumentException("Invalid selected source path."); var body = new Dictionary<string, object> { { "projectId", projectId }, { "prompt", prompt }, { "locale", locale == "ru" ? "ru" : "en" }, { "connectors", repository == null ? new string[0] : new string[] { "github" } } }; if (repository != null) body["repoUrl"] = repository; if (selectedPath != null) body["repoPath"] = selectedPath; object answer; var response = await Authorized(HttpMethod.Post, "/api/ai/chat", body, cancellation).ConfigureAwait(false); if (!response.TryGetValue("message", out answer) || !(answer is string) || string.IsNullOrWhiteSpace((string)answer)) throw new IOException("Chat returned no answer."); return (string)answer; }
  /// <summary>
  /// Failing the sign-in check clears any stale token before throwing. A null body sends no
  /// content, while DisconnectGitHub's empty object is sent as {}.
  /// </summary>
  async Task<Dictionary<string, object>> Authorized(HttpMethod method, string path, object body, CancellationToken cancellation) { if (!SignedIn) { SignOut(); throw new InvalidOperationException("Sign in to TordaTra first."); } using (var request = new HttpRequestMessage(method, PublicConfig.ServiceUrl + path)) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken); if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"); return await Read(request, cancellation).ConfigureAwait(false); } }
  public async Task SignIn(string apiKey, string email, string password, CancellationToken token) {
    if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Firebase public app configuration is missing.");
    if (string.IsNullOrWhiteSpace(email) || String.IsNullOrEmpty(password)) throw new InvalidOperationException("Enter email and password.");
    // Clearing first means a failed attempt leaves no earlier session behind. The email is trimmed
    // but the password is sent exactly as typed.
    SignOut(); var value = new { email = email.Trim(), password = password, returnSecureToken = true };
    using (var request = new HttpRequestMessage(HttpMethod.Post, PublicConfig.IdentityUrl + "/v1/accounts:signInWithPassword?key=" + Uri.EscapeDataString(apiKey)) )
    {
      request.Content = new StringContent(json.Serialize(value), Encoding.UTF8, "application/json");
      var response = await Read(request, token).ConfigureAwait(false);
      object id, expiry;
      int seconds;
      if (!response.TryGetValue("idToken", out id) || !(id is string) || string.IsNullOrEmpty((string)id)) throw new IOException("Sign-in returned no session.");
      // Convert.ToString lets expiresIn arrive as either a number or a string; lifetimes under 60
      // seconds are rejected.
      if (!response.TryGetValue("expiresIn", out expiry) || !int.TryParse(Convert.ToString(expiry), out seconds) || seconds < 60) throw new IOException("Sign-in returned invalid session expiry.");
      // Checking cancellation before the assignments keeps a cancelled sign-in from storing a
      // session.
      token.ThrowIfCancellationRequested();
      idToken = (string)id;
      // The lifetime is capped at one hour minus 30 seconds. expiresIn 3600 or 7200 both give now
      // plus 3570 seconds, and 60 gives 30 seconds.
      expires = DateTime.UtcNow.AddSeconds(Math.Min(seconds, 3600) - 30);
    }
  }
  public async Task<string> Chat(List<Dictionary<string, string>> messages, string locale, CancellationToken token) {
    // Chat does not go through Authorized, so it repeats the sign-in check itself.
    if (!SignedIn) { SignOut(); throw new InvalidOperationException("Sign in to TordaTra first. Your session may have expired."); }
    // Between 1 and 12 messages are allowed. Each must have both keys, a role of user or
    // assistant, and non-blank content of at most 4000 characters; a missing key throws the same
    // ArgumentException.
    if (messages == null || messages.Count == 0 || messages.Count > 12) throw new ArgumentException("Invalid conversation length.");
    foreach (Dictionary<string, string> message in messages) { if (!message.ContainsKey("role") || !message.ContainsKey("content") || (message["role"] != "user" && message["role"] != "assistant") || string.IsNullOrWhiteSpace(message["content"]) || message["content"].Length > 4000) throw new ArgumentException("Messages must contain 1 to 4,000 characters."); }
    using (var request = new HttpRequestMessage(HttpMethod.Post, PublicConfig.ServiceUrl + "/api/v1/chat"))
    {
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
      request.Content = new StringContent(
        json.Serialize(new { messages = messages, locale = locale == "ru" ? "ru" : "en", providers = new string[0] }),
        Encoding.UTF8, "application/json");
      var response = await Read(request, token).ConfigureAwait(false);
      object choices;
      if (!response.TryGetValue("choices", out choices)) throw new IOException("Chat returned no answer.");
      // The expected shape is choices[0].message.content. A missing or mistyped level at any depth
      // becomes null and ends in the empty-answer IOException below.
      var items = choices as object[];
      var first = items != null && items.Length > 0 ? items[0] as Dictionary<string, object> : null;
      var reply = first != null && first.ContainsKey("message") ? first["message"] as Dictionary<string, object> : null;
      string text = reply != null && reply.ContainsKey("content") ? reply["content"] as string : null;
      if (String.IsNullOrWhiteSpace(text)) throw new IOException("Chat returned an empty answer.");
      return text;
    }
  }
  async Task<Dictionary<string, object>> Read(HttpRequestMessage request, CancellationToken cancellation) {
    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
      // The request is cancelled by either the caller's token or this 45-second limit, whichever
      // comes first.
      linked.CancelAfter(TimeSpan.FromSeconds(45));
      // Reading only the headers first lets the body be streamed and counted below, instead of
      // being buffered whole.
      using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
        // Any 401 clears the session, including one returned while signing in.
        if (response.StatusCode == HttpStatusCode.Unauthorized) { SignOut(); throw new InvalidOperationException("Your session expired. Sign in again."); }
        if (!response.IsSuccessStatusCode) throw new IOException("Request failed (HTTP " + (int)response.StatusCode + "). The desktop client did not retry or choose another provider.");
        var length = response.Content.Headers.ContentLength;
        // A missing Content-Length is null, which makes this comparison false, so bodies of
        // unknown length rely on the check in the loop.
        if (length > 131072) throw new IOException("Response is too large.");
        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var memory = new MemoryStream()) {
          var buffer = new byte[4096]; int count;
          while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0) {
            // The running total is checked before writing. For example, 131000 bytes held plus a
            // 4096-byte read gives 135096, which exceeds 131072 and throws.
            if (memory.Length + count > 131072) throw new IOException("Response is too large.");
            memory.Write(buffer, 0, count);
          }
          // A top-level JSON array or plain value is not a dictionary, so the cast yields null and
          // the next line throws.
          var result = json.DeserializeObject(Encoding.UTF8.GetString(memory.ToArray())) as Dictionary<string, object>;
          if (result == null) throw new IOException("Invalid server response.");
          return result;
        }
      }
    }
  }
  /// <summary>
  /// Clears the token before disposing the client, which this instance created and owns.
  /// </summary>
  public void Dispose() { SignOut(); client.Dispose(); }
}
