/*
 * Installs and removes a per-user CLANPARTY installation under one root folder. Register copies
 * the running launcher to Uninstall.exe, writes the embedded merchant control app beside it and
 * creates shortcuts. Unless Isolated is set, it also writes an uninstall registry entry and a
 * desktop shortcut. Uninstall validates the root and waits for MerchantRuntime to stop. It then
 * removes only the registry and desktop entries that point into that root, and deletes the folder
 * contents without following linked folders. PromptUninstall asks the user, then relaunches a
 * temporary copy of the executable with arguments and exits, so the uninstall runs from outside
 * the installed files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Constants
{
    public const string Origin = "https://clanparty-play.example";
    /// <summary>
    /// An RSA public key in the XML RSAKeyValue format, giving a modulus and the exponent.
    /// </summary>
    public const string PublicKey = "<RSAKeyValue><Modulus>1MRaDT0o/IG5T2xUjqtoeKd+n4UUZcfgfizucDhSTuCa+EtaimCsw6zl0qJzjsDyh6jeW6Zxi7D6OI1xNReijFguWW18fRhLVR4jD1TPJXNw6hbIVYgu1qA/AxaPRIrk6VXTh/fTszoS9+4P2eKeg3/4xk5OUaBLhN0bc8mPYA4F2D3hZylNEF5fxGTlgwTQnouA5ZKzSvRrCNj2gWE17BpGxYa8QUOcOPE6ocDT+osekUfHf2NLKQXf6aF/jRMUk5/FPwvQ+/eJQjXhVNo7uyy4c25yqcvB/MueTIYtqfTNBG3+GrJx3OB62DVJfgiyZ2SGCpNgm2KmQHH3GhqZ4A39yneBHrRzb2fjtXF9DMwS8B58Wos3yolf+3a//eBdk0BiJwUQ031RLeohENSE3fsJG5DCI7lIHTYGTnTwrpSyA5pzYW++XBy5s40U4e2Rb+SchS0tQSufSdGj9LbaLB7nGq9O+ZRSkdk2KWeGe7+19vqy6s59ZL1slkBm++s9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}

internal static class InstallLifecycle
{
    /// <summary>
    /// Shared flag: when true, Register and Uninstall leave the registry and desktop alone, and
    /// PromptUninstall passes --isolated to the relaunched copy.
    /// </summary>
    public static bool Isolated = false;
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CLANPARTY";
    public static string ValidateRoot(string root)
    {
        // The path is normalized and its trailing separator trimmed so the comparisons match. For
        // example, "D:\" becomes "D:", length 2, and is rejected. Drive roots, the user profile
        // and the Windows folder are also refused, as is an existing reparse point, so the later
        // deletion never starts inside a linked folder.
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); if (full.Length < 4 || string.Equals(full, Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || string.Equals(full, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase) || string.Equals(full, Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe installation directory."); if (Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new Exception("Installation directory cannot be a linked folder."); return full;
    }
    static void Shortcut(string file, string target, string arguments, string root)
    {
        // Uses the WScript.Shell COM object through late-bound dynamic calls; Save writes the .lnk
        // file at the given path.
        var shellType = Type.GetTypeFromProgID("WScript.Shell"); dynamic shell = Activator.CreateInstance(shellType); dynamic shortcut = shell.CreateShortcut(file); shortcut.TargetPath = target; shortcut.Arguments = arguments; shortcut.WorkingDirectory = root; shortcut.Save();
    }
    public static void Register(string root, string launcher, string version)
    {
        // The copy is skipped when the launcher already is Uninstall.exe, because copying a file
        // onto itself would fail. A missing embedded resource throws before any shortcut is
        // created. File.Create overwrites an existing merchant executable.
        var uninstaller = Path.Combine(root, "Uninstall.exe"); if (!string.Equals(launcher, uninstaller, StringComparison.OrdinalIgnoreCase)) File.Copy(launcher, uninstaller, true); var merchant = Path.Combine(root, "CLANPARTY-Merchant-Control.exe"); using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("MerchantControl.exe")) { if (resource == null) throw new Exception("Merchant control app is missing."); using (var output = File.Create(merchant)) resource.CopyTo(output); } Shortcut(Path.Combine(root, "Merchant Controls.lnk"), merchant, "", root); Shortcut(Path.Combine(root, "Uninstall CLANPARTY.lnk"), uninstaller, "--uninstall", root);
        // Isolated installs stop here, with no registry entry and no desktop shortcut.
        if (Isolated) return;
        // The entry is written under HKCU, so it needs no elevation. UninstallString quotes the
        // path and adds --uninstall, and NoModify/NoRepair are DWORD 1.
        using (var uninstall = Registry.CurrentUser.CreateSubKey(RegistryPath)) { uninstall.SetValue("DisplayName", "CLANPARTY"); uninstall.SetValue("DisplayVersion", version); uninstall.SetValue("Publisher", "CLANPARTY"); uninstall.SetValue("InstallLocation", root); uninstall.SetValue("DisplayIcon", launcher); uninstall.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall"); uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord); uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord); }
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CLANPARTY Merchant Controls.lnk"), merchant, "", root);
    }
    public static async Task StopRuntime(string root)
    {
        if (!MerchantRuntime.IsRunning(root)) return;
        if (!MerchantRuntime.RequestStop(root)) throw new Exception("Quit the existing CLANPARTY service from its Windows tray before continuing.");
        // Polls up to 100 times at 100 ms intervals, giving the service about ten seconds to exit.
        for (int i = 0; i < 100 && MerchantRuntime.IsRunning(root); i++) await Task.Delay(100);
        if (MerchantRuntime.IsRunning(root)) throw new Exception("The CLANPARTY service has not stopped yet. Retry after it closes.");
    }
    public static async Task Uninstall(string root, bool keepData)
    {
        // The root is validated again here before anything is deleted.
        root = ValidateRoot(root);
        await StopRuntime(root);
        // The Run value is removed only if its command contains this root's CLANPARTY-Merchant.exe
        // path. The uninstall key is deleted only when its InstallLocation equals this root.
        if (!Isolated) { using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) { var command = run?.GetValue("CLANPARTY Merchant") as string; if (command != null && command.IndexOf(Path.Combine(root, "CLANPARTY-Merchant.exe"), StringComparison.OrdinalIgnoreCase) >= 0) run.DeleteValue("CLANPARTY Merchant", false); } using (var uninstall = Registry.CurrentUser.OpenSubKey(RegistryPath)) { if (string.Equals(uninstall?.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); }
            // Appending the separator keeps a root like "C:\App" from matching a shortcut that
            // targets "C:\App2\x.exe".
            foreach (var name in new[] { "CLANPARTY.lnk", "CLANPARTY Merchant Controls.lnk" }) { var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name); if (!File.Exists(file)) continue; var shellType = Type.GetTypeFromProgID("WScript.Shell"); dynamic shell = Activator.CreateInstance(shellType); dynamic shortcut = shell.CreateShortcut(file); string target = Path.GetFullPath((string)shortcut.TargetPath); if (target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) File.Delete(file); }
        }
        if (!Directory.Exists(root)) return;
        foreach (var entry in Directory.GetFileSystemEntries(root))
        {
            var full = Path.GetFullPath(entry); if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe uninstall path.");
            // With keepData, a top-level entry named "control" (any case) is left in place.
            if (keepData && string.Equals(Path.GetFileName(full), "control", StringComparison.OrdinalIgnoreCase)) continue;
            if (Directory.Exists(full))
            {
                // A linked directory is removed as a link only, so the contents of its target stay
                // untouched.
                if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) Directory.Delete(full); else DeleteTree(full);
            }
            else File.Delete(full);
        }
        // With keepData, the root itself is deleted only if nothing, such as the control entry,
        // remains in it.
        if (!keepData || Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }
    /// <summary>
    /// Deletes depth-first, emptying each directory before deleting it, and applies the same rule
    /// of removing linked folders without descending into them.
    /// </summary>
    static void DeleteTree(string directory)
    {
        foreach (var entry in Directory.GetFileSystemEntries(directory))
        {
            if (Directory.Exists(entry))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) Directory.Delete(entry); else DeleteTree(entry);
            }
            else File.Delete(entry);
        }
        Directory.Delete(directory);
    }
    public static void PromptUninstall(string root)
    {
        using (var form = new Form { Text="Uninstall CLANPARTY", Width=460, Height=240, StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false })
        {
            var label = new Label { Left=24, Top=20, Width=400, Height=58, Text="Remove CLANPARTY and stop its background service on this PC." };
            var keep = new CheckBox { Left=24, Top=88, Width=400, Checked=true, Text="Keep merchant settings, vouchers and history" };
            var remove = new Button { Left=230, Top=137, Width=180, Height=38, Text="Uninstall", DialogResult=DialogResult.OK };
            form.Controls.AddRange(new Control[]{label,keep,remove});
            // Closing the dialog without pressing Uninstall returns and changes nothing.
            if (form.ShowDialog()!=DialogResult.OK) return;
            // A uniquely named temporary copy is started with this process's id to wait for, the
            // quoted root, the install mode and the data choice. The current process then exits so
            // it does not hold the installed files open.
            var copy = Path.Combine(Path.GetTempPath(), "CLANPARTY-Uninstall-"+Guid.NewGuid().ToString("N")+".exe"); File.Copy(Application.ExecutablePath,copy); Process.Start(new ProcessStartInfo(copy,"--uninstall-run --wait-for-process "+Process.GetCurrentProcess().Id+" --installation-root \""+root+"\" "+(Isolated?"--isolated ":"--normal-installation ")+(keep.Checked?"--keep-data":"--delete-data")) { UseShellExecute=false, CreateNoWindow=true }); Application.Exit();
        }
    }
}
