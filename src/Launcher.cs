/*
 * A WinForms launcher that installs and updates the game from a signed release manifest. The
 * manifest comes from a resource embedded in the executable or from Constants.Origin. Check
 * verifies the manifest and stores it in release; Install reuses that stored release, so Check
 * must succeed first. Install rebuilds the archive from an embedded copy or from downloaded
 * chunks, verifies it, extracts it to a new versions folder and then swaps current.json. The busy
 * flag links the form's handlers: while an install runs, checks, timer ticks and closing the
 * window are all held off. Main reads command-line flags and either runs the uninstaller, opens
 * the merchant page, starts the background service or shows the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
class Launcher : Form
{
    /// <summary>
    /// Install checks each chunk's downloaded bytes against size and sha256. The url is resolved
    /// through SafeUri, so it may be relative to the origin.
    /// </summary>
    public class Chunk { public string url { get; set; } public string sha256 { get; set; } public long size { get; set; } }
    /// <summary>
    /// sha256 and size describe the whole archive after all chunks are appended in array order, not
    /// any single chunk.
    /// </summary>
    public class Release { public string version { get; set; } public string sha256 { get; set; } public long size { get; set; } public Chunk[] chunks { get; set; } }
    /// <summary>
    /// payload is base64 JSON of a Release; signature is an RSA signature over the decoded payload
    /// bytes.
    /// </summary>
    public class Envelope { public string payload { get; set; } public string signature { get; set; } }
    /// <summary>
    /// This is the shape of current.json; path points at the staged versions folder that holds the
    /// installed files.
    /// </summary>
    public class Installation { public string version { get; set; } public string path { get; set; } }
    /// <summary>
    /// Main may replace this with a validated --installation-root before any form or service is
    /// built.
    /// </summary>
    static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DockParty");
    /// <summary>
    /// The 4,000,000-character limit bounds manifest size; anything longer throws during
    /// deserialization.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
    /// <summary>
    /// The 15-minute timeout is only an outer bound, because DownloadChunk cancels each request
    /// after 20 seconds.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Once an HttpClient download fails while curl is present, this stays true, so later chunks go
    /// straight to curl.
    /// </summary>
    bool preferIPv4;
    Release release;
    bool busy;
    bool unattended;
    Label installed = new Label(), latest = new Label(), status = new Label();
    Button check = new Button(), update = new Button(), play = new Button(), uninstall = new Button();
    ProgressBar bar = new ProgressBar();
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    string CurrentFile { get { return Path.Combine(Root, "current.json"); } }
    /// <summary>
    /// current.json is re-read on every access; there is no caching, and it returns null when the
    /// file is absent.
    /// </summary>
    Installation Local
    {
        get
        {
            return File.Exists(CurrentFile) ? Json.Deserialize<Installation>(File.ReadAllText(CurrentFile)) : null;
        }
    }
    /// <summary>
    /// The "Not installed" sentinel fails Version.TryParse in Check, so any remote version counts
    /// as newer, and Install's finally compares it with release.version.
    /// </summary>
    string Current { get { return Local?.version ?? "Not installed"; } }
    public Launcher(bool install = false)
    {
        unattended = install;
        Text = "CLANPARTY";
        ClientSize = new System.Drawing.Size(540, 390);
        BackColor = System.Drawing.Color.FromArgb(245, 246, 235);
        Font = new System.Drawing.Font("Segoe UI", 11);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label { Text = "CLANPARTY", Font = new System.Drawing.Font("Segoe UI", 26, System.Drawing.FontStyle.Bold), Bounds = new System.Drawing.Rectangle(28, 18, 440, 50) });
        installed.SetBounds(30, 87, 480, 28); latest.SetBounds(30, 117, 480, 28); status.SetBounds(30, 157, 475, 53); bar.SetBounds(30, 219, 475, 9);
        check.SetBounds(30, 249, 142, 46); update.SetBounds(183, 249, 157, 46); play.SetBounds(351, 249, 154, 46); uninstall.SetBounds(351, 306, 154, 38);
        uninstall.Text = "Uninstall"; Controls.Add(uninstall); uninstall.Click += delegate { InstallLifecycle.PromptUninstall(Root); };
        check.Text = "Check updates"; update.Text = "Install"; play.Text = "Start service";
        foreach (Control c in new Control[] { installed, latest, status, bar, check, update, play }) Controls.Add(c);
        check.Click += async delegate { await Check(true); };
        update.Click += async delegate { await Install(); };
        play.Click += async delegate { await Play(); };
        // In unattended mode the form installs and closes. The exit code is 0 only if the
        // installed version now equals the fetched release; a failed check leaves release null,
        // which gives exit code 1.
        Shown += async delegate
        {
            RefreshInstalled();
            await Check(false);
            if (unattended)
            {
                if (release != null) await Install();
                Environment.ExitCode = release != null && Current == release.version ? 0 : 1;
                Close();
            }
        };
        // 15 × 60 × 1000 = 900,000 ms, so the background check runs every 15 minutes.
        timer.Interval = 15 * 60 * 1000;
        timer.Tick += async delegate { if (!busy) await Check(false); };
        timer.Start();
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Closing during an install only minimizes the window, so file writes and the
            // current.json swap are not cut off.
            if (busy) { e.Cancel = true; WindowState = FormWindowState.Minimized; }
        };
    }
    void RefreshInstalled()
    {
        installed.Text = "Installed version: " + Current;
        // Play and Uninstall are enabled only when current.json exists.
        play.Enabled = uninstall.Enabled = File.Exists(CurrentFile);
    }
    /// <summary>
    /// The signature is checked over the raw payload bytes before they are parsed. Base64, JSON and
    /// signature failures all throw to the caller, and a release is returned only if its version
    /// parses and it lists at least one chunk.
    /// </summary>
    static Release VerifyEnvelope(string text)
    {
        var e = Json.Deserialize<Envelope>(text);
        byte[] payload = Convert.FromBase64String(e.payload);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(Constants.PublicKey);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(e.signature))) throw new Exception("Release signature is invalid.");
        }
        var r = Json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(payload)); Version parsed;
        if (!Version.TryParse(r.version, out parsed) || r.chunks == null || r.chunks.Length == 0) throw new Exception("Invalid release.");
        return r;
    }
    /// <summary>
    /// With online false, the embedded manifest is used whenever it is present; the Check button
    /// passes true, which always fetches the remote manifest.
    /// </summary>
    async Task Check(bool online = false)
    {
        if (busy) return;
        check.Enabled = false;
        try
        {
            // This sets TLS 1.2 for the whole process before the request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Release r;
            using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("OfflineManifest.json"))
                r = !online && embedded != null ? VerifyEnvelope(new StreamReader(embedded).ReadToEnd()) : VerifyEnvelope(await Http.GetStringAsync(Constants.Origin + "/releases/latest.json"));
            // An install that began while the release was being fetched keeps the release it took.
            if (busy) return;
            release = r;
            Version remote = Version.Parse(release.version);
            latest.Text = "Latest version: " + release.version;
            string current = Current; Version local;
            // Example: installed "1.2.0" and remote "1.3.0" give newer = true, while equal
            // versions give false and disable the button.
            bool newer = !Version.TryParse(current, out local) || remote > local;
            update.Enabled = newer;
            update.Text = current == "Not installed" ? "Install" : "Update";
            status.Text = newer ? "An update is available. Your current game will not be interrupted." : "You are up to date.";
        }
        catch (Exception ex) { latest.Text = "Latest version: unavailable"; status.Text = "Update check failed: " + ex.Message; }
        finally { check.Enabled = true; }
    }
    /// <summary>
    /// The hash is formatted as lowercase hex without dashes to match the manifest strings; bytes
    /// AB 01 become "ab01".
    /// </summary>
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    static string ShaFile(string file) { using (var s = SHA256.Create()) using (var f = File.OpenRead(file)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    static string SafeUri(string path)
    {
        // An absolute chunk url replaces the base, which is why the host and scheme are checked
        // again afterwards. "/files/windows/a.bin" passes, but the same path on another host
        // throws.
        var u = new Uri(new Uri(Constants.Origin), path);
        if (u.Scheme != "https" || u.Host != new Uri(Constants.Origin).Host || !u.AbsolutePath.StartsWith("/files/windows/")) throw new Exception("Unexpected update location.");
        return u.AbsoluteUri;
    }
    async Task<byte[]> DownloadChunk(string url)
    {
        // A 32-bit process on 64-bit Windows reaches the real System32 through Sysnative instead
        // of the redirected folder.
        string curl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "curl.exe");
        if (!preferIPv4 || !File.Exists(curl))
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                try
                {
                    using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseContentRead, timeout.Token)) { r.EnsureSuccessStatusCode(); return await r.Content.ReadAsByteArrayAsync(); }
                }
                catch
                {
                    // Without curl there is no fallback, so the original error is rethrown;
                    // otherwise control falls through to the curl path below.
                    if (!File.Exists(curl)) throw;
                    preferIPv4 = true;
                }
        }
        status.Text = "Retrying download on an alternate connection…";
        // The temp file lives in the downloads folder, which Install creates before any chunk is
        // fetched.
        string temp = Path.Combine(Root, "downloads", Guid.NewGuid().ToString("N") + ".part");
        try
        {
            return await Task.Run(() =>
            {
                // This makes up to three curl runs. Each is given 95 s, slightly more than curl's
                // own --max-time 90. A timeout or a nonzero exit moves on to the next attempt, and
                // after the third failure an IOException is thrown.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var psi = new ProcessStartInfo(curl, "-4 --fail --location --silent --connect-timeout 10 --max-time 90 --output \"" + temp + "\" \"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using (var p = Process.Start(psi))
                    {
                        if (!p.WaitForExit(95000))
                        {
                            try { p.Kill(); } catch { }
                            continue;
                        }
                        if (p.ExitCode == 0) return File.ReadAllBytes(temp);
                    }
                }
                throw new IOException("Download timed out. Check your connection and retry.");
            });
        }
        finally { try { File.Delete(temp); } catch { } }
    }
    async Task Install()
    {
        if (release == null || busy) return;
        // busy is set before the first await, so repeat clicks and timer ticks return early
        // instead of starting a second install.
        busy = true;
        update.Enabled = play.Enabled = uninstall.Enabled = check.Enabled = false;
        try
        {
            // The running runtime is stopped before any files are written under Root.
            await InstallLifecycle.StopRuntime(Root);
            Directory.CreateDirectory(Root); Directory.CreateDirectory(Path.Combine(Root, "downloads")); Directory.CreateDirectory(Path.Combine(Root, "versions"));
            string archive = Path.Combine(Root, "downloads", release.version + ".zip");
            long done = 0;
            using (var embeddedArchive = Assembly.GetExecutingAssembly().GetManifestResourceStream("OfflineArchive.zip"))
            using (var embeddedManifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("OfflineManifest.json"))
            {
                // The embedded archive is used only when the embedded manifest verifies and names
                // the same version as release. That path jumps done to the full size without
                // moving the bar.
                if (embeddedArchive != null && embeddedManifest != null && VerifyEnvelope(new StreamReader(embeddedManifest).ReadToEnd()).version == release.version)
                {
                    using (var output = File.Create(archive)) { await embeddedArchive.CopyToAsync(output); }
                    done = release.size;
                }
                else using (FileStream zip = File.Create(archive))
                    foreach (Chunk c in release.chunks)
                    {
                        // Each chunk is rejected on a size or hash mismatch before it is appended,
                        // so a bad chunk never reaches the archive.
                        byte[] b = await DownloadChunk(SafeUri(c.url)); if (b.Length != c.size || Sha(b) != c.sha256) throw new Exception("Downloaded file failed verification.");
                        // Downloading fills at most 90% of the bar, leaving the rest for
                        // extraction. Example: size 1000 and done 500 give 45. Math.Max guards
                        // against a zero size.
                        await zip.WriteAsync(b, 0, b.Length); done += b.Length; bar.Value = (int)Math.Min(90, done * 90 / Math.Max(1, release.size));
                        status.Text = "Downloading " + release.version + " · " + bar.Value + "%";
                    }
            }
            // The whole archive is checked against the signed size and hash no matter where it
            // came from.
            if (new FileInfo(archive).Length != release.size || ShaFile(archive) != release.sha256) throw new Exception("Update archive failed verification.");
            // A random suffix gives every install its own folder, so reinstalling the same version
            // never extracts over files that may be in use.
            string stage = Path.Combine(Root, "versions", release.version + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage); status.Text = "Installing verified update…";
            await Task.Run(() =>
            {
                using (var z = ZipFile.OpenRead(archive)) foreach (ZipArchiveEntry e in z.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(stage, e.FullName));
                    // The separator suffix stops a sibling such as "<stage>2" from passing the
                    // prefix test. An entry like "../x" resolves outside stage and throws.
                    if (!path.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe archive path.");
                    // Entries with an empty Name are directories.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)); e.ExtractToFile(path); }
                }
            });
            if (!File.Exists(Path.Combine(stage, "Builds", "Windows", "DockParty.exe")) || !File.Exists(Path.Combine(stage, "node.exe"))) throw new Exception("Update is incomplete.");
            string exe = Path.Combine(Root, "DockPartyLauncher-" + release.version + ".exe");
            // A per-version launcher copy is written unless this process already runs from it or
            // an identical file is already there.
            if (!string.Equals(Application.ExecutablePath, exe, StringComparison.OrdinalIgnoreCase) && (!File.Exists(exe) || ShaFile(exe) != ShaFile(Application.ExecutablePath)))
                using (var thin = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstalledLauncher.exe"))
                {
                    // The embedded InstalledLauncher.exe is preferred; without it, the running
                    // executable copies itself.
                    if (thin == null) File.Copy(Application.ExecutablePath, exe, true); else using (var output = File.Create(exe)) thin.CopyTo(output);
                }
            CreateShortcut(exe); ConfigureMerchantStartup(exe); InstallLifecycle.Register(Root, exe, release.version);
            string next = CurrentFile + ".next";
            // Writing to .next and then replacing the target keeps current.json whole at every
            // moment. File.Replace also leaves the prior copy as .previous.
            File.WriteAllText(next, Json.Serialize(new Installation { version = release.version, path = stage }));
            if (File.Exists(CurrentFile)) File.Replace(next, CurrentFile, CurrentFile + ".previous");
            else File.Move(next, CurrentFile);
            bar.Value = 100; status.Text = "Installed " + release.version + ". Merchant service starts hidden."; if (!InstallLifecycle.Isolated) StartMerchant();
            // Interactive installs open the install folder in the shell afterwards.
            if (!unattended) Process.Start(new ProcessStartInfo(Root) { UseShellExecute = true });
            try { File.Delete(archive); } catch { }
        }
        catch (Exception ex)
        {
            // Any failure before the swap leaves current.json pointing at the earlier stage
            // folder.
            status.Text = "Update failed. Your previous version is still available. " + ex.Message;
            try { File.WriteAllText(Path.Combine(Root, "last-install-error.log"), ex.ToString()); } catch { }
        }
        finally { busy = false; RefreshInstalled(); check.Enabled = true; update.Enabled = Current != release.version; }
    }
    void CreateShortcut(string exe)
    {
        if (InstallLifecycle.Isolated) return;
        // The Windows Script Host COM object is late-bound through dynamic to write the .lnk file.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CLANPARTY.lnk"));
        link.TargetPath = exe; link.WorkingDirectory = Root; link.Save();
    }
    void ConfigureMerchantStartup(string exe)
    {
        string bootstrap = Path.Combine(Root, "CLANPARTY-Merchant.exe");
        // The bootstrap is extracted only if absent, so updates do not overwrite an existing copy.
        if (!File.Exists(bootstrap))
            using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("MerchantBootstrap.exe"))
            {
                if (embedded == null) throw new Exception("Merchant bootstrap is missing.");
                using (var output = File.Create(bootstrap)) embedded.CopyTo(output);
            }
        // The launcher path is recorded even in isolated mode; only the per-user Run entry below
        // is skipped there.
        File.WriteAllText(Path.Combine(Root, "runtime-launcher.txt"), exe);
        if (InstallLifecycle.Isolated) return;
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            key.SetValue("CLANPARTY Merchant", "\"" + bootstrap + "\"");
    }
    void StartMerchant()
    {
        string merchant = Path.Combine(Root, "CLANPARTY-Merchant.exe");
        // If the merchant executable is missing, this silently does nothing.
        if (File.Exists(merchant)) Process.Start(new ProcessStartInfo(merchant) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root });
    }
    /// <summary>
    /// This runs synchronously and returns a completed task so it fits the async click handler.
    /// </summary>
    Task Play()
    {
        try { StartMerchant(); status.Text = "Merchant service is running in the Windows tray. Open its menu to pair or show the game."; WindowState = FormWindowState.Minimized; }
        catch (Exception ex) { status.Text = ex.Message; }
        return Task.CompletedTask;
    }
    [STAThread]
    static void Main(string[] args)
    {
        MerchantRuntime.EnablePhysicalPixels();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The path must follow the flag directly. Isolation is switched off only when
        // --normal-installation is also given.
        int rootIndex = Array.IndexOf(args, "--installation-root");
        if (rootIndex >= 0 && rootIndex + 1 < args.Length)
        {
            Root = InstallLifecycle.ValidateRoot(args[rootIndex + 1]);
            InstallLifecycle.Isolated = !args.Contains("--normal-installation");
        }
        // Flags are matched in a fixed order: --merchant, then --uninstall-run, --uninstall and
        // --background, otherwise the form.
        if (args.Contains("--merchant"))
        {
            Process.Start(new ProcessStartInfo(Constants.Origin + "/merchant") { UseShellExecute = true });
        }
        else if (args.Contains("--uninstall-run"))
        {
            try
            {
                int wait = Array.IndexOf(args, "--wait-for-process"), pid;
                // Uninstall waits up to 15 s for the given process; an ArgumentException from a
                // process that is already gone is ignored. Without a pid, it sleeps 800 ms.
                if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out pid))
                {
                    try
                    {
                        using (var process = Process.GetProcessById(pid))
                            if (!process.WaitForExit(15000)) throw new Exception("Close the installer window and retry uninstall.");
                    }
                    catch (ArgumentException) { }
                }
                else System.Threading.Thread.Sleep(800);
                // The second argument is true unless --delete-data is present. The work runs on
                // the thread pool while this thread blocks for the result.
                Task.Run(() => InstallLifecycle.Uninstall(Root, !args.Contains("--delete-data"))).GetAwaiter().GetResult();
                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                // Errors go to a message box, or in isolated mode to a file in the temp folder.
                if (!InstallLifecycle.Isolated)
                    MessageBox.Show(ex.Message, "CLANPARTY uninstall");
                else File.WriteAllText(Path.Combine(Path.GetTempPath(), "clanparty-uninstall-error.txt"), ex.ToString());
            }
        }
        else if (args.Contains("--uninstall")) { InstallLifecycle.PromptUninstall(Root); }
        else if (args.Contains("--background"))
        {
            string runtimeRoot = Root;
            int index = Array.IndexOf(args, "--runtime-root");
            // --runtime-root overrides Root for the background service only.
            if (index >= 0 && index + 1 < args.Length)
                runtimeRoot = Path.GetFullPath(args[index + 1]);
            var service = new MerchantRuntime(runtimeRoot);
            // Only an instance that reports IsOwner runs a message loop; any other is disposed and
            // the process exits.
            if (service.IsOwner) Application.Run(service);
            else service.Dispose();
        }
        else Application.Run(new Launcher(args.Contains("--install")));
    }
}
