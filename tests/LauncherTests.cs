/*
 * Drives the launcher in two ways. In this process, it sets the private static Root by reflection
 * and hosts a Launcher form on the shared Ui loop. As a separate mono process, it runs the
 * launcher through Harness.Launch with install and uninstall arguments. The window tests find
 * label texts by prefix among the form's top-level controls, and the release test calls the
 * private VerifyEnvelope directly. MerchantControlTests runs the control executable of a laid-out
 * root and waits for the merchant address to reach the opener hook that Harness.Opener prepared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>The launcher window, install, "Start service" and uninstall.</summary>
public class LauncherTests
{
    static Ui Window(string root)
    {
        // What Main does with --installation-root.
        typeof(Launcher).GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, root);
        // Root is static, so each window test overwrites it with its own root before the form is
        // built.
        return new Ui(() => new ApplicationContext(new Launcher()));
    }
    static string Text(Ui ui, string start)
    {
        // Returns null when no control's text starts with the prefix, so WaitFor keeps polling
        // until the label is filled in.
        return ui.Send(() => ui.App.MainForm.Controls.Cast<Control>().Select(c => c.Text).FirstOrDefault(t => t.StartsWith(start)));
    }

    [Fact]
    public void WindowShowsTheInstalledVersionAndEndsItsCheckInItsFailureText()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Window(root))
            {
                // The test waits for the update check to end in its failure text, and then expects
                // the latest version to read unavailable.
                Harness.WaitFor(() => Text(ui, "Update check failed: ") != null, 60, "the update check to fail");
                Assert.Equal("Installed version: 1.0.0", Text(ui, "Installed version"));
                Assert.Equal("Latest version: unavailable", Text(ui, "Latest version"));
                Assert.True(ui.Send(() => ui.App.MainForm.Visible));
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void ReleaseNotSignedWithTheBuiltInKeyIsRefused()
    {
        using (var other = new RSACryptoServiceProvider(2048))
        {
            // A complete release payload signed with a freshly generated 2048-bit key. Checking it
            // against the launcher's built-in key must fail.
            var payload = Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"sha256\":\"00\",\"size\":1,\"chunks\":[{\"url\":\"/files/windows/a\",\"sha256\":\"00\",\"size\":1}]}");
            var envelope = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(other.SignData(payload, "SHA256")) + "\"}";
            var verify = typeof(Launcher).GetMethod("VerifyEnvelope", BindingFlags.NonPublic | BindingFlags.Static);
            // A call through reflection wraps the thrown exception in TargetInvocationException,
            // so the message is read from the inner exception.
            var error = Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, new object[] { envelope }));
            Assert.Equal("Release signature is invalid.", error.InnerException.Message);
        }
    }

    [Fact]
    public void LauncherHoldsBothProgramsAndAnUnattendedInstallWithNoReleaseFails()
    {
        foreach (var name in new[] { "MerchantBootstrap.exe", "MerchantControl.exe" })
            using (var resource = typeof(Launcher).Assembly.GetManifestResourceStream(name))
            using (var bytes = new MemoryStream())
            {
                // Each embedded program is loaded from its resource bytes. A non-null EntryPoint
                // shows it is an executable assembly.
                resource.CopyTo(bytes);
                Assert.NotNull(Assembly.Load(bytes.ToArray()).EntryPoint);
            }
        // NewRoot(false) only creates an empty folder. The unattended install must exit with 1 and
        // leave the folder empty.
        var root = Harness.NewRoot(false);
        try
        {
            using (var install = Harness.Launch("--install --installation-root \"" + root + "\""))
            {
                Assert.True(install.WaitForExit(90000));
                Assert.Equal(1, install.ExitCode);
            }
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void StartServiceRunsTheBootstrapWhichStartsTheBackgroundService()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Window(root))
            {
                Harness.WaitFor(() => Text(ui, "Installed version: 1.0.0") != null, 30, "the window");
                // The click is posted to the loop thread only after the installed-version label
                // has appeared. The device's seenAt stops being null once the background service
                // reports, and the game must then be hidden.
                ui.Post(() => ui.App.MainForm.Controls.OfType<Button>().Single(b => b.Text == "Start service").PerformClick());
                Harness.WaitFor(() => Harness.Room(root, "/api/merchant/device")["seenAt"] != null, 60, "the service's heartbeat");
                Assert.False(Harness.GameVisible(root));
            }
        }
        finally { Harness.Clean(root); }
    }

    static int Uninstall(string arguments)
    {
        // Runs the launcher's uninstall pass as its own process, allows up to a minute and returns
        // its exit code.
        using (var run = Harness.Launch("--uninstall-run " + arguments)) { Assert.True(run.WaitForExit(60000)); return run.ExitCode; }
    }

    [Fact]
    public void UninstallKeepsOnlyControlOrDeletesTheRootAndRefusesAnUnsafeRoot()
    {
        var root = Harness.NewRoot();
        var home = Harness.NewRoot(false);
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "control"));
            File.WriteAllText(Path.Combine(root, "control", "window.json"), "{}");
            // --keep-data must leave only the control folder, with the window.json written just
            // above. --delete-data must then remove the root itself.
            Assert.Equal(0, Uninstall("--installation-root \"" + root + "\" --keep-data"));
            Assert.Equal(new[] { Path.Combine(root, "control") }, Directory.GetFileSystemEntries(root));
            Assert.Equal(0, Uninstall("--installation-root \"" + root + "\" --delete-data"));
            Assert.False(Directory.Exists(root));
            // The user's profile folder is one of the roots that ValidateRoot refuses.
            File.WriteAllText(Path.Combine(home, "kept"), "");
            // env points HOME at the temporary folder that also serves as the root. The run must
            // fail, and the file inside must survive.
            using (var run = Harness.Start("env", "HOME=\"" + home + "\" mono \"" + Harness.Launcher + "\" --uninstall-run --installation-root \"" + home + "\" --delete-data"))
            {
                Assert.True(run.WaitForExit(60000));
                Assert.NotEqual(0, run.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(home, "kept")));
        }
        finally { Harness.Clean(root); Harness.Clean(home); }
    }
}

/// <summary>The merchant control app in the root has the launcher open the merchant web app.</summary>
public class MerchantControlTests
{
    [Fact]
    public void ControlAppOpensTheMerchantWebApp()
    {
        var root = Harness.NewRoot();
        try
        {
            // The opener hook is prepared before the control program runs so that the address is
            // recorded when opened. The control program must exit within 30 seconds, and the
            // address is polled separately afterwards.
            Harness.Opener(Constants.Origin + "/merchant");
            using (var control = Harness.Start(Path.Combine(root, "CLANPARTY-Merchant-Control.exe"), "")) Assert.True(control.WaitForExit(30000));
            Harness.WaitFor(() => Harness.WasOpened(Constants.Origin + "/merchant"), 30, "the merchant web app's address");
        }
        finally { Harness.Clean(root); }
    }
}
