using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Built twice by DockPartyLauncher.csproj and embedded in the launcher: as MerchantBootstrap.exe,
/// which the Run entry and "Start service" start, and with MERCHANT_CONTROL as MerchantControl.exe,
/// which the "Merchant Controls" shortcuts open. Both stand in the installation root.
/// </summary>
static class MerchantStart
{
    static void Main()
    {
        string root = Path.GetDirectoryName(typeof(MerchantStart).Assembly.Location);
        // ConfigureMerchantStartup rewrites this file on every install with the installed launcher.
        string launcher = File.ReadAllText(Path.Combine(root, "runtime-launcher.txt")).Trim();
#if MERCHANT_CONTROL
        Process.Start(new ProcessStartInfo(launcher, "--merchant") { UseShellExecute = false, WorkingDirectory = root });
#else
        Process.Start(new ProcessStartInfo(launcher, "--background --runtime-root \"" + root + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
#endif
    }
}
