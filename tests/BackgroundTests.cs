/*
 * Runs the launcher's background mode as its own mono process on a fresh root. It checks the game
 * through the room service's device endpoints and the game's X window. Serve starts the process
 * and waits until the device state says hidden and exactly one game process runs for the root.
 * Command posts a phone command, keeps the requestId the room service returns, and polls the
 * posted results until one carries that id. Each test ends the root's processes and deletes it in
 * finally, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The background service started as a process, and the phone's screen commands.</summary>
public class BackgroundTests
{
    static string Serve()
    {
        var root = Harness.NewRoot();
        Harness.Launch("--background --runtime-root \"" + root + "\"");
        // Both parts must hold at once: the device state reporting hidden, and Game finding
        // exactly one DockParty.exe under this root's versions folder.
        Harness.WaitFor(() => Harness.DeviceState(root)["visible"].Equals(false) && Harness.Game(root).Length == 1, 60, "the service to hide the game");
        return root;
    }
    static Dictionary<string, object> Command(string root, object command)
    {
        var id = (string)Harness.Room(root, "/api/merchant/commands", command)["requestId"];
        Dictionary<string, object> result = null;
        // The assignment inside the lambda keeps the matching result. WaitFor treats a throwing
        // condition as false, so polling before any results exist just retries.
        Harness.WaitFor(() => (result = Harness.Results(root).FirstOrDefault(r => (string)r["requestId"] == id)) != null, 30, "the command's result");
        return result;
    }

    [Fact]
    public void ServiceStartsTheGameHiddenAndRestartsItWhenItDies()
    {
        var root = Serve();
        try
        {
            Assert.False(Harness.GameVisible(root));
            Assert.Single(Harness.RoomService(root));
            // A successful start gives fresh retries, so a fourth crash is restarted too.
            for (int crash = 1; crash <= 4; crash++)
            {
                // Each round takes the one current game pid and kills it. It then waits for a
                // different pid whose window is unmapped, with the device state still saying
                // hidden.
                var first = Harness.Game(root).Single();
                using (var game = Process.GetProcessById(first)) game.Kill();
                Harness.WaitFor(() => Harness.Game(root).Single() != first && Harness.DeviceState(root)["visible"].Equals(false) && !Harness.GameVisible(root), 60, "the game to come back hidden");
            }
        }
        finally { Harness.Clean(root); }
    }

    [Fact]
    public void ScreenCommandsPlaceShowAndHideTheGameAndBadOnesChangeNothing()
    {
        var root = Serve();
        try
        {
            var display = Harness.Display();
            // Half of each display dimension, by integer division. On a 1920×1080 display a
            // size-50 show gives 960×540, at 0,0 for top-left and at 960,540 for bottom-right.
            int width = display[0] / 2, height = display[1] / 2;
            Assert.Equal(true, Command(root, new { command = "show", position = "top-left", size = 50 })["ok"]);
            Assert.Equal(new[] { 0, 0, width, height }, Harness.GameBounds(root));
            Assert.True(Harness.GameVisible(root));
            // A layout command without a size keeps the 50 from the previous show, and the window
            // stays visible.
            Assert.Equal(true, Command(root, new { command = "layout", position = "bottom-right" })["ok"]);
            Assert.Equal(new[] { display[0] - width, display[1] - height, width, height }, Harness.GameBounds(root));
            Assert.True(Harness.GameVisible(root));
            Assert.Equal(true, Command(root, new { command = "hide" })["ok"]);
            Assert.False(Harness.GameVisible(root));
            // The saved layout is snapshotted after hide. Both rejected commands must leave
            // window.json unchanged and the game hidden.
            var saved = File.ReadAllText(Path.Combine(root, "control", "window.json"));
            var size = Command(root, new { command = "show", size = 33 });
            Assert.Equal(false, size["ok"]);
            Assert.Equal("Size must be 20–100 in steps of 5.", size["message"]);
            var position = Command(root, new { command = "layout", position = "middle" });
            Assert.Equal(false, position["ok"]);
            Assert.Equal("Invalid screen position.", position["message"]);
            Assert.Equal(saved, File.ReadAllText(Path.Combine(root, "control", "window.json")));
            Assert.False(Harness.GameVisible(root));
        }
        finally { Harness.Clean(root); }
    }
}
