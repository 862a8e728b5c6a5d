/*
 * Tests NativeApi against a Recorder handler in place of the network. Each request is logged as
 * its method with path and query, its bearer parameter and its body, and every response is the one
 * canned Answer with Code. Most tests first run the SignIn helper, which leaves a token-1 session
 * and an empty record, so Sent[0] is the request under test. The tests pin exact request bodies,
 * local checks that throw before any request, and how bad responses are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ApiTests
{
    sealed class Recorder : HttpMessageHandler
    {
        internal readonly List<string[]> Sent = new List<string[]>();
        /// <summary>
        /// These are shared by every request until a test changes them, and Code applies to sign-in
        /// as well.
        /// </summary>
        internal string Answer = "{}"; internal HttpStatusCode Code = HttpStatusCode.OK;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var bearer = request.Headers.Authorization == null ? null : request.Headers.Authorization.Parameter;
            // A null bearer or body entry in an expected array means the request had no
            // Authorization header or no content.
            Sent.Add(new[] { request.Method + " " + request.RequestUri.PathAndQuery, bearer, request.Content == null ? null : await request.Content.ReadAsStringAsync() });
            return new HttpResponseMessage(Code) { Content = new StringContent(Answer) };
        }
    }

    static readonly CancellationToken None = CancellationToken.None;
    readonly Recorder recorder = new Recorder();
    readonly NativeApi api;
    public ApiTests() { api = new NativeApi(recorder); }

    async Task SignIn()
    {
        recorder.Answer = "{\"idToken\":\"token-1\",\"expiresIn\":\"3600\"}";
        await api.SignIn("key", " someone@example.com ", "secret", None);
        // Answer is reset to an empty JSON object, so later calls get {} unless a test sets its
        // own answer.
        recorder.Sent.Clear(); recorder.Answer = "{}";
    }

    [Fact]
    public async Task SignInSendsTheCredentialsThenTheTokenGoesOut()
    {
        recorder.Answer = "{\"idToken\":\"token-1\",\"expiresIn\":\"3600\"}";
        await api.SignIn("key", " someone@example.com ", "secret", None);
        // The email goes out trimmed, the key travels in the query, and sign-in carries no bearer.
        Assert.Equal(new[] { "POST /v1/accounts:signInWithPassword?key=key", null, "{\"email\":\"someone@example.com\",\"password\":\"secret\",\"returnSecureToken\":true}" }, recorder.Sent[0]);
        await api.Projects(None);
        Assert.Equal("token-1", recorder.Sent[1][1]);
    }

    [Fact]
    public async Task SignOutMakesTheNextCallFailLocally()
    {
        await SignIn();
        api.SignOut();
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Projects(None));
        Assert.Empty(recorder.Sent);
    }

    [Fact]
    public async Task ChatSendsTheConversationAndReturnsTheFirstChoice()
    {
        await SignIn();
        recorder.Answer = "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"Hi there\"}}]}";
        var reply = await api.Chat(new List<Dictionary<string, string>> { new Dictionary<string, string> { { "role", "user" }, { "content", "Hello" } } }, "de", None);
        Assert.Equal("Hi there", reply);
        // The de locale passed in goes out as en, and providers is sent as an empty array.
        Assert.Equal(new[] { "POST /api/v1/chat", "token-1", "{\"messages\":[{\"role\":\"user\",\"content\":\"Hello\"}],\"locale\":\"en\",\"providers\":[]}" }, recorder.Sent[0]);
    }

    [Fact]
    public async Task ProjectChatSendsTheRepositoryAndPath()
    {
        await SignIn();
        recorder.Answer = "{\"message\":\"It builds the site.\"}";
        Assert.Equal("It builds the site.", await api.ProjectChat("alpha", "What is this?", "ru", None, "owner/site", "src/app"));
        // Here ru passes through unchanged, and the body names the github connector along with the
        // repository and path.
        Assert.Equal("{\"projectId\":\"alpha\",\"prompt\":\"What is this?\",\"locale\":\"ru\",\"connectors\":[\"github\"],\"repoUrl\":\"owner/site\",\"repoPath\":\"src/app\"}", recorder.Sent[0][2]);
    }

    [Fact]
    public async Task HistoryAsksForThePageBeforeTheCursor()
    {
        await SignIn();
        await api.History("alpha", "c-1", None);
        Assert.Equal(new[] { "GET /api/ai/chat?projectId=alpha&before=c-1", "token-1", null }, recorder.Sent[0]);
    }

    [Fact]
    public async Task StartGitHubReturnsTheCheckedHandoffUrl()
    {
        await SignIn();
        // Forty letters plus _-9 make a 43-character ticket. That is the length NewSecret gives,
        // since 32 bytes encode to 44 Base64 characters, one of them padding.
        var url = "https://tordatra.com/api/auth/github/browser?ticket=" + new string('a', 40) + "_-9";
        recorder.Answer = "{\"url\":\"" + url + "\"}";
        Assert.Equal(url, await api.StartGitHub(None));
        Assert.Equal(new[] { "POST /api/auth/github/start", "token-1", "{\"clientType\":\"native\"}" }, recorder.Sent[0]);
    }

    [Theory]
    [InlineData("Projects", "GET /api/projects", null)]
    [InlineData("GitHubStatus", "GET /api/github/status", null)]
    [InlineData("GitHubRepos", "GET /api/github/repos", null)]
    [InlineData("DisconnectGitHub", "POST /api/github/disconnect", "{}")]
    public async Task AccountCallsUseTheirPathAndBody(string method, string request, string body)
    {
        await SignIn();
        recorder.Answer = "{\"connected\":false}";
        // Each method is found by name and called with the token alone; the cast requires each to
        // return Task<Dictionary<string, object>>.
        var result = await (Task<Dictionary<string, object>>)typeof(NativeApi).GetMethod(method).Invoke(api, new object[] { None });
        Assert.Equal(false, result["connected"]);
        Assert.Equal(new[] { request, "token-1", body }, recorder.Sent[0]);
    }

    [Theory]
    [InlineData("{\"idToken\":\"token-1\",\"expiresIn\":\"59\"}")]
    [InlineData("{\"expiresIn\":\"3600\"}")]
    public async Task SignInRefusesASessionWithoutTokenOrMinute(string answer)
    {
        recorder.Answer = answer;
        await Assert.ThrowsAsync<IOException>(() => api.SignIn("key", "someone@example.com", "secret", None));
        Assert.False(api.SignedIn);
    }

    [Fact]
    public async Task UnauthorizedSignsOut()
    {
        await SignIn();
        recorder.Code = HttpStatusCode.Unauthorized;
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Projects(None));
        Assert.False(api.SignedIn);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Projects(None));
        // After the 401, the second call fails locally, so only the first request was sent.
        Assert.Single(recorder.Sent);
    }

    [Theory]
    [InlineData(131072)]
    [InlineData(-1)]
    public async Task OversizedOrNonObjectResponsesAreRefused(int size)
    {
        await SignIn();
        // 131072 characters of x inside an object make the body larger than 131072 bytes, while -1
        // picks a JSON array instead of an object.
        recorder.Answer = size < 0 ? "[{}]" : "{\"a\":\"" + new string('x', size) + "\"}";
        await Assert.ThrowsAsync<IOException>(() => api.Projects(None));
    }

    [Theory]
    [InlineData("http://tordatra.com/api/auth/github/browser?ticket=")]
    [InlineData("https://tordatra.com.evil.test/api/auth/github/browser?ticket=")]
    [InlineData("https://tordatra.com/api/auth/github/browser?next=x&ticket=")]
    public async Task HandoffOffTheExactFormIsRefused(string prefix)
    {
        await SignIn();
        recorder.Answer = "{\"url\":\"" + prefix + new string('a', 43) + "\"}";
        var error = await Assert.ThrowsAsync<IOException>(() => api.StartGitHub(None));
        Assert.Equal("Invalid GitHub browser handoff. No browser was opened.", error.Message);
    }

    [Theory]
    [InlineData("alpha", "c 1", "prompt", null, null)]
    [InlineData("al/pha", null, "prompt", null, null)]
    [InlineData("alpha", null, "prompt", "owner/name/extra", null)]
    [InlineData("alpha", null, "prompt", null, "src")]
    [InlineData("alpha", null, "prompt", "owner/name", "../secret")]
    public async Task InvalidArgumentsThrowBeforeAnyRequest(string project, string cursor, string prompt, string repository, string path)
    {
        await SignIn();
        await Assert.ThrowsAsync<ArgumentException>(() => cursor != null ? (Task)api.History(project, cursor, None) : api.ProjectChat(project, prompt, "en", None, repository, path));
        Assert.Empty(recorder.Sent);
    }

    [Theory]
    [InlineData(0, "user")]
    [InlineData(13, "user")]
    [InlineData(1, "system")]
    public async Task ChatRefusesAConversationOutOfShape(int count, string role)
    {
        await SignIn();
        var messages = new List<Dictionary<string, string>>();
        for (int i = 0; i < count; i++) messages.Add(new Dictionary<string, string> { { "role", role }, { "content", "text" } });
        await Assert.ThrowsAsync<ArgumentException>(() => api.Chat(messages, "en", None));
        Assert.Empty(recorder.Sent);
    }

    [Fact]
    public async Task AnEmptyAnswerIsAnError()
    {
        await SignIn();
        // One answer serves both calls. A blank choice content makes Chat fail as empty, while an
        // empty message makes ProjectChat report no answer.
        recorder.Answer = "{\"choices\":[{\"message\":{\"content\":\" \"}}],\"message\":\"\"}";
        var messages = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "role", "user" }, { "content", "Hello" } } };
        Assert.Equal("Chat returned an empty answer.", (await Assert.ThrowsAsync<IOException>(() => api.Chat(messages, "en", None))).Message);
        Assert.Equal("Chat returned no answer.", (await Assert.ThrowsAsync<IOException>(() => api.ProjectChat("alpha", "prompt", "en", None))).Message);
    }
}
