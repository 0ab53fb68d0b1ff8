/*
 * Hosts MerchantRuntime in this process on the shared Ui loop and drives it by clicking its tray
 * menu items, found by text through the private tray field. Serve takes a tray tooltip containing
 * "Port" as the sign that the service is ready. The tests check effects through the room service's
 * HTTP endpoints, the game's X window, and the message boxes the runtime shows, which Ui.Answer
 * reads and closes. ResetPassword runs one reset: click the item, fill the dialog's only text box,
 * confirm with OK, and return the text of the message box that follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

/// <summary>The items of the tray menu that MerchantRuntime builds, clicked in this process.</summary>
public class TrayTests
{
    /// <summary>
    /// Reads NotifyIcon.Text on the loop thread, which owns the runtime's controls.
    /// </summary>
    static string Tray(Ui ui) { return ui.Send(() => Harness.Field<NotifyIcon>(ui.App, "tray").Text); }
    static Ui Serve(string root)
    {
        var ui = new Ui(() => new MerchantRuntime(root));
        Harness.WaitFor(() => Tray(ui).Contains("Port"), 60, "the service to be ready");
        return ui;
    }
    static bool Paired(string root) { return (bool)Harness.Room(root, "/api/merchant/device")["paired"]; }
    static string ResetPassword(Ui ui, string password)
    {
        ui.Click("Reset merchant password");
        var dialog = ui.Dialog();
        // The text is set on the loop thread. Single fails the test unless the dialog holds
        // exactly one text box.
        ui.Send(() => dialog.Controls.OfType<TextBox>().Single().Text = password);
        ui.Close(dialog, DialogResult.OK);
        return ui.Answer();
    }

    [Fact]
    public void ShowAndHideGamePlaceTheWindowAtTheSavedLayoutAndReportIt()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Serve(root))
            {
                ui.Click("Show game");
                Harness.WaitFor(() => Harness.GameVisible(root), 30, "the game to show");
                var display = Harness.Display();
                // The expected default layout is 60% of the display, rounded and centred. On
                // 1920×1080 that is 1152×648 at (384, 216).
                int width = (int)Math.Round(display[0] * 0.6), height = (int)Math.Round(display[1] * 0.6);
                Assert.Equal(new[] { (display[0] - width) / 2, (display[1] - height) / 2, width, height }, Harness.GameBounds(root));
                Harness.WaitFor(() => Harness.DeviceState(root)["visible"].Equals(true), 30, "the result");
                // A tray action's result carries no requestId, unlike a phone command's, and its
                // message names the tray as the source.
                var result = Harness.Results(root).Last();
                Assert.Null(result["requestId"]);
                Assert.Equal("Screen updated from PC tray", result["message"]);
                ui.Click("Hide game");
                Harness.WaitFor(() => !Harness.GameVisible(root) && Harness.DeviceState(root)["visible"].Equals(false), 30, "the game to hide");
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void PairingShowsACodeAMerchantCanUseAndResetAsksThenUnpairs()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Serve(root))
            {
                ui.Click("Pair merchant device");
                var text = ui.Answer();
                Assert.Contains(Harness.Origin(root) + "/merchant/", text);
                Assert.Contains("Expires: ", text);
                // Takes the six-digit code from the message box. The wrong-code probe uses 000000,
                // or 000001 if the real code is 000000, so it always differs.
                var code = Regex.Match(text, @"Pairing code: (\d{6})").Groups[1].Value;
                // Creating the account returns a session that authorizes both pair calls. The
                // wrong code must get 403 and the shown code 200.
                var session = (string)Harness.Room(root, "/api/merchant/account", new { password = "merchant password 1" })["session"];
                Assert.Equal(403, Harness.Room(root, "/api/merchant/pair", new { code = code == "000000" ? "000001" : "000000" }, session)["status"]);
                Assert.Equal(200, Harness.Room(root, "/api/merchant/pair", new { code }, session)["status"]);
                ui.Click("Reset merchant pairing");
                // Answering No to the confirmation must keep the PC paired. Answering Yes unpairs
                // it and is followed by a message box with a fresh pairing code.
                Assert.StartsWith("Unpair this PC from its merchant?", ui.Answer(DialogResult.No));
                Assert.True(Paired(root));
                ui.Click("Reset merchant pairing");
                ui.Answer(DialogResult.Yes);
                Assert.Matches(@"Pairing code: \d{6}", ui.Answer());
                Assert.False(Paired(root));
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void PasswordResetRefusesShortOnesNeedsAnAccountAndThenTakesTheNewPassword()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Serve(root))
            {
                // The length rule is checked before the account rule, so a short password is
                // refused even with no account. A long one reports the missing account until an
                // account is created with the old password.
                Assert.Equal("Use at least 12 characters.", ResetPassword(ui, "short"));
                Assert.Equal("Set up the merchant account first, then try again.", ResetPassword(ui, "new password 2"));
                Harness.Room(root, "/api/merchant/account", new { password = "old password 1" });
                Assert.StartsWith("Password reset. ", ResetPassword(ui, "new password 2"));
                // After the reset, the new password must log in with 200 and the old one must be
                // rejected with 401.
                Assert.Equal(200, Harness.Room(root, "/api/merchant/login", new { password = "new password 2" })["status"]);
                Assert.Equal(401, Harness.Room(root, "/api/merchant/login", new { password = "old password 1" })["status"]);
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void LocalPagesOpenOnceTheServiceIsReadyAndSayNotReadyBefore()
    {
        // bare is an empty, un-laid-out root, so its runtime has no ready service. Both the menu
        // item and the icon's double click must report that.
        var bare = Harness.NewRoot(false);
        var root = Harness.NewRoot();
        try
        {
            using (var ui = new Ui(() => new MerchantRuntime(bare)))
            {
                ui.Click("Open merchant controls");
                Assert.StartsWith("The local room service is not ready.", ui.Answer());
                // The icon's double click opens the same controls.
                ui.Post(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Harness.Field<NotifyIcon>(ui.App, "tray"), new object[] { EventArgs.Empty }));
                Assert.StartsWith("The local room service is not ready.", ui.Answer());
            }
            using (var ui = Serve(root))
            {
                // The hook must exist before the click so that the venue setup address is recorded
                // when opened.
                Harness.Opener(Harness.Origin(root) + "/merchant/access.html");
                ui.Click("Venue setup & backups");
                Harness.WaitFor(() => Harness.WasOpened(Harness.Origin(root) + "/merchant/access.html"), 30, "the venue setup page");
            }
        }
        finally { Harness.Clean(bare); Harness.Clean(root); }
    }

    [Fact]
    public void RestartStartsEverythingAgainHiddenAndQuitEndsItAndTheTray()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Serve(root))
            {
                // Single requires exactly one room service and one game before the restart.
                // Afterwards each must be a different single pid, the game hidden, and the tooltip
                // showing "Hidden · Port".
                int service = Harness.RoomService(root).Single(), game = Harness.Game(root).Single();
                ui.Click("Restart service");
                Harness.WaitFor(() => Harness.RoomService(root).Single() != service && Harness.Game(root).Single() != game && !Harness.GameVisible(root) && Tray(ui).Contains("Hidden · Port"), 60, "a new service and game, hidden");
                // Quit must end the application context's thread, as seen through Ended, and leave
                // no room service, game or player-start process for the root.
                ui.Click("Quit background service");
                Assert.True(ui.Ended(30000));
                Assert.Empty(Harness.RoomService(root));
                Assert.Empty(Harness.Game(root));
                Assert.Empty(Harness.Pids(root, "player-start"));
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void OneOwnerPerRootAndTheInstallersStopRequestEndsTheService()
    {
        var root = Harness.NewRoot();
        try
        {
            using (var ui = Serve(root))
            {
                // While the first runtime owns the root, a second runtime for the same root
                // reports IsOwner false and is disposed at once.
                Assert.True(MerchantRuntime.IsRunning(root));
                using (var second = new MerchantRuntime(root)) Assert.False(second.IsOwner);
                // The installer's stop request is waited on synchronously. Afterwards the root no
                // longer reports a running runtime, and the tray app ends together with its
                // processes.
                InstallLifecycle.StopRuntime(root).Wait();
                Assert.False(MerchantRuntime.IsRunning(root));
                Assert.True(ui.Ended(30000));
                Assert.Empty(Harness.RoomService(root));
                Assert.Empty(Harness.Game(root));
            }
        }
        finally { Harness.Clean(root); }
    }
}
