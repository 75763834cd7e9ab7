/*
 * Drives the launcher's only window. On load it shows cached news, fetches the signed manifest
 * through Updater and applies any launcher self-update. It then diffs the install folder against
 * the manifest to set the Install, Update or Play mode that the main button acts on. Install and
 * verify runs go through Updater.UpdateAsync while a 250 ms timer reads Updater's shared byte
 * counters to draw progress, speed and ETA. One CancellationTokenSource, cancelled when the window
 * closes, stops fetches and downloads. Folder, speed cap and minimize choices are saved to
 * Settings at once, and launching copies the game's old registry settings to its new key first.
 */
using System.Diagnostics;
using System.IO;
using Path = System.IO.Path;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Evtarel.Patch;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Evtarel.Launcher;

public partial class MainWindow : Window
{
    private readonly LauncherConfig _cfg;
    private readonly HttpClient _http;
    /// <summary>
    /// Loaded when the field initializes, before the constructor body may override InstallDir.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Started and stopped around each update run; each tick calls PollProgress.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Samples of (time, cumulative downloaded bytes) from the last three seconds, which
    /// PollProgress uses to average the speed; each update run clears it.
    /// </summary>
    private readonly Queue<(DateTime T, long Bytes)> _speedWindow = new();

    private Updater? _updater;
    private Manifest? _manifest;
    /// <summary>
    /// Set only by SetMode; OnMainButton switches on it to decide whether the button plays, retries
    /// or installs.
    /// </summary>
    private Mode _mode;
    private enum Mode { Busy, Install, Update, Play, None }

    /// <summary>
    /// Returns a Win32 error code, 0 on success; only SetRawDword calls it, so a value keeps the
    /// data length it was read with.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(SafeRegistryHandle key, string name, int reserved, int type, byte[] data, int size);

    public MainWindow(LauncherConfig cfg, HttpClient http, string? installOverride = null, string? fakeState = null)
    {
        _cfg = cfg;
        _http = http;
        if (installOverride != null) _settings.InstallDir = installOverride; // test override, not saved
        InitializeComponent();
        ChannelBadge.Text = cfg.Channel.ToUpperInvariant();
        LauncherVersion.Text = "LAUNCHER " + App.CurrentVersion.ToString(3);
        InstallDirText.Text = _settings.InstallDir;
        InstallDirText.ToolTip = _settings.InstallDir;
        MinimizeBox.IsChecked = _settings.MinimizeOnPlay;
        ShowSpeedLimit();
        _timer.Tick += (_, _) => PollProgress();
        // Cached news shows at once, labelled CACHED, until a live fetch replaces it.
        LoadNews(ReadNewsCache(), "CACHED");
        // Work waits for Loaded so the named controls exist; in test mode Fake fills the window
        // and nothing is fetched.
        Loaded += (_, _) => { if (fakeState != null) Fake(fakeState); else Ready = RefreshAsync(); };
        // Cancelling on close ends any running fetch or download, and their catch blocks then
        // return without touching the UI.
        Closing += (_, _) => _cts.Cancel();
    }

    /// <summary>Completes after the latest manifest refresh.</summary>
    public Task Ready { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Read on each use, so a folder change takes effect in the next refresh.
    /// </summary>
    private string Root => _settings.InstallDir;

    // ----- manifest refresh -----

    private async Task RefreshAsync()
    {
        // Busy disables every button until a final mode is set below or in the catch.
        SetMode(Mode.Busy, "CHECKING", "Contacting the update server...", R("Faint"));
        ErrorText.Visibility = Visibility.Collapsed;
        // Loaded before the try so the catch can still offer PLAY for an installed version.
        var installed = LocalIndex.Load(Root);
        InstalledText.Text = installed.Version ?? "not installed";

        try
        {
            var baseUri = Patch.Patch.CheckBaseUrl(_cfg.BaseUrl);
            _updater = new Updater(_http, baseUri, _cfg.Channel,
                PublicKey.Spki,
                Log.Write);
            var (m, news) = await _updater.FetchAsync(_cts.Token);

            _manifest = m;
            LatestText.Text = m.Version;
            ReleasedText.Text = m.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            GameSizeText.Text = Bytes(m.Files.Sum(f => f.Size));
            if (news != null) { LoadNews(news, "LIVE"); WriteNewsCache(news); }

            // launcher self-update: apply and relaunch even if the game is not installed
            if (await App.SelfUpdateAsync(_updater, m, silent: true, _cts.Token))
            {
                // After a self-update is applied, closing here stops the window from diffing or
                // updating the game.
                Close();
                return;
            }

            Patch.Patch.Validate(m, Root);
            // Scan and Diff read the install folder, so they run on the thread pool; Diff also
            // gets the file names the local index records.
            var plan = await Task.Run(() => Patch.Patch.Diff(m, _updater.Scan(Root, m, installed, false), installed.Files.Keys.ToList()));
            SizeText.Text = plan.DownloadBytes > 0 ? Bytes(plan.DownloadBytes) : "-";

            // Play needs the same version and nothing to download. Install needs an index with no
            // version and no files, so a partial install with files but no version is offered as
            // Update. Example: matching version but one changed file gives Update with 1 file
            // changed.
            if (installed.Version == m.Version && plan.Download.Count == 0)
                SetMode(Mode.Play, "UP TO DATE", "Version " + m.Version + " is installed and ready.", R("Positive"));
            else if (installed.Version == null && installed.Files.Count == 0)
                SetMode(Mode.Install, "NOT INSTALLED", $"Install PACKOUT {m.Version} ({Bytes(plan.DownloadBytes)}).", R("Accent"));
            else
                SetMode(Mode.Update, "UPDATE AVAILABLE", $"{plan.Download.Count} files changed, {Bytes(plan.DownloadBytes)} to download.", R("Accent"));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                                       or ArgumentException or InvalidDataException or JsonException
                                       or SignatureException or UnauthorizedAccessException)
        {
            // A closing window cancels the token; returning here leaves the UI alone while it
            // closes.
            if (_cts.IsCancellationRequested) return;
            Log.Write("Refresh failed: " + e);
            // Only network and timeout failures count as offline; any other listed failure, a
            // signature failure included, shows UPDATE FAILED with its own message.
            var offline = e is HttpRequestException or TaskCanceledException;
            ShowError(offline ? "Cannot reach the update server. Check your connection." : e.Message);
            // With a version installed the game stays playable whatever the failure; without one
            // the button becomes RETRY.
            if (installed.Version != null)
                SetMode(Mode.Play, offline ? "OFFLINE" : "UPDATE FAILED",
                    "You can play the installed version " + installed.Version + ".", offline ? R("Muted") : R("Danger"));
            else
                SetMode(Mode.None, offline ? "OFFLINE" : "UPDATE FAILED", "The game is not installed yet. Try again when online.", R("Danger"));
        }
    }

    private void SetMode(Mode mode, string status, string detail, Brush dot)
    {
        _mode = mode;
        StatusText.Text = status;
        StatusDetail.Text = detail;
        StatusDot.Fill = dot;
        // Busy falls to the default label.
        MainButton.Content = mode switch
        {
            Mode.Install => "INSTALL",
            Mode.Update => "UPDATE",
            Mode.Play => "PLAY",
            Mode.None => "RETRY",
            _ => "PLEASE WAIT",
        };
        MainButton.IsEnabled = mode != Mode.Busy;
        VerifyBtn.IsEnabled = ChangeBtn.IsEnabled = mode != Mode.Busy;
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    // ----- install / update -----

    private async void OnMainButton(object s, RoutedEventArgs e)
    {
        // Busy has no case; its button is disabled anyway.
        switch (_mode)
        {
            case Mode.Play:
                Play();
                break;
            case Mode.None:
                Ready = RefreshAsync();
                await Ready;
                break;
            case Mode.Install or Mode.Update:
                await RunUpdate(full: false);
                break;
        }
    }

    private async void OnVerify(object s, RoutedEventArgs e) => await RunUpdate(full: true);

    private async Task RunUpdate(bool full)
    {
        // Both are set only by a successful refresh, so VERIFY pressed before any refresh succeeds
        // stops here.
        if (_manifest == null || _updater == null)
        {
            ShowError("Verifying needs the update server. Try again when online.");
            return;
        }
        // the game locks its own files
        var gameExe = Path.GetFileNameWithoutExtension(_manifest.Exe);
        // The manifest's executable name and both fixed names are checked, so a game started under
        // either name blocks the run.
        if (new[] { gameExe, "Packout", "Evtarel" }.Any(n => Process.GetProcessesByName(n).Length > 0))
        {
            ShowError("PACKOUT is running. Close the game first.");
            return;
        }
        ErrorText.Visibility = Visibility.Collapsed;
        SetMode(Mode.Busy, full ? "VERIFYING" : "UPDATING",
            full ? "Re-checking every file." : "Installing " + _manifest.Version + ".", R("Accent"));
        // Taken from the saved cap before each run; StepSpeed can change it mid-run. Example: 5120
        // KB/s gives 5,242,880 bytes per second, and 0 is passed as 0.
        _updater.Limiter.BytesPerSecond = _settings.SpeedLimitKBps * 1024L;
        ProgressBlock.Visibility = Visibility.Visible;
        _speedWindow.Clear();
        _timer.Start();
        try
        {
            Log.Write("Update done: " + await _updater.UpdateAsync(Root, _manifest, full, _cts.Token));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or OperationCanceledException)
        {
            // Returning after close still runs the finally, but skips the index reload and the
            // refresh below.
            if (_cts.IsCancellationRequested) return;
            Log.Write("Update failed: " + e);
            ShowError(e is UnauthorizedAccessException
                ? "No write access to " + Root + ". Pick another install folder."
                : "Update failed: " + e.Message);
        }
        finally
        {
            _timer.Stop();
            ProgressBlock.Visibility = Visibility.Collapsed;
        }

        // on failure partial progress is kept (resume); on success re-check
        if (ErrorText.Visibility == Visibility.Visible)
        {
            // The index holds whatever the failed run recorded; no version there means the install
            // is partial and shows as incomplete.
            var ix = LocalIndex.Load(Root);
            InstalledText.Text = ix.Version ?? "incomplete";
            SetMode(Mode.Update, "UPDATE FAILED", "Press UPDATE to resume. Downloaded files are kept.", R("Danger"));
        }
        else
        {
            // A fresh refresh recomputes the mode, sizes and installed version from a new diff.
            Ready = RefreshAsync();
            await Ready;
        }
    }

    private void Play()
    {
        var root = Root;
        // Without a manifest, as after an offline refresh, the new executable name is tried first
        // and the old name otherwise.
        var exe = _manifest?.Exe ?? (File.Exists(Path.Combine(root, "Packout.exe")) ? "Packout.exe" : "Evtarel.exe");
        var path = Path.Combine(root, exe);
        if (!File.Exists(path))
        {
            ShowError("Game not found: " + path + ". Press VERIFY FILES.");
            return;
        }
        Log.Write("Launching " + path);
        try
        {
            // game reads PlayerPrefs from the key its old name created: carry them over once
            if (Path.GetFileName(path).Equals("Packout.exe", StringComparison.OrdinalIgnoreCase))
                MigrateGamePrefs();
            // The file is started directly with the install folder as working directory; a missing
            // or blocked executable throws Win32Exception, caught below.
            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = root, UseShellExecute = false });
            if (_settings.MinimizeOnPlay) WindowState = WindowState.Minimized;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            ShowError("Could not start the game: " + e.Message);
        }
    }

    // ----- progress -----

    private void PollProgress()
    {
        if (_updater == null) return;
        // Updater writes these counters from other threads, so they are read with Interlocked;
        // total is at least 1, so ShowProgress never divides by zero.
        var done = Interlocked.Read(in _updater.BytesDone);
        var total = Math.Max(1L, Interlocked.Read(in _updater.BytesTotal));
        var dl = Interlocked.Read(in _updater.BytesDownloaded);
        var now = DateTime.UtcNow;
        _speedWindow.Enqueue((now, dl));
        while (_speedWindow.Count > 1 && now - _speedWindow.Peek().T > TimeSpan.FromSeconds(3)) _speedWindow.Dequeue();
        var (t0, d0) = _speedWindow.Peek();
        var secs = (now - t0).TotalSeconds;
        // Samples at 0 s with 10 MB and 2.5 s with 15 MB give 5 MB / 2.5 s = 2 MB/s; under 0.2 s
        // of history, as on the first tick, speed is 0.
        var speed = secs > 0.2 ? (dl - d0) / secs : 0;
        // A speed of -1 outside the Downloading phase makes ShowProgress hide the rate and the
        // ETA.
        ShowProgress(_updater.Phase, done, total, _updater.Phase == "Downloading" ? speed : -1, _updater.CurrentFile);
    }

    private void ShowProgress(string phase, long done, long total, double speed, string file)
    {
        // Example: 52,400,000 of 90,500,000 bytes gives 0.579, shown as 58% and a bar at 57.9% of
        // its track width.
        var frac = Math.Clamp(done / (double)total, 0, 1);
        PhaseText.Text = phase.ToUpperInvariant();
        PercentText.Text = $"{frac * 100:0}%";
        Bar.Width = frac * ((FrameworkElement)Bar.Parent).ActualWidth;
        SpeedText.Text = speed >= 0 ? $"{Bytes((long)speed)}/s   {Bytes(done)} / {Bytes(total)}" : $"{Bytes(done)} / {Bytes(total)}";
        // ETA needs more than 1 byte per second: 38,100,000 bytes left at 9,800,000 B/s is about
        // 3.9 s, shown as 0:03.
        EtaText.Text = speed > 1 ? "ETA " + Eta((total - done) / speed) : "";
        FileText.Text = file;
    }

    // ----- game migration / test / settings -----

    /// <summary>The game stores its settings in the registry under the Unity name its
    /// build created: the rename to PACKOUT gives the engine a new, empty key. Copy
    /// everything over once so players keep their settings.
    /// Never overwrites, never moves: only adds the values PACKOUT lacks.</summary>
    internal static void MigrateGamePrefs()
    {
        try
        {
            // The parent is opened writable because the new key is created beneath it; a missing
            // parent or old key means nothing to migrate.
            using var company = Registry.CurrentUser.OpenSubKey(@"Software\DefaultCompany", true);
            using var old = company?.OpenSubKey("My project (1)");
            if (company == null || old == null) return;
            using var cur = company.CreateSubKey("PACKOUT");
            // The marker makes every later launch skip the copy, even if the player has changed
            // settings since.
            if (cur.GetValue("launcher.migratedFromEvtarel") != null) return;
            // Names compare case-insensitively, as the registry does; Add below both checks and
            // records each name.
            var present = cur.GetValueNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var copied = 0;
            foreach (var name in old.GetValueNames())
            {
                if (!present.Add(name)) continue; // already present: keep
                // Expandable strings are read unexpanded so their variables are copied intact.
                var value = old.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var kind = old.GetValueKind(name);
                if (kind == RegistryValueKind.DWord && value is long l)
                    SetRawDword(cur, name, BitConverter.GetBytes(l)); // 8-byte DWORD data is written back raw
                else
                    cur.SetValue(name, value!, kind);
                copied++;
            }
            // Written after the loop, so a failure mid-copy leaves no marker and the next launch
            // copies the values still missing.
            cur.SetValue("launcher.migratedFromEvtarel", 1);
            Log.Write($"Game settings copied to the PACKOUT registry key ({copied} values)");
        }
        catch (Exception e)
        {
            // Any failure is only logged, so the game still launches.
            Log.Write("Game settings not migrated: " + e.Message);
        }
    }

    /// <summary>Writes the DWORD buffer as-is, whatever its length.</summary>
    private static void SetRawDword(RegistryKey key, string name, byte[] data)
    {
        var rc = RegSetValueEx(key.Handle, name, 0, (int)RegistryValueKind.DWord, data, data.Length);
        // The exception carries the Win32 code and ends the migration in its catch.
        if (rc != 0) throw new IOException($"RegSetValueEx {name}: {rc}");
    }

    // ----- test mode -----

    /// <summary>Fake states for end-to-end GUI tests (no network, no files touched).</summary>
    public void Fake(string state)
    {
        // Canned items exercise the news cards without a server; nothing here writes Settings or
        // the news cache.
        var news = new NewsDoc(new List<NewsItem>
        {
            new("patch", "2026.12.16-1830-a1b2c3d", "2026-12-16", "Packout", "## New\n- EVTAREL is now **PACKOUT**: new name, new logo, new launcher.\n- Your install, settings and stash carry over.\n## Fixed\n- Footsteps on metal stairs are audible again.\n- Extract timer no longer resets when you crouch."),
            new("news", "", "2026-12-14", "Playtest this Friday", "Raids open at **20:00**. Press PLAY, pick Online and queue with your squad.\n- Report bugs in the Discord.\n- Logs: the OPEN LOGS button below."),
            new("patch", "2026.12.15-2210-d3b5ce2", "2026-12-15", "Net budget", "- Remote players update at 30 Hz: less bandwidth, same feel.\n- Bullet impacts and muzzle flashes per surface."),
        });
        LoadNews(news, "LIVE");
        LatestText.Text = "2026.12.16-1830-a1b2c3d";
        ReleasedText.Text = "2026-12-16 18:30";
        GameSizeText.Text = "412.6 MB";
        InstalledText.Text = state switch { "install" => "not installed", "play" => "2026.12.16-1830-a1b2c3d", _ => "2026.12.15-2210-d3b5ce2" };
        SizeText.Text = state switch { "install" => "412.6 MB", "play" => "-", _ => "86.3 MB" };
        switch (state)
        {
            case "install":
                SetMode(Mode.Install, "NOT INSTALLED", "Install PACKOUT 2026.12.16-1830-a1b2c3d (412.6 MB).", R("Accent"));
                break;
            case "update":
                SetMode(Mode.Update, "UPDATE AVAILABLE", "37 files changed, 86.3 MB to download.", R("Accent"));
                break;
            case "play":
                SetMode(Mode.Play, "UP TO DATE", "Version 2026.12.16-1830-a1b2c3d is installed and ready.", R("Positive"));
                break;
            case "error":
                ShowError("Update failed: Packout_Data/sharedassets0.assets failed its SHA-256 check");
                SetMode(Mode.Update, "UPDATE FAILED", "Press UPDATE to resume. Downloaded files are kept.", R("Danger"));
                break;
            default: // busy
                SetMode(Mode.Busy, "UPDATING", "Installing 2026.12.16-1830-a1b2c3d.", R("Accent"));
                ProgressBlock.Visibility = Visibility.Visible;
                // Lays the window out first, so the bar's track has a width when ShowProgress
                // sizes the bar.
                UpdateLayout();
                ShowProgress("Downloading", 52_400_000, 90_500_000, 9.8e6,
                    "Packout_Data/StreamingAssets/aa/StandaloneWindows64/map01_assets_all.bundle");
                break;
        }
    }

    // ----- settings UI -----

    private async void OnChangeFolder(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose the PACKOUT install folder",
            InitialDirectory = Directory.Exists(Root) ? Root : null,
        };
        // Cancelling the dialog keeps the current folder and skips the refresh.
        if (dlg.ShowDialog(this) != true) return;
        // an existing game folder that holds files of its own gets a PACKOUT subfolder,
        // so a manual install inside it is never shadowed by a second one
        var target = dlg.FolderName;
        // Example: a non-empty Games folder without a launcher index becomes Games\PACKOUT; an
        // empty folder or one holding an index is used as chosen.
        if (Directory.EnumerateFileSystemEntries(target).Any() && !File.Exists(LocalIndex.PathFor(target)))
            target = Path.Combine(target, "PACKOUT");
        _settings.InstallDir = target;
        // Saved at once, unlike the install override passed to the constructor.
        _settings.Save();
        InstallDirText.Text = target;
        InstallDirText.ToolTip = target;
        Ready = RefreshAsync();
        await Ready;
    }

    // the caps the players can pick; a saved value off the list counts as the first step
    private static readonly int[] SpeedSteps = { 0, 1024, 2048, 5120, 10240, 25600, 51200 };

    private void OnSpeedDown(object s, RoutedEventArgs e) => StepSpeed(-1);
    private void OnSpeedUp(object s, RoutedEventArgs e) => StepSpeed(1);

    private void StepSpeed(int dir)
    {
        // IndexOf gives -1 for a value off the list, clamped to step 0.
        var idx = Math.Max(0, Array.IndexOf(SpeedSteps, _settings.SpeedLimitKBps));
        // Adding the length before the modulo wraps both ends: down from 0 gives 51200, up from
        // 51200 gives 0 (unlimited); an off-list 3000 pressed up gives 1024.
        _settings.SpeedLimitKBps = SpeedSteps[(idx + dir + SpeedSteps.Length) % SpeedSteps.Length];
        _settings.Save();
        // A running download picks up the new cap at once.
        if (_updater != null) _updater.Limiter.BytesPerSecond = _settings.SpeedLimitKBps * 1024L;
        ShowSpeedLimit();
    }

    private void ShowSpeedLimit()
    {
        // Steps are KB/s shown as MB/s: 1024 gives 1 MB/s, 5120 gives 5 MB/s.
        SpeedLimitText.Text = _settings.SpeedLimitKBps == 0
            ? "UNLIMITED"
            : $"{_settings.SpeedLimitKBps / 1024.0:0.#} MB/s";
    }

    private void OnMinimizeBox(object s, RoutedEventArgs e)
    {
        _settings.MinimizeOnPlay = MinimizeBox.IsChecked == true;
        _settings.Save();
    }

    private void OnOpenLogs(object s, RoutedEventArgs e)
    {
        // Created first so Explorer opens a folder that exists.
        Directory.CreateDirectory(Log.DirPath);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Log.DirPath + "\"") { UseShellExecute = true });
    }

    private void OnMinimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object s, RoutedEventArgs e) => Close();

    // ----- news -----

    private static readonly string NewsCache = Path.Combine(Settings.Dir, "news-cache.json");

    private void LoadNews(NewsDoc? news, string source)
    {
        // Null or empty news leaves the current cards, so a live fetch with no items keeps the
        // cached ones.
        if (news?.Items is not { Count: > 0 }) return;
        NewsList.Children.Clear();
        for (var i = 0; i < news.Items.Count; i++)
            NewsList.Children.Add(Markdown.Card(news.Items[i], i == 0));
        // LIVE clears the label; any other source name is shown beside the heading.
        NewsSource.Text = source == "LIVE" ? "" : source;
    }

    private static NewsDoc? ReadNewsCache()
    {
        // A missing cache file throws FileNotFoundException, an IOException, so it yields null
        // just like a corrupt one.
        try { return JsonSerializer.Deserialize<NewsDoc>(File.ReadAllText(NewsCache), Patch.Patch.Json); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static void WriteNewsCache(NewsDoc n)
    {
        try
        {
            Directory.CreateDirectory(Settings.Dir);
            // Only IOException is swallowed here; other failures propagate to the caller.
            File.WriteAllText(NewsCache, JsonSerializer.Serialize(n, Patch.Patch.Json));
        }
        catch (IOException) { }
    }

    // ----- helpers -----

    private static Brush R(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Binary units: 3,072 bytes gives 3 KB, 5,000,000 bytes 4.8 MB, 1,073,741,824 bytes 1.00 GB.
    /// </summary>
    private static string Bytes(long b) => b switch
    {
        >= 1024 * 1024 * 1024 => $"{b / 1024.0 / 1024 / 1024:0.00} GB",
        >= 1024 * 1024 => $"{b / 1024.0 / 1024:0.0} MB",
        >= 1024 => $"{b / 1024.0:0} KB",
        _ => $"{b} B",
    };

    /// <summary>
    /// An hour or more switches format: 3,725 s gives 1h 02m, 125 s gives 2:05.
    /// </summary>
    private static string Eta(double s) => s switch
    {
        >= 3600 => $"{(int)(s / 3600)}h {(int)(s % 3600 / 60):00}m",
        _ => $"{(int)(s / 60)}:{(int)(s % 60):00}",
    };
}
