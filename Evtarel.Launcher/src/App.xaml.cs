/*
 * The launcher's start: reads launcher.json, makes the one HttpClient and opens MainWindow.
 * Command line: --install <folder> (an install folder for tests, not saved) and
 * --fake install|update|play|error|busy (fills the window without a network).
 * SelfUpdateAsync replaces the running exe with a newer launcher from the manifest.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Evtarel.Patch;

namespace Evtarel.Launcher;

public partial class App : Application
{
    public static Version CurrentVersion { get; } = typeof(App).Assembly.GetName().Version!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? Arg(string name)
        {
            var i = Array.IndexOf(e.Args, name);
            return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null;
        }
        new MainWindow(LauncherConfig.Load(), new HttpClient(), Arg("--install"), Arg("--fake")).Show();
    }

    /// <summary>
    /// True when the manifest's launcher is newer than this one and now stands in place of the
    /// running exe and has been started; false when there is nothing newer.
    /// </summary>
    public static async Task<bool> SelfUpdateAsync(Updater updater, Manifest m, bool silent, CancellationToken ct)
    {
        if (m.Launcher is not { } l || !Version.TryParse(l.Version, out var v) || v <= CurrentVersion)
            return false;
        var exe = Environment.ProcessPath!;
        try
        {
            Log.Write($"Updating the launcher from {CurrentVersion} to {l.Version}");
            await updater.DownloadObjectAsync(l.Sha256, l.Size, exe + ".part", "Launcher " + l.Version, ct);
            // A running exe can be renamed but not overwritten.
            File.Move(exe, exe + ".old", true);
            File.Move(exe + ".part", exe);
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            return true;
        }
        catch (Exception e) when (silent && e is not OperationCanceledException)
        {
            Log.Write("Launcher update failed: " + e);
            return false;
        }
    }
}
