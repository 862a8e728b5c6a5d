/*
 * Builds a fixed-size window whose buttons each start one NativeApi call through Run, which passes
 * the current cancellation token and shows the returned string, or the error's message, on the
 * status line. Chat turns collect in conversation, projectIds mirrors the project list by index,
 * and History keeps its project and cursor for Older. Recognized speech enters through Heard,
 * which sends like the Send button and speaks the reply. Stop cancels both the voice and any calls
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class MainForm : Form
{
    readonly NativeApi api = new NativeApi();
    readonly NativeVoice voice;
    /// <summary>
    /// Alternating user and assistant turns of free chat; Ask and History never add to it.
    /// </summary>
    readonly List<Dictionary<string, string>> conversation = new List<Dictionary<string, string>>();
    /// <summary>
    /// Project ids sit at the same indices as the names in the projects list box. LoadProjects
    /// clears and refills both together, so Project can index one by the other.
    /// </summary>
    readonly List<string> projectIds = new List<string>();
    readonly TextBox email, password, transcript, message, path;
    readonly ListBox projects, repositories;
    readonly Label status;
    /// <summary>Stop cancels every request in flight through this source, then a fresh one serves the next.</summary>
    CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Both are set by History; olderCursor is null when there is no older page or no history has
    /// been loaded.
    /// </summary>
    string historyProject, olderCursor;

    /// <summary>
    /// Russian UI cultures give ru and every other culture gives en, so de-DE yields en.
    /// </summary>
    static string Locale { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en"; } }

    internal MainForm()
    {
        Text = "TordaTra"; ClientSize = new Size(860, 520); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        Add(new Label { Text = "Email" }, 10, 13, 45);
        email = Add(new TextBox(), 60, 10, 180);
        Add(new Label { Text = "Password" }, 250, 13, 65);
        password = Add(new TextBox { UseSystemPasswordChar = true }, 320, 10, 150);
        Button("Sign in", 480, 9, 90, delegate { Run(SignIn); });
        Button("Sign out", 575, 9, 90, delegate { api.SignOut(); status.Text = "Signed out."; });
        transcript = Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, 10, 45, 560, 330);
        Add(new Label { Text = "Projects" }, 580, 45, 270);
        projects = Add(new ListBox(), 580, 63, 270, 140);
        Add(new Label { Text = "Repositories" }, 580, 210, 270);
        repositories = Add(new ListBox(), 580, 228, 270, 147);
        message = Add(new TextBox(), 10, 386, 560);
        Button("Send", 580, 385, 85, delegate { Run(async token => { await Send(token); return "Reply received."; }); });
        // Listen can throw at once, for example when no recognizer matches the locale, so it is
        // caught here instead of going through Run.
        Button("Voice", 670, 385, 85, delegate { try { voice.Listen(Locale); } catch (Exception e) { status.Text = e.Message; } });
        // The order matters: the old source is cancelled before it is replaced, so calls holding
        // its token end, while calls started afterwards get a live token.
        Button("Stop", 760, 385, 90, delegate { voice.Stop(); cancel.Cancel(); cancel = new CancellationTokenSource(); status.Text = "Stopped."; });
        Button("Projects", 10, 420, 90, delegate { Run(LoadProjects); });
        Button("History", 105, 420, 90, delegate { Run(token => History(Project(), null, token)); });
        // Older uses the project of the last History page, not the current selection.
        Button("Older", 200, 420, 90, delegate { Run(token => olderCursor == null ? Task.FromResult("No older messages.") : History(historyProject, olderCursor, token)); });
        Button("Ask project", 295, 420, 100, delegate { Run(Ask); });
        Add(new Label { Text = "Path" }, 405, 423, 40);
        path = Add(new TextBox(), 445, 420, 125);
        Button("GitHub status", 10, 455, 110, delegate { Run(async token => GitHub(await api.GitHubStatus(token))); });
        Button("Connect GitHub", 125, 455, 120, delegate { Run(Connect); });
        Button("Repositories", 250, 455, 110, delegate { Run(LoadRepositories); });
        Button("Disconnect GitHub", 365, 455, 130, delegate { Run(async token => { var state = GitHub(await api.DisconnectGitHub(token)); repositories.Items.Clear(); return state; }); });
        status = Add(new Label { BorderStyle = BorderStyle.Fixed3D, Text = "Sign in to start." }, 10, 490, 840);
        voice = new NativeVoice(action => BeginInvoke(action), Heard, text => status.Text = text);
        FormClosed += delegate { voice.Dispose(); api.Dispose(); };
    }

    T Add<T>(T control, int x, int y, int width, int height = 23) where T : Control
    {
        control.SetBounds(x, y, width, height); Controls.Add(control); return control;
    }
    void Button(string text, int x, int y, int width, EventHandler click) { Add(new Button { Text = text }, x, y, width, 25).Click += click; }
    void Show(string who, string text) { transcript.AppendText(who + ": " + text + Environment.NewLine); }

    /// <summary>Every call runs here, so its failure lands on the status line and the window stays usable.</summary>
    async void Run(Func<CancellationToken, Task<string>> job)
    {
        status.Text = "Working...";
        try { status.Text = await job(cancel.Token); }
        catch (Exception e) { status.Text = e.Message; }
    }

    async Task<string> SignIn(CancellationToken token)
    {
        await api.SignIn(PublicConfig.FirebaseApiKey, email.Text, password.Text, token);
        return "Signed in as " + email.Text.Trim() + ".";
    }

    /// <summary>The reply joins the conversation only when the turn succeeds, so a refused message is not resent.</summary>
    async Task<string> Send(CancellationToken token)
    {
        var turn = new Dictionary<string, string> { { "role", "user" }, { "content", message.Text } };
        var sent = conversation.Concat(new[] { turn }).ToList();
        // At most the newest 12 messages go out. With 14 stored turns, sent holds 15 and Skip(3)
        // leaves 12, one under the 13 that Chat is shown to refuse.
        var reply = await api.Chat(sent.Skip(Math.Max(0, sent.Count - 12)).ToList(), Locale, token);
        conversation.Add(turn); conversation.Add(new Dictionary<string, string> { { "role", "assistant" }, { "content", reply } });
        // The transcript shows the text captured in turn before the await, because the box may
        // have been edited while the reply was pending.
        Show("You", turn["content"]); Show("TordaTra", reply); message.Clear();
        return reply;
    }

    /// <summary>
    /// Recognized speech runs outside Run, so it catches its own failures and stops the voice turn.
    /// </summary>
    async void Heard(string utterance)
    {
        message.Text = utterance;
        try { voice.Speak(await Send(cancel.Token), Locale); }
        catch (Exception e) { voice.Stop(); status.Text = e.Message; }
    }

    string Project()
    {
        if (projects.SelectedIndex < 0) throw new InvalidOperationException("Choose a project first.");
        return projectIds[projects.SelectedIndex];
    }

    async Task<string> LoadProjects(CancellationToken token)
    {
        // A response without a projects array, or with another shape, fails its cast and Run
        // reports it. The lists are cleared only after the response arrives.
        var list = (object[])(await api.Projects(token))["projects"];
        projects.Items.Clear(); projectIds.Clear();
        foreach (Dictionary<string, object> item in list) { projectIds.Add((string)item["id"]); projects.Items.Add(item["name"]); }
        return list.Length + " projects. Choose one for History and Ask project.";
    }

    async Task<string> History(string project, string before, CancellationToken token)
    {
        var page = await api.History(project, before, token);
        transcript.AppendText((before == null ? "--- History ---" : "--- Older messages ---") + Environment.NewLine);
        // Every role other than user is shown as TordaTra, and older pages are appended below the
        // newer text already in the transcript.
        foreach (Dictionary<string, object> item in (object[])page["messages"]) Show((string)item["role"] == "user" ? "You" : "TordaTra", (string)item["content"]);
        historyProject = project; olderCursor = page["nextCursor"] as string;
        return olderCursor == null ? "No older messages." : "Older shows the page before this one.";
    }

    async Task<string> Ask(CancellationToken token)
    {
        var prompt = message.Text;
        // With no repository selected, null is passed; a blank path also becomes null, and any
        // other path is trimmed.
        var answer = await api.ProjectChat(Project(), prompt, Locale, token, repositories.SelectedItem as string, string.IsNullOrWhiteSpace(path.Text) ? null : path.Text.Trim());
        Show("You", prompt); Show("TordaTra", answer); message.Clear();
        return "Answer received.";
    }

    static string GitHub(Dictionary<string, object> state)
    {
        // Only a boolean true counts as connected, and login is read only in that case.
        return true.Equals(state["connected"]) ? "GitHub: connected as " + state["login"] + "." : "GitHub: not connected.";
    }

    async Task<string> Connect(CancellationToken token)
    {
        var url = await api.StartGitHub(token);
        // A browser that fails to open becomes the status text instead of an error.
        try { Process.Start(url); }
        catch (Exception e) { return "Could not open the browser (" + e.Message + ")."; }
        return "Finish connecting GitHub in the browser, then check GitHub status.";
    }

    async Task<string> LoadRepositories(CancellationToken token)
    {
        var list = (object[])(await api.GitHubRepos(token))["repos"];
        repositories.Items.Clear();
        foreach (Dictionary<string, object> item in list) repositories.Items.Add(item["fullName"]);
        return list.Length + " repositories. Choose one to ask about it.";
    }
}
