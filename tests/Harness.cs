using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Lays out roots with the stand-ins, starts the built programs and reads what they left.</summary>
static class Harness
{
    public static readonly string Repo = FindRepo();
    public static readonly string Launcher = Path.Combine(Repo, "out", "DockPartyLauncher.exe");
    /// <summary>Every URL handed to the system's opener that Opener prepared, one a line.</summary>
    public static readonly string Opened = Path.Combine(Path.GetTempPath(), "dockparty-opened-" + Guid.NewGuid().ToString("N"));
    static readonly string Hooks = Opened + "-path";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });

    static Harness() { Environment.SetEnvironmentVariable("PATH", Hooks + ":" + Environment.GetEnvironmentVariable("PATH")); }
    /// <summary>
    /// Records the URL when it is opened. Mono's shell execute here never reaches xdg-open: it only runs
    /// a program found on PATH under the URL's own name, so one that records the URL stands there.
    /// </summary>
    public static void Opener(string url)
    {
        var file = Path.Combine(Hooks, url.Replace("://", ":/"));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "#!/bin/sh\necho '" + url + "' >> '" + Opened + "'\n");
        Output("chmod", "+x \"" + file + "\"");
        File.Delete(Opened);
    }
    public static bool WasOpened(string url) { return File.Exists(Opened) && File.ReadAllLines(Opened).Contains(url); }
    static string FindRepo()
    {
        var directory = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
        while (!File.Exists(Path.Combine(directory, "out", "DockPartyLauncher.exe"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
        return directory;
    }
    public static string NewRoot(bool layOut = true)
    {
        var root = Path.Combine(Path.GetTempPath(), "dockparty-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        if (layOut) Output("sh", Path.Combine(Repo, "stubs", "lay-out-root") + " " + root);
        return root;
    }
    /// <summary>
    /// Starts the program with the runner's own output. A pipe of the test's would close when the test is done with the
    /// process, and a program that the process starts in turn could die writing to it.
    /// </summary>
    public static Process Start(string file, string arguments) { return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }); }
    public static Process Launch(string arguments) { return Start("mono", "\"" + Launcher + "\" " + arguments); }
    public static string Output(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) { var text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return text.Trim(); }
    }
    public static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !Try(condition); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what + ".");
    }
    static bool Try(Func<bool> condition) { try { return condition(); } catch { return false; } }
    /// <summary>Ids of the processes started for this root whose command line matches the pattern (pgrep -f).</summary>
    public static int[] Pids(string root, string pattern)
    {
        return Output("pgrep", "-f \"" + pattern + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)
            .Where(pid => { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(root) || Output("readlink", "/proc/" + pid + "/cwd").StartsWith(root); } catch { return false; } }).ToArray();
    }
    public static int[] RoomService(string root) { return Pids(root, "^node server/index.mjs"); }
    public static int[] Game(string root) { return Pids(root, "^" + root + "/versions/.*/DockParty.exe"); }
    /// <summary>Ends every process left for the root and deletes it.</summary>
    public static void Clean(string root)
    {
        foreach (var pid in Pids(root, "mono|node|DockParty")) try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { }
        try { Directory.Delete(root, true); } catch { }
    }
    /// <summary>The game's X window: map state and geometry, as xwininfo reads it.</summary>
    public static Dictionary<string, string> GameWindow(string root)
    {
        var game = Game(root).Single();
        var window = Output("xdotool", "search --pid " + game).Split('\n').First();
        return Output("xwininfo", "-id " + window).Split('\n').Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
    }
    public static bool GameVisible(string root) { return GameWindow(root)["Map State"] == "IsViewable"; }
    /// <summary>The game window's left, top, width and height on the display.</summary>
    public static int[] GameBounds(string root)
    {
        var window = GameWindow(root);
        return new[] { "Absolute upper-left X", "Absolute upper-left Y", "Width", "Height" }.Select(k => int.Parse(window[k])).ToArray();
    }
    /// <summary>The display's width and height.</summary>
    public static int[] Display() { return Output("xdotool", "getdisplaygeometry").Split(' ').Select(int.Parse).ToArray(); }
    public static string Origin(string root) { return "http://127.0.0.1:" + File.ReadAllText(Path.Combine(root, "control", "service-port.txt")).Trim(); }
    /// <summary>Calls the room service stand-in as the merchant's phone does, signed in with the session if given.</summary>
    public static Dictionary<string, object> Room(string root, string path, object body = null, string session = null)
    {
        var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Origin(root) + path);
        if (body != null) request.Content = new StringContent(Json.Serialize(body));
        if (session != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session);
        using (var response = Http.SendAsync(request).Result)
        {
            var result = Json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
            result["status"] = (int)response.StatusCode;
            return result;
        }
    }
    public static Dictionary<string, object> DeviceState(string root) { return (Dictionary<string, object>)Room(root, "/api/merchant/device")["state"]; }
    /// <summary>The results the service has posted to the room service, oldest first.</summary>
    public static IEnumerable<Dictionary<string, object>> Results(string root) { return ((System.Collections.IEnumerable)Room(root, "/api/merchant/device")["results"]).Cast<Dictionary<string, object>>(); }
    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(target);
    }
}

/// <summary>
/// The program's own objects on one message loop, as Application.Run gives it. Every test shares the one loop thread:
/// Mono's WinForms hands every synchronization context's calls to the first thread that made one.
/// </summary>
sealed class Ui : IDisposable
{
    static readonly SynchronizationContext Context = Loop();
    public ApplicationContext App;
    readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    static SynchronizationContext Loop()
    {
        SynchronizationContext context = null;
        using (var ready = new ManualResetEventSlim())
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
        }
        return context;
    }
    public Ui(Func<ApplicationContext> create)
    {
        App = Send(() => { var app = create(); app.MainForm?.Show(); return app; });
        App.ThreadExit += delegate { ended.Set(); };
    }
    public T Send<T>(Func<T> work) { T result = default(T); Context.Send(_ => result = work(), null); return result; }
    public void Post(Action work) { Context.Post(_ => work(), null); }
    public bool Ended(int milliseconds) { return ended.Wait(milliseconds); }
    /// <summary>Clicks the item with this text in the tray menu that MerchantRuntime builds.</summary>
    public void Click(string item)
    {
        Post(() => Harness.Field<NotifyIcon>(App, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick());
    }
    /// <summary>Waits for the modal dialog (or, with messageBox, the message box) that the program opens on this thread.</summary>
    public Form Dialog(bool messageBox = false)
    {
        Form found = null;
        Harness.WaitFor(() => (found = Send(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && (f.GetType().Name == "MessageBoxForm") == messageBox))) != null, 30, "a dialog");
        return found;
    }
    /// <summary>Closes the dialog with this answer and waits until it is gone.</summary>
    public void Close(Form dialog, DialogResult answer)
    {
        Post(() => dialog.DialogResult = answer);
        Harness.WaitFor(() => !Send(() => Application.OpenForms.Cast<Form>().Contains(dialog)), 15, "the dialog to close");
    }
    /// <summary>Answers the next message box and returns its text.</summary>
    public string Answer(DialogResult answer = DialogResult.OK)
    {
        var box = Dialog(true);
        var text = Send(() => Harness.Field<string>(box, "msgbox_text"));
        Close(box, answer);
        return text;
    }
    public void Dispose()
    {
        Send(() => { App.ExitThread(); App.MainForm?.Close(); return 0; });
    }
}
