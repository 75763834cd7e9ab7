/*
 * End-to-end tests for Updater against a Release served on loopback. Each test publishes through
 * Release, runs FetchAsync or UpdateAsync, and then checks the installed files, the returned
 * counts and the saved LocalIndex. They cover signature, channel and version checks on fetch,
 * fresh installs, patches that keep protected files, hash failures, cancelling under a speed
 * limit, and quick against full scans.
 */
using System.Text;
using Evtarel.Patch;

namespace EvtarelPatch.Tests;

public class UpdaterTests
{
    /// <summary>
    /// a.bin and b.bin hold the same text, so they share one object; old.bin is dropped in v2.
    /// </summary>
    static readonly Dictionary<string, string> V1 = new()
    {
        ["Packout.exe"] = "game v1",
        ["Data/a.bin"] = "shared bytes",
        ["Data/b.bin"] = "shared bytes",
        ["Data/old.bin"] = "dropped in v2",
    };

    [Fact]
    public async Task FetchGivesTheSignedManifestAndNews()
    {
        using var r = new Release();
        r.Publish("1.0", V1);
        // news.json is optional and sits beside latest.json under the channel.
        r.Write("channels/stable/news.json", Encoding.UTF8.GetBytes(
            """{"items":[{"kind":"patch","version":"1.0","date":"2026-12-01","title":"First","markdown":"- hi"}]}"""));

        var (m, news) = await r.Updater().FetchAsync(default);

        Assert.Equal("1.0", m.Version);
        Assert.Equal(4, m.Files.Count);
        Assert.Equal("First", Assert.Single(news!.Items).Title);
    }

    [Fact]
    public async Task FetchWithoutNewsStillGivesTheManifest()
    {
        using var r = new Release();
        r.Publish("1.0", V1);
        var (m, news) = await r.Updater().FetchAsync(default);
        Assert.Equal("1.0", m.Version);
        Assert.Null(news);
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("other key")]
    [InlineData("not base64")]
    [InlineData("other channel")]
    [InlineData("other version")]
    public async Task FetchRefusesWhatTheKeyDidNotSignForThisRelease(string fault)
    {
        using var r = new Release();
        r.Publish("1.0", V1, channel: fault == "other channel" ? "beta" : "stable",
                  manifestVersion: fault == "other version" ? "0.9" : null);
        var manifest = Path.Combine(r.Dir, "manifests", "1.0.json");
        if (fault == "changed")
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Data/old.bin", "Data/new.bin"));
        if (fault == "not base64")
            r.Write("manifests/1.0.json.sig", "%%%"u8.ToArray());
        var key = fault == "other key" ? Signing.NewKey().PublicKeySpki : null;

        await Assert.ThrowsAsync<SignatureException>(() => r.Updater(key).FetchAsync(default));
    }

    [Fact]
    public async Task FreshInstallWritesEveryFileAndSavesTheVersion()
    {
        using var r = new Release();
        var m = r.Publish("1.0", V1);
        var u = r.Updater();

        var res = await u.UpdateAsync(r.Root, m, false, default);

        foreach (var (path, text) in V1) Assert.Equal(text, r.Read(path));
        // Four files come from three objects, because a.bin and b.bin share one.
        Assert.Equal(4, res.FilesWritten);
        Assert.Equal(3, res.Objects);
        // The two paths that share an object download it once.
        Assert.Equal(m.Files.DistinctBy(f => f.Sha256).Sum(f => f.Size), res.BytesDownloaded);
        // The progress counters finish equal after a full run.
        Assert.Equal(u.BytesTotal, u.BytesDone);
        var ix = LocalIndex.Load(r.Root);
        Assert.Equal("1.0", ix.Version);
        Assert.Equal(4, ix.Files.Count);
        // The temp folder under .evtarel is removed after success.
        Assert.False(Directory.Exists(Path.Combine(r.Root, ".evtarel", "tmp")));
    }

    [Fact]
    public async Task UpdateDownloadsOnlyTheChangeAndDeletesDroppedButNeverProtectedFiles()
    {
        using var r = new Release();
        await r.Updater().UpdateAsync(r.Root, r.Publish("1.0", V1), false, default);
        // Runtime data, listed in an index as an older launcher might have left it.
        var ix = LocalIndex.Load(r.Root);
        // These paths are listed in the index but not in v2; they are under Logs/ or UserData/ or
        // end in .log, so the update must keep them.
        foreach (var p in new[] { "Logs/run.txt", "UserData/save.dat", "Data/crash.log" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(r.Root, p))!);
            File.WriteAllText(Path.Combine(r.Root, p), "keep");
            // Size 4 matches the "keep" text; the all-zero hash marks the entry only as listed.
            ix.Files[p] = new IndexEntry(4, 0, new string('0', 64));
        }
        ix.Save(r.Root);
        var v2 = new Dictionary<string, string>(V1) { ["Packout.exe"] = "game v2" };
        v2.Remove("Data/old.bin");

        var res = await r.Updater().UpdateAsync(r.Root, r.Publish("2.0", v2), false, default);

        Assert.Equal("game v2", r.Read("Packout.exe"));
        // Only Packout.exe changed, so 1 file, 1 object and 7 bytes ("game v2"); the one deletion
        // is Data/old.bin, and a.bin and b.bin stay as they are.
        Assert.Equal((1, 1, "game v2".Length, 1), (res.FilesWritten, res.Objects, res.BytesDownloaded, res.Deleted));
        Assert.False(File.Exists(Path.Combine(r.Root, "Data/old.bin")));
        Assert.Equal("keep", r.Read("Logs/run.txt"));
        Assert.Equal("keep", r.Read("UserData/save.dat"));
        Assert.Equal("keep", r.Read("Data/crash.log"));
        Assert.Equal("2.0", LocalIndex.Load(r.Root).Version);
    }

    [Fact]
    public async Task CorruptObjectFailsItsHashCheckAndLeavesNoVersion()
    {
        using var r = new Release();
        var m = r.Publish("1.0", V1);
        var exe = m.Files[0];
        // "game v!" has the same 7 bytes as "game v1", so the size matches and only the hash check
        // can catch it.
        r.Write(Patch.ObjectPath(exe.Sha256), "game v!"u8.ToArray());

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => r.Updater().UpdateAsync(r.Root, m, false, default));

        Assert.Equal("Packout.exe failed its SHA-256 check", e.Message);
        // After the failure there is no exe, no .part file and no saved version.
        Assert.False(File.Exists(Path.Combine(r.Root, "Packout.exe")));
        Assert.False(File.Exists(Path.Combine(r.Root, ".evtarel", "tmp", exe.Sha256 + ".part")));
        Assert.Null(LocalIndex.Load(r.Root).Version);
    }

    [Fact]
    public async Task DownloadHoldsToTheLimitUntilCancelled()
    {
        using var r = new Release();
        // A single 20,000-byte file.
        var m = r.Publish("1.0", new() { ["Packout.exe"] = new string('x', 20_000) });
        var u = r.Updater();
        u.Limiter.BytesPerSecond = 1_000;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        // 20 KB at 1 KB/s owes 20 s, so only the cancel can end the run.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => u.UpdateAsync(r.Root, m, false, cts.Token));
        // A cancelled run writes no file and saves no version.
        Assert.False(File.Exists(Path.Combine(r.Root, "Packout.exe")));
        Assert.Null(LocalIndex.Load(r.Root).Version);
    }

    [Fact]
    public async Task QuickScanTrustsTheIndexAndFullScanRehashes()
    {
        using var r = new Release();
        var m = r.Publish("1.0", V1);
        var u = r.Updater();
        await u.UpdateAsync(r.Root, m, false, default);
        // Same size, same write time, other bytes.
        var exe = Path.Combine(r.Root, "Packout.exe");
        // Restoring the old write time keeps size and time equal to the index, so only the bytes
        // differ.
        var time = File.GetLastWriteTimeUtc(exe);
        File.WriteAllText(exe, "game v!");
        File.SetLastWriteTimeUtc(exe, time);
        var ix = LocalIndex.Load(r.Root);

        // The quick scan takes the hash from the index when size and time match; the full scan
        // rereads the file and sees the new bytes.
        Assert.Equal(m.Files[0].Sha256, u.Scan(r.Root, m, ix, full: false)["Packout.exe"]);
        Assert.Equal(Release.Sha("game v!"u8.ToArray()), u.Scan(r.Root, m, ix, full: true)["Packout.exe"]);

        // A verify run puts the file right again.
        await u.UpdateAsync(r.Root, m, true, default);
        Assert.Equal("game v1", r.Read("Packout.exe"));
    }
}
