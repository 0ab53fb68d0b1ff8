/*
 * Runs as a tray-resident background context that owns a local service process (node.exe running
 * server/index.mjs) and a game player started through a node helper, and keeps the player's
 * top-level window hidden or shown as an overlay on command. The constructor takes a named
 * per-installation mutex so that only the first instance becomes owner, restores the saved window
 * state, builds the tray menu, and starts a 250 ms timer and Start. Start launches the service and
 * waits for it to answer. It then launches the player, finds its window, hides it and marks the
 * runtime ready. Each Tick checks process health, enforces the wanted visibility, applies queued
 * screen commands from the service, and posts results and heartbeats with the device key as a
 * bearer token. Failures stop all owned processes and schedule up to three consecutive automatic
 * restarts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// All fields are shared between timer ticks and tray handlers. Both run on the UI thread but can
/// interleave at each await, which is why the starting, polling and stopping flags guard the entry
/// points.
/// </summary>
sealed class MerchantRuntime : ApplicationContext
{
    const int SW_HIDE = 0;
    const uint SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// 0x80000000 does not fit in an int, so the cast must be unchecked to keep the bit pattern.
    /// </summary>
    const int WS_OVERLAPPEDWINDOW = 0x00CF0000, WS_POPUP = unchecked((int)0x80000000);

    readonly string root;
    readonly string stateDir;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly HttpClient http;
    readonly System.Threading.Mutex mutex;
    readonly System.Threading.EventWaitHandle stopSignal;
    readonly NotifyIcon tray;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// bridge is the service process, game is the player, and playerKeeper is the node helper that
    /// started it; Tick treats the loss of any one of them as a crash, and StopOwned ends all
    /// three.
    /// </summary>
    Process bridge, game, playerKeeper;
    string key, origin;
    int port;
    /// <summary>
    /// ready becomes true only at the end of a successful Start. desiredVisible is the visibility
    /// that EnforceVisibility restores on every healthy tick.
    /// </summary>
    bool polling, stopping, ready, starting, desiredVisible;
    /// <summary>
    /// Counts healthy ticks; at 4 ticks of 250 ms a heartbeat goes out about once per second.
    /// </summary>
    int heartbeatTicks;
    /// <summary>
    /// Consecutive failed starts or crashes; reset by a successful Start or the Restart service
    /// menu item.
    /// </summary>
    int restarts;
    /// <summary>
    /// DateTime.MaxValue means no restart is scheduled, because Tick only starts again once UtcNow
    /// reaches this value.
    /// </summary>
    DateTime restartAt = DateTime.MaxValue;
    WindowState state = new WindowState();
    IntPtr handle;
    int oldStyle;

    /// <summary>
    /// Serialized to window.json by Save and sent in every heartbeat and result.
    /// JavaScriptSerializer uses the property names as JSON keys as they stand.
    /// </summary>
    public class WindowState
    {
        public bool visible { get; set; }
        public string position { get; set; } = "center";
        public int size { get; set; } = 60;
        /// <summary>
        /// An empty screen matches no display in Start, so the first non-primary display is chosen
        /// there; in Apply, empty means the primary display.
        /// </summary>
        public string screen { get; set; } = "";
        public bool fullscreen { get; set; } = false;
        /// <summary>
        /// Filled by RefreshScreens just before each post, so the service always gets the current
        /// display list.
        /// </summary>
        public object[] screens { get; set; }
    }
    /// <summary>
    /// One queued entry from the service; any null field falls back to the current state in Apply.
    /// </summary>
    sealed class Command
    {
        public string requestId { get; set; }
        public string command { get; set; }
        public string position { get; set; }
        public int? size { get; set; }
        public string screen { get; set; }
        public bool? fullscreen { get; set; }
    }
    sealed class Queue { public Command[] commands { get; set; } }
    /// <summary>
    /// expiresAt is in Unix milliseconds; see ShowPairing.
    /// </summary>
    sealed class Pairing { public string code { get; set; } public string merchantUrl { get; set; } public long expiresAt { get; set; } }
    /// <summary>
    /// Read from the report file the helper writes; StartPlayerViaNode checks all three fields
    /// before trusting the pid.
    /// </summary>
    sealed class PlayerReport { public string nonce { get; set; } public int pid { get; set; } public string executable { get; set; } }

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int command);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int width, int height, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)] static extern int GetWindowLong(IntPtr h, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern int SetWindowLong(IntPtr h, int index, int value);
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    /// <summary>
    /// Starts node.exe with server/player-start.mjs instead of starting the player directly. It
    /// passes the player path, a report file path, a fresh nonce and the player arguments, then
    /// polls for the report every 50 ms, up to 100 times (about five seconds). The report is
    /// accepted only if its nonce matches, its pid is positive, its executable equals the full path
    /// of run.FileName ignoring case, and the live process's main module has that same path. The
    /// helper keeps running as playerKeeper. The returned Process becomes game.
    /// </summary>
    async System.Threading.Tasks.Task<Process> StartPlayerViaNode(ProcessStartInfo run, string directory)
    {
        var nonce = Guid.NewGuid().ToString("N");
        var report = Path.Combine(stateDir, "player-start-" + nonce + ".json");
        // Argument order is quoted script, quoted player path, quoted report path, then the nonce
        // (32 hex characters, so it needs no quotes), and finally run.Arguments appended verbatim.
        var keeper = new ProcessStartInfo(Path.Combine(directory, "node.exe"), "\"" + Path.Combine(directory, "server", "player-start.mjs") + "\" \"" + run.FileName + "\" \"" + report + "\" " + nonce + " " + run.Arguments) { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=directory };
        // keeper is a new ProcessStartInfo, so the values set on run, such as DOCK_START_HIDDEN
        // and DOCK_DEVICE_KEY, are copied so the helper's environment carries them too.
        foreach (System.Collections.DictionaryEntry entry in run.EnvironmentVariables) keeper.EnvironmentVariables[(string)entry.Key] = (string)entry.Value;
        playerKeeper = Process.Start(keeper);
        try
        {
            for (int i=0;i<100;i++)
            {
                await System.Threading.Tasks.Task.Delay(50);
                if (File.Exists(report))
                {
                    var details=json.Deserialize<PlayerReport>(File.ReadAllText(report));
                    // A report left over from another launch carries a different nonce and is
                    // rejected here rather than adopted.
                    if (details.nonce!=nonce || details.pid<=0 || !string.Equals(details.executable,Path.GetFullPath(run.FileName),StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid native player startup report.");
                    var owned=Process.GetProcessById(details.pid);
                    // The pid is checked a second time against the running process's own module
                    // path; the Process is disposed before throwing so its handle is not kept.
                    if (!string.Equals(owned.MainModule.FileName,Path.GetFullPath(run.FileName),StringComparison.OrdinalIgnoreCase)) { owned.Dispose(); throw new Exception("Native player startup process mismatch."); }
                    return owned;
                }
                // Checked after the file test, so a helper that writes the report and then exits
                // still counts as success.
                if (playerKeeper.HasExited) throw new Exception("Native player helper exited before startup.");
            }
            throw new Exception("Native player helper startup timed out.");
        }
        finally { try { File.Delete(report); File.Delete(report+".next"); } catch {} }
    }
    /// <summary>
    /// Makes the process DPI aware, so Screen bounds and GetWindowRect report the same unscaled
    /// pixels that Apply compares. It falls back to SetProcessDPIAware when the newer call returns
    /// false or user32 does not export it.
    /// </summary>
    public static void EnablePhysicalPixels()
    {
        try { if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware(); }
        catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint command);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetClassName(IntPtr h, System.Text.StringBuilder text, int count);
    delegate bool EnumWindowProc(IntPtr h, IntPtr parameter);
    /// <summary>
    /// Enumerates top-level windows and keeps those whose owning process id matches and for which
    /// GetWindow(h,4) returns zero. It skips the two IME class names and stops at the first window
    /// whose class is the one named in the code. Otherwise it returns the first matching window, or
    /// IntPtr.Zero when none matches.
    /// </summary>
    static IntPtr FindOwnedWindow(int processId)
    {
        IntPtr found = IntPtr.Zero;
        // EnumWindows calls the delegate synchronously before it returns, so the captured local
        // found holds the result by the time it is read.
        EnumWindows(delegate(IntPtr h, IntPtr p)
        {
            uint owner;
            GetWindowThreadProcessId(h, out owner);
            if ((int)owner == processId && GetWindow(h,4)==IntPtr.Zero)
            {
                var className=new System.Text.StringBuilder(256); GetClassName(h,className,className.Capacity);
                // Returning true continues the enumeration; returning false on the named class
                // ends it early.
                if (className.ToString()=="IME" || className.ToString()=="MSCTFIME UI") return true;
                if (className.ToString()=="UnityWndClass") { found=h; return false; }
                if (found==IntPtr.Zero) found=h;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }
    /// <summary>
    /// The player can replace its top-level window, so this rescans it and adopts a new handle only
    /// when a different, nonzero one is found. Otherwise the old handle is kept, and Tick's
    /// IsWindow check detects its loss.
    /// </summary>
    void RefreshOwnedWindow()
    {
        if (game == null || game.HasExited) return;
        IntPtr replacement = FindOwnedWindow(game.Id);
        if (replacement != IntPtr.Zero && replacement != handle) { handle = replacement; oldStyle = GetWindowLong(handle, -16); }
    }

    /// <summary>
    /// False when another instance already held the mutex; in that case the constructor returned
    /// early and no tray icon, timer or service was set up.
    /// </summary>
    public bool IsOwner { get { return mutex != null; } }
    public MerchantRuntime(string installationRoot)
    {
        // Proxy use is off because every call goes to 127.0.0.1. The 2 s timeout makes a hung
        // service fail one Tick and get logged, rather than stall the loop.
        http = new HttpClient(new HttpClientHandler { UseProxy=false }); http.Timeout=TimeSpan.FromSeconds(2);
        root = installationRoot;
        stateDir = Path.Combine(root, "control");
        Directory.CreateDirectory(stateDir);
        bool created;
        // The name uses the first 24 hex characters of the SHA-256 of the root path, so each
        // installation directory gets its own single-instance lock within the session.
        mutex = new System.Threading.Mutex(true, @"Local\CLANPARTY-Merchant-" + Hash(root).Substring(0,24), out created);
        // A non-owner returns here with stopSignal and tray still null; ExitThreadCore null-checks
        // both.
        if (!created) { mutex.Dispose(); mutex=null; return; }
        // A manual-reset event with the same hash suffix; RequestStop in another process sets it,
        // and Tick polls it without blocking.
        stopSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, @"Local\CLANPARTY-Merchant-Stop-" + Hash(root).Substring(0,24));
        // visible is forced to false because Start always hides the window. Any read or parse
        // failure, including a file holding null, falls back to the defaults.
        try { var saved=Path.Combine(stateDir,"window.json"); if (File.Exists(saved)) state=json.Deserialize<WindowState>(File.ReadAllText(saved)); state.visible=false; } catch { state=new WindowState(); }
        tray = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "CLANPARTY · Starting in background", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open merchant controls", null, delegate { OpenControls(); });
        menu.Items.Add("Venue setup & backups", null, delegate { if (ready) Process.Start(new ProcessStartInfo(origin + "/merchant/access.html") { UseShellExecute = true }); });
        menu.Items.Add("Reset merchant password", null, async delegate { await ResetMerchantPassword(); });
        menu.Items.Add("Pair merchant device", null, async delegate { await ShowPairing(); });
        menu.Items.Add("Reset merchant pairing", null, async delegate { await ResetPairing(); });
        menu.Items.Add("Show game", null, async delegate { await LocalVisibility(true); });
        menu.Items.Add("Hide game", null, async delegate { await LocalVisibility(false); });
        // Ignored while a start is in progress; otherwise it stops everything, clears the restart
        // count and starts again at once.
        menu.Items.Add("Restart service", null, async delegate { if (starting) return; StopOwned(); restarts=0; ready=false; await Start(); });
        menu.Items.Add("Quit background service", null, delegate { ExitThread(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { OpenControls(); };
        timer.Interval = 250; timer.Tick += async delegate { await Tick(); }; timer.Start();
        // Not awaited, so the constructor returns while Start continues after its first await;
        // Tick skips its work while starting is set.
        Start();
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long; the callers use the first 24.
    /// </summary>
    static string Hash(string input) { using (var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Lets another process ask the running owner for the same root to quit; it returns false when
    /// no owner has created the event. The owner exits on its next Tick once no start is running.
    /// </summary>
    public static bool RequestStop(string installationRoot)
    {
        try { using (var signal = System.Threading.EventWaitHandle.OpenExisting(@"Local\CLANPARTY-Merchant-Stop-" + Hash(installationRoot).Substring(0,24))) { signal.Set(); return true; } }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { return false; }
    }
    /// <summary>
    /// Opens and immediately releases the named mutex handle only to test that it exists.
    /// </summary>
    public static bool IsRunning(string installationRoot)
    {
        try { using (System.Threading.Mutex.OpenExisting(@"Local\CLANPARTY-Merchant-" + Hash(installationRoot).Substring(0,24))) return true; }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { return false; }
    }
    /// <summary>
    /// Tries the saved port, then 8787, then 0, which lets the OS pick a free port. Each candidate
    /// is bound exclusively on all interfaces, its real port is read, and the listener is released.
    /// Example: if saved 9000 and 8787 are both busy, port 0 yields some free port, which is saved
    /// for next time.
    /// </summary>
    static int ChooseServicePort(string directory)
    {
        Directory.CreateDirectory(directory);
        var store=Path.Combine(directory,"service-port.txt"); int previous=0;
        // A missing or unreadable file, or non-numeric text, leaves previous at 0, so it is not a
        // candidate.
        try { int.TryParse(File.ReadAllText(store).Trim(), out previous); } catch {}
        var candidates=new System.Collections.Generic.List<int>();
        if (previous>0 && previous<=65535) candidates.Add(previous);
        // Prevents probing 8787 twice when it was the saved port.
        if (!candidates.Contains(8787)) candidates.Add(8787);
        candidates.Add(0);
        foreach (int candidate in candidates)
        {
            var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any,candidate){ExclusiveAddressUse=true};
            try
            {
                // Reading LocalEndpoint after Start resolves candidate 0 into the real assigned
                // port.
                listener.Start(); int chosen=((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
                var next=store+".next"; File.WriteAllText(next,chosen.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // File.Replace requires an existing destination, so the first write moves the
                // .next file into place instead.
                if (File.Exists(store)) File.Replace(next,store,null); else File.Move(next,store);
                return chosen;
            }
            catch (System.Net.Sockets.SocketException) {}
            finally { listener.Stop(); }
        }
        throw new Exception("Could not reserve a port for the merchant service.");
    }
    /// <summary>
    /// Generates 32 random bytes once as 64 lowercase hex characters and stores them
    /// DPAPI-protected for the current user, with fixed entropy. Later calls decrypt and return the
    /// same value. A file that cannot be decrypted, for example under another Windows user, makes
    /// Unprotect throw and fails Start. The key becomes the bearer token and reaches both child
    /// processes as DOCK_DEVICE_KEY.
    /// </summary>
    string DeviceKey()
    {
        var path = Path.Combine(stateDir, "device-key.dat"); var entropy = System.Text.Encoding.UTF8.GetBytes("CLANPARTY merchant device v1");
        if (File.Exists(path)) return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        var bytes = new byte[32]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
        var value = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        File.WriteAllBytes(path, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        return value;
    }
    /// <summary>
    /// Brings the service and player up, hidden. Any exception is logged, everything owned is
    /// stopped, and the restart count is incremented. Counts 1 to 3 schedule a retry 5 s later; the
    /// fourth consecutive failure shows a balloon instead and waits for the tray Restart item.
    /// </summary>
    async System.Threading.Tasks.Task Start()
    {
        // desiredVisible is reset so the player stays hidden after any restart; restartAt is
        // cleared so Tick does not trigger a second start.
        if (stopping || starting) return; starting=true; desiredVisible=false; restartAt=DateTime.MaxValue;
        try
        {
            var current = json.Deserialize<Launcher.Installation>(File.ReadAllText(Path.Combine(root, "current.json")));
            string dir = Path.GetFullPath(current.path);
            // The resolved path must lie under root\versions\. The trailing separator rejects a
            // sibling such as root\versions2\x.
            if (!dir.StartsWith(Path.Combine(root, "versions") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid installed version path.");
            // Set on the shared client's default headers, so every later request to the service
            // carries the key.
            key = DeviceKey(); http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            port = ChooseServicePort(stateDir); origin = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(Path.Combine(dir, ".runtime"));
            var serve = new ProcessStartInfo(Path.Combine(dir, "node.exe"), "server/index.mjs") { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true };
            serve.EnvironmentVariables["PORT"] = port.ToString(); serve.EnvironmentVariables["DOCK_DEVICE_KEY"] = key; serve.EnvironmentVariables["DOCK_STATE_DIR"] = stateDir;
            bridge = Process.Start(serve);
            bool online = false;
            // Polls about every 100 ms, up to 100 times. A non-empty merchantUrl from the pairing
            // endpoint means the service is up. Request errors, including 2 s timeouts, are
            // swallowed and the loop continues, so a slow service can stretch the wait beyond ten
            // seconds.
            for (int i = 0; i < 100 && !stopping; i++)
            {
                await System.Threading.Tasks.Task.Delay(100);
                if (bridge.HasExited) throw new Exception("Local room service exited.");
                try { var pairing=json.Deserialize<Pairing>(await http.GetStringAsync(origin + "/api/device/pairing")); if (pairing!=null && !string.IsNullOrEmpty(pairing.merchantUrl)) { online=true; break; } } catch {}
            }
            // ExitThreadCore has already set stopping and stopped the owned processes, so this
            // returns without throwing.
            if (stopping) return;
            if (!online) throw new Exception("Local room service did not start.");
            var displays=Screen.AllScreens;
            Screen initialDisplay=Array.Find(displays,delegate(Screen s){return s.DeviceName==state.screen;});
            // Display choice: the saved display if it is still connected, else the first
            // non-primary display, else the primary.
            if (initialDisplay==null) initialDisplay=Array.Find(displays,delegate(Screen s){return !s.Primary;}) ?? Screen.PrimaryScreen;
            state.screen=initialDisplay.DeviceName;
            // 1-based index into AllScreens. Example: with the chosen display at index 1, the
            // player gets -monitor 2.
            int initialMonitor=Array.FindIndex(displays,delegate(Screen s){return s.DeviceName==initialDisplay.DeviceName;})+1;
            // The player starts windowed at the chosen display's full resolution; Apply later
            // resizes and repositions it.
            var run = new ProcessStartInfo(Path.Combine(dir, "Builds", "Windows", "DockParty.exe"), "-monitor " + initialMonitor + " -screen-fullscreen 0 -screen-width " + initialDisplay.Bounds.Width + " -screen-height " + initialDisplay.Bounds.Height)
            {
                WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = false, WindowStyle = ProcessWindowStyle.Normal
            };
            run.EnvironmentVariables["DOCK_START_HIDDEN"] = "1"; run.EnvironmentVariables["DOCK_DEVICE_KEY"] = key; run.EnvironmentVariables["DOCK_STATE_DIR"] = stateDir;
            run.EnvironmentVariables["DOCK_BRIDGE_CONFIG"] = Path.Combine(dir, ".runtime", "bridge.json");
            game = await StartPlayerViaNode(run,dir);
            // Up to 200 × 50 ms (about ten seconds) for the player's window to appear.
            for (int i = 0; i < 200 && !stopping; i++)
            {
                await System.Threading.Tasks.Task.Delay(50);
                if (game.HasExited) throw new Exception("Game exited before its window was ready.");
                handle=FindOwnedWindow(game.Id); if (handle!=IntPtr.Zero) break;
            }
            if (stopping) return;
            if (handle==IntPtr.Zero) throw new Exception("Game window did not become ready.");
            // The window is hidden at once, and failing to hide it is fatal, so the player never
            // stays visible before a show command.
            oldStyle=GetWindowLong(handle,-16); ShowWindow(handle,SW_HIDE); if (IsWindowVisible(handle)) throw new Exception("Could not hide the game window.");
            // If this first heartbeat throws, the catch treats the whole start as failed.
            state.visible=false; ready=true; restarts=0; tray.Text="CLANPARTY · Hidden · Port "+port; await Heartbeat();
        }
        catch (Exception ex) { Log(ex); StopOwned(); ready=false; state.visible=false; tray.Text="CLANPARTY · Service unavailable"; if (++restarts<=3) restartAt=DateTime.UtcNow.AddSeconds(5); else tray.ShowBalloonTip(7000,"CLANPARTY could not start",ex.Message+" Use Restart service from the tray menu.",ToolTipIcon.Error); }
        finally { starting=false; }
    }
    async System.Threading.Tasks.Task Tick()
    {
        // A stop request is deferred while a start is running and then ends the message loop.
        if (stopSignal != null && stopSignal.WaitOne(0) && !starting) { ExitThread(); return; }
        // polling blocks overlapping ticks, because the timer keeps firing while an awaited HTTP
        // call is pending.
        if (stopping || polling || starting) return;
        // While not ready, a tick only restarts once restartAt has passed.
        if (!ready) { if (DateTime.UtcNow >= restartAt) await Start(); return; }
        polling = true;
        try
        {
            RefreshOwnedWindow();
            // Losing any of the three processes, or the window handle becoming invalid, takes the
            // restart path below.
            if (game == null || game.HasExited || playerKeeper == null || playerKeeper.HasExited || bridge == null || bridge.HasExited || !IsWindow(handle))
            {
                ready=false; state.visible=false; tray.Text="CLANPARTY · Restarting hidden";
                // Reports the hidden, not-ready state while the service may still answer; errors
                // are ignored because the service may be the part that died.
                try { await Heartbeat(); } catch {}
                // After more than three consecutive losses no restart is scheduled, and the
                // service stays down until Restart service is chosen.
                StopOwned(); if (++restarts <= 3) restartAt=DateTime.UtcNow.AddSeconds(5);
                return;
            }
            EnforceVisibility();
            // Commands are applied in queue order, and each gets its own result keyed by
            // requestId. A failing command is reported as not ok and does not stop the rest, but a
            // failed result post ends this tick and is logged.
            var queue = json.Deserialize<Queue>(await http.GetStringAsync(origin + "/api/device/commands"));
            if (queue.commands != null)
                foreach (var command in queue.commands) { try { Apply(command); await Result(command.requestId, true, "Screen updated"); } catch (Exception ex) { await Result(command.requestId, false, ex.Message); } }
            // Every fourth healthy tick, about once per second.
            if (++heartbeatTicks>=4) { heartbeatTicks=0; await Heartbeat(); }
        }
        catch (Exception ex) { Log(ex); } finally { polling = false; }
    }
    /// <summary>
    /// Re-applies desiredVisible if anything else changed the window's visibility, throws if
    /// Windows does not keep it, and copies the actual visibility into state.
    /// </summary>
    void EnforceVisibility()
    {
        if (IsWindowVisible(handle) != desiredVisible)
        {
            if (desiredVisible) ShowOverlay(); else ShowWindow(handle, SW_HIDE);
            if (IsWindowVisible(handle) != desiredVisible) throw new Exception("Windows did not preserve requested visibility.");
        }
        state.visible=IsWindowVisible(handle);
    }
    /// <summary>
    /// Shows the window with ShowWindow command 4 and reads its rectangle. It then calls
    /// SetWindowPos with insert-after -1, keeping the current position and size. If that call fails
    /// or extended-style bit 8 is still clear afterwards, it retries with insert-after zero. It
    /// throws Win32Exception if the rectangle cannot be read or the window ends up not visible.
    /// </summary>
    void ShowOverlay()
    {
        RefreshOwnedWindow(); ShowWindow(handle, 4); RECT r;
        if (!GetWindowRect(handle, out r)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        // Clamped to at least 1; with SWP_NOMOVE and SWP_NOSIZE set, SetWindowPos ignores these
        // values anyway.
        int width = Math.Max(1, r.right - r.left), height = Math.Max(1, r.bottom - r.top);
        const uint flags = SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW;
        bool positioned = SetWindowPos(handle, new IntPtr(-1), r.left, r.top, width, height, flags);
        if (!positioned || (GetWindowLong(handle, -20) & 8) == 0) SetWindowPos(handle, IntPtr.Zero, r.left, r.top, width, height, flags);
        ShowWindow(handle, 4);
        if (!IsWindowVisible(handle)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// Builds one anonymous object per display, with DeviceName as both id and label, for
    /// JavaScriptSerializer to send with the next heartbeat or result.
    /// </summary>
    void RefreshScreens() { state.screens=Array.ConvertAll(Screen.AllScreens,delegate(Screen s){return (object)new { id=s.DeviceName, label=s.DeviceName, x=s.Bounds.X, y=s.Bounds.Y, width=s.Bounds.Width, height=s.Bounds.Height, primary=s.Primary }; }); }
    /// <summary>
    /// Validates a show, layout or hide command and computes the target rectangle on the chosen
    /// display. It switches the window to a popup style and positions it, then checks the result
    /// within 2 px and applies visibility. Only after every check passes does it commit and save
    /// the new state.
    /// </summary>
    void Apply(Command command)
    {
        RefreshOwnedWindow(); if (handle == IntPtr.Zero || !IsWindow(handle)) throw new Exception("Game window is not ready.");
        // Hide leaves the layout untouched and only changes visibility and the saved state.
        if (command.command == "hide") { ShowWindow(handle, SW_HIDE); if (IsWindowVisible(handle)) throw new Exception("Windows did not hide the game."); state.visible=false; desiredVisible=false; Save(); return; }
        if (command.command != "show" && command.command != "layout") throw new Exception("Unknown screen command.");
        // Missing fields fall back to the saved state, so a bare show reuses the last layout.
        var position = command.position ?? state.position;
        var allowed = new[] { "center","top-left","top","top-right","left","right","bottom-left","bottom","bottom-right" };
        if (System.Array.IndexOf(allowed, position) < 0) throw new Exception("Invalid screen position.");
        // Example: 25 passes; 22, 15 and 105 are rejected.
        int size = command.size ?? state.size; if (size < 20 || size > 100 || size % 5 != 0) throw new Exception("Size must be 20–100 in steps of 5.");
        bool fullscreen = command.fullscreen ?? state.fullscreen;
        var screenId=command.screen ?? state.screen;
        // An empty id means the primary display; an unknown id yields null and the error below.
        var screen=string.IsNullOrEmpty(screenId)?Screen.PrimaryScreen:Array.Find(Screen.AllScreens,delegate(Screen s){return s.DeviceName==screenId;});
        if (screen==null) throw new Exception("Selected display is no longer connected.");
        var bounds=screen.Bounds;
        // Example: bounds 1920×1080 at (0,0) with size 60 give 1152×648. Fullscreen uses the full
        // bounds and ignores position.
        int width=fullscreen?bounds.Width:(int)Math.Round(bounds.Width*size/100.0), height=fullscreen?bounds.Height:(int)Math.Round(bounds.Height*size/100.0);
        // Centered by default; for the example, x = (1920−1152)/2 = 384 and y = (1080−648)/2 =
        // 216.
        int x=bounds.Left+(bounds.Width-width)/2, y=bounds.Top+(bounds.Height-height)/2;
        if (!fullscreen)
        {
            // Contains matches left and right inside the corner names as well; StartsWith matches
            // top and bottom. For bottom-right in the example, x = 1920−1152 = 768 and y =
            // 1080−648 = 432.
            if (position.Contains("left")) x=bounds.Left;
            if (position.Contains("right")) x=bounds.Right-width;
            if (position.StartsWith("top")) y=bounds.Top;
            if (position.StartsWith("bottom")) y=bounds.Bottom-height;
        }
        // layout keeps the current visibility; show forces it on.
        bool visible=(command.command=="show") || state.visible;
        // Clears the WS_OVERLAPPEDWINDOW bits and sets WS_POPUP. SWP_FRAMECHANGED in the next call
        // makes Windows apply the style change together with the new bounds.
        SetWindowLong(handle,-16,(GetWindowLong(handle,-16)&~WS_OVERLAPPEDWINDOW)|WS_POPUP);
        // A visible window takes the same insert-after value that ShowOverlay uses; a hidden one
        // gets SWP_NOZORDER so its z-order is left alone.
        if (!SetWindowPos(handle, visible?new IntPtr(-1):IntPtr.Zero, x, y, width, height, SWP_NOACTIVATE|SWP_FRAMECHANGED|(visible?0:SWP_NOZORDER))) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        RECT actual;
        // Each edge and dimension may differ by up to 2 px. Example: a request for x=384 accepts
        // 382 to 386.
        if (!GetWindowRect(handle,out actual) || Math.Abs(actual.left-x)>2 || Math.Abs(actual.top-y)>2 || Math.Abs((actual.right-actual.left)-width)>2 || Math.Abs((actual.bottom-actual.top)-height)>2) throw new Exception("Windows did not apply the requested bounds.");
        if (visible) ShowOverlay(); else ShowWindow(handle, SW_HIDE);
        if (IsWindowVisible(handle)!=visible) throw new Exception("Windows did not apply requested visibility.");
        state.position=position; state.size=size; state.screen=screen.DeviceName; state.fullscreen=fullscreen; state.visible=visible; desiredVisible=visible;
        Save(); tray.Text="CLANPARTY · "+(visible?"Showing":"Hidden")+" · Port "+port;
    }
    /// <summary>
    /// Overwrites window.json in full; the constructor reads it back at the next launch.
    /// </summary>
    void Save() { File.WriteAllText(Path.Combine(stateDir,"window.json"), json.Serialize(state)); }
    /// <summary>
    /// Posts requestId, ok, message and the full state, including fresh screens. A non-success
    /// status throws from EnsureSuccessStatusCode.
    /// </summary>
    async System.Threading.Tasks.Task Result(string requestId, bool ok, string message) {
        RefreshScreens();
        using (var response = await http.PostAsync(origin + "/api/device/result", new StringContent(json.Serialize(new { requestId, ok, message, state }), System.Text.Encoding.UTF8, "application/json"))) response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Same as Result but carries only the state.
    /// </summary>
    async System.Threading.Tasks.Task Heartbeat() {
        RefreshScreens();
        using (var response = await http.PostAsync(origin + "/api/device/heartbeat", new StringContent(json.Serialize(new { state }), System.Text.Encoding.UTF8, "application/json"))) response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Tray Show and Hide go through the same Apply path as remote commands. The result is then
    /// posted with a null requestId so the service learns of the change; errors appear in a message
    /// box.
    /// </summary>
    async System.Threading.Tasks.Task LocalVisibility(bool show)
    {
        if (!ready) return;
        try { Apply(new Command { command = show ? "show" : "hide" }); await Result(null, true, "Screen updated from PC tray"); }
        catch (Exception ex) { Log(ex); MessageBox.Show(ex.Message, "CLANPARTY", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Opens the local controls page in the default browser via shell execute.
    /// </summary>
    void OpenControls() { if (!ready) MessageBox.Show("The local room service is not ready. Restart CLANPARTY from the desktop shortcut.", "CLANPARTY"); else Process.Start(new ProcessStartInfo(origin + "/merchant/") { UseShellExecute = true }); }
    /// <summary>
    /// Shows a modal password dialog. Fewer than 12 characters is refused locally, and MaxLength
    /// caps input at 128. The password is posted to account-reset, and any non-success status is
    /// shown as the set-up message.
    /// </summary>
    async System.Threading.Tasks.Task ResetMerchantPassword()
    {
        if (!ready) return;
        using (var form=new Form{Text="CLANPARTY · Reset merchant password",Width=420,Height=225,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
        {
            var label=new Label{Text="Physical PC access authorizes this recovery.\nEnter a new password (12–128 characters).\nLocal control devices will be signed out.",Left=18,Top=15,Width=370,Height=65};
            var input=new TextBox{Left=18,Top=85,Width=360,UseSystemPasswordChar=true,MaxLength=128};
            var submit=new Button{Text="Reset password",Left=240,Top=122,Width=140,DialogResult=DialogResult.OK};
            form.Controls.AddRange(new Control[]{label,input,submit}); form.AcceptButton=submit;
            if (form.ShowDialog()!=DialogResult.OK) return;
            if (input.Text.Length<12) { MessageBox.Show("Use at least 12 characters.","CLANPARTY"); return; }
            try
            {
                using (var response=await http.PostAsync(origin+"/api/device/account-reset",new StringContent(json.Serialize(new{password=input.Text}),System.Text.Encoding.UTF8,"application/json")))
                    if (!response.IsSuccessStatusCode) throw new Exception("Set up the merchant account first, then try again.");
                // The text box is cleared before the dialog is disposed.
                input.Text=""; MessageBox.Show("Password reset. Sign in to local controls with the new password. Cloud access is managed separately in venue settings.","CLANPARTY");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message,"CLANPARTY"); }
        }
    }
    /// <summary>
    /// Not gated on ready: when the service is down, the failed request is caught and shown.
    /// expiresAt is converted from Unix milliseconds to local time in the short "g" format.
    /// </summary>
    async System.Threading.Tasks.Task ShowPairing()
    {
        try
        {
            var pairing=json.Deserialize<Pairing>(await http.GetStringAsync(origin+"/api/device/pairing"));
            var expires=DateTimeOffset.FromUnixTimeMilliseconds(pairing.expiresAt).LocalDateTime.ToString("g");
            MessageBox.Show("Open the merchant app on the same Wi-Fi.\n\n"+pairing.merchantUrl+"\n\nPairing code: "+pairing.code+"\n\nExpires: "+expires,"CLANPARTY device pairing",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show("Pairing information is not ready. "+ex.Message,"CLANPARTY"); }
    }
    /// <summary>
    /// Asks for confirmation, posts an empty JSON object to unpair, then shows the new pairing
    /// details.
    /// </summary>
    async System.Threading.Tasks.Task ResetPairing()
    {
        if (!ready) return;
        if (MessageBox.Show("Unpair this PC from its merchant? The merchant must pair it again before controlling it.","CLANPARTY",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
        try { using (var response=await http.PostAsync(origin+"/api/device/unpair",new StringContent("{}",System.Text.Encoding.UTF8,"application/json"))) response.EnsureSuccessStatusCode(); await ShowPairing(); }
        catch (Exception ex) { MessageBox.Show(ex.Message,"CLANPARTY"); }
    }
    /// <summary>
    /// Appends a UTC ISO-8601 timestamp and the full exception text to runtime.log; write failures
    /// are ignored.
    /// </summary>
    void Log(Exception ex) { try { File.AppendAllText(Path.Combine(stateDir,"runtime.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine); } catch {} }
    /// <summary>
    /// The player is asked to close and killed if it has not exited within 3 s; the helper and the
    /// service are killed outright. Each step has its own try, so one failure does not skip the
    /// others, and repeated calls are harmless because of the null checks.
    /// </summary>
    void StopOwned()
    {
        try { if (game != null && !game.HasExited) { game.CloseMainWindow(); if (!game.WaitForExit(3000)) game.Kill(); } } catch {}
        try { if (playerKeeper != null && !playerKeeper.HasExited) playerKeeper.Kill(); } catch {}
        try { if (bridge != null && !bridge.HasExited) bridge.Kill(); } catch {}
        // The process objects are disposed and their references cleared, so health checks see the
        // processes as gone until the next Start.
        if (game != null) game.Dispose(); if (playerKeeper != null) playerKeeper.Dispose(); if (bridge != null) bridge.Dispose();
        game=null; playerKeeper=null; bridge=null; handle=IntPtr.Zero;
    }
    /// <summary>
    /// Sets stopping first, so a second call returns and any pending Start or Tick bails out. It
    /// stops the timer, disposes the stop event and tray, stops the processes and the HTTP client,
    /// and releases the mutex so IsRunning turns false for this root. The base call then ends the
    /// message loop.
    /// </summary>
    protected override void ExitThreadCore()
    {
        if (stopping) return;
        stopping = true; timer.Stop(); if (stopSignal!=null) stopSignal.Dispose(); if (tray != null) tray.Dispose(); StopOwned();
        if (http != null) http.Dispose();
        if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); }
        base.ExitThreadCore();
    }
}
