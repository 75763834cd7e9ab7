/*
 * Unit tests for Patch's checks (SafePath, Validate, CheckBaseUrl, Diff), for RateLimiter's timing
 * and for LocalIndex's handling of an unreadable file. M builds a manifest that the good-manifest
 * test shows passes Validate, and each entry in BadManifests changes it to break one rule. The
 * timing test allows wide upper bounds so that a slow machine does not fail it.
 */
using System.Diagnostics;
using Evtarel.Patch;

namespace EvtarelPatch.Tests;

public class PatchTests
{
    /// <summary>
    /// 64 lowercase hex characters, the shape Validate accepts; the uppercase copy in BadManifests
    /// is refused.
    /// </summary>
    static readonly string Sha = new('a', 64);
    /// <summary>
    /// Only used as a path string; these tests never create it.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "evtarel-root");

    /// <summary>
    /// Each case throws InvalidDataException: an empty path, a backslash, a drive or rooted path,
    /// "..", an empty segment, a trailing dot or space (which Windows drops, so the name could
    /// point at another file) and a NUL character.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a\\b")]
    [InlineData("C:/x")]
    [InlineData("/etc/passwd")]
    [InlineData("a/../b")]
    [InlineData("a//b")]
    [InlineData("a/name.")]
    [InlineData("a/name ")]
    [InlineData("a/\0b")]
    public void SafePathRefusesWhatCouldLeaveOrShadowTheFolder(string rel) =>
        Assert.Throws<InvalidDataException>(() => Patch.SafePath(Root, rel));

    /// <summary>
    /// A trailing slash on the root is accepted, and the forward slash in rel becomes the platform
    /// separator in the result.
    /// </summary>
    [Fact]
    public void SafePathResolvesInsideTheFolder() =>
        Assert.Equal(Path.Combine(Root, "Data", "a.bin"), Patch.SafePath(Root + "/", "Data/a.bin"));

    /// <summary>
    /// launcher! passes null, meaning the manifest has no launcher; the default file list holds
    /// only game.exe, which matches the default exe.
    /// </summary>
    static Manifest M(List<ManifestFile>? files = null, string version = "1.0", string exe = "game.exe",
                      LauncherInfo? launcher = null) =>
        new(version, "stable", DateTime.UtcNow, exe, launcher!, files ?? [new("game.exe", 1, Sha)]);

    /// <summary>
    /// In order: empty version, no files, a file under Logs/, an uppercase hash, a negative size,
    /// two paths differing only in case, a path leaving the folder, an exe that is not in the list,
    /// a launcher version that does not parse and a launcher hash that is not 64 hex.
    /// </summary>
    public static TheoryData<Manifest> BadManifests => new()
    {
        M(version: ""),
        M(files: []),
        M(files: [new("game.exe", 1, Sha), new("Logs/x.txt", 1, Sha)]),
        M(files: [new("game.exe", 1, Sha.ToUpperInvariant())]),
        M(files: [new("game.exe", -1, Sha)]),
        M(files: [new("game.exe", 1, Sha), new("GAME.EXE", 1, Sha)]),
        M(files: [new("../game.exe", 1, Sha)], exe: "../game.exe"),
        M(exe: "other.exe"),
        M(launcher: new("one", 1, Sha)),
        M(launcher: new("1.2.3", 1, "x")),
    };

    [Theory, MemberData(nameof(BadManifests))]
    public void ValidateRefusesABadManifest(Manifest m) =>
        Assert.Throws<InvalidDataException>(() => Patch.Validate(m, Root));

    [Fact]
    public void ValidateTakesAGoodManifestWithOrWithoutALauncher()
    {
        // "GAME.exe" matches the listed "game.exe", so the exe lookup ignores case.
        Patch.Validate(M(exe: "GAME.exe"), Root);
        Patch.Validate(M(launcher: new("1.2.3", 1, Sha)), Root);
    }

    /// <summary>
    /// https passes for any host; plain http passes only for loopback, IPv6 loopback or a private
    /// IP address, never for a host name; ftp is refused even on loopback.
    /// </summary>
    [Theory]
    [InlineData("https://updates.example.com", true)]
    [InlineData("http://localhost:8080/", true)]
    [InlineData("http://[::1]/", true)]
    [InlineData("http://10.0.0.5/", true)]
    [InlineData("http://updates.example.com/", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    [InlineData("not a url", false)]
    public void CheckBaseUrlWantsHttpsUnlessNoHostNameIsTrusted(string url, bool ok)
    {
        if (ok) Assert.EndsWith("/", Patch.CheckBaseUrl(url).ToString());
        else Assert.Throws<ArgumentException>(() => Patch.CheckBaseUrl(url));
    }

    [Fact]
    public void DiffFetchesMissingAndChangedFilesOnceAnObjectAndDeletesUnlistedUnprotected()
    {
        // Trace: game.exe and copy.exe share Sha and are missing locally, so both are downloaded
        // as one 10-byte object. data.bin is held locally as c but listed as b, so its 5 bytes are
        // fetched. same.bin matches SAME.BIN ignoring case and is skipped. That gives 15 bytes and
        // 2 objects.
        string b = new('b', 64), c = new('c', 64);
        var m = M(files: [new("game.exe", 10, Sha), new("copy.exe", 10, Sha), new("data.bin", 5, b), new("same.bin", 7, c)]);
        var local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["data.bin"] = c, ["SAME.BIN"] = c,
        };
        // Only "old.bin" is deleted: OLD.bin is the same name in another case, Logs/, UserData/,
        // .log and .evtarel/ are protected, and game.exe and Same.bin are listed in the manifest.
        var tracked = new[] { "game.exe", "old.bin", "OLD.bin", "Logs/a.txt", "UserData/s", "x.log", ".evtarel/index.json", "Same.bin" };

        var plan = Patch.Diff(m, local, tracked);

        Assert.Equal(["game.exe", "copy.exe", "data.bin"], plan.Download.Select(f => f.Path));
        Assert.Equal((15L, 2), (plan.DownloadBytes, plan.Objects));
        Assert.Equal(["old.bin"], plan.Delete);
    }

    [Fact]
    public async Task RateLimiterSharesOneClockGivesNoCreditForIdleTimeAndEndsOnCancel()
    {
        var limiter = new RateLimiter();
        // 0 means no limit, so even 1 GiB completes at once.
        Assert.True(limiter.WaitAsync(1 << 30, default).IsCompleted);   // 0 = no limit

        limiter.BytesPerSecond = 10_000;
        var sw = Stopwatch.StartNew();
        // Two callers at once stack on the one timeline: 0.1 s and 0.2 s.
        await Task.WhenAll(limiter.WaitAsync(1_000, default), limiter.WaitAsync(1_000, default));
        // The later caller ends near 0.2 s; 0.15 leaves some slack below that.
        Assert.InRange(sw.Elapsed.TotalSeconds, 0.15, 2);

        // After 300 ms idle the next 1,000 bytes still wait about 0.1 s, so idle time builds up no
        // credit.
        await Task.Delay(300);
        sw.Restart();
        await limiter.WaitAsync(1_000, default);
        Assert.InRange(sw.Elapsed.TotalSeconds, 0.07, 2);

        // 1,000,000 bytes at 10,000 B/s would owe 100 s, so only the 50 ms cancel can end the
        // wait.
        using var cts = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => limiter.WaitAsync(1_000_000, cts.Token));
    }

    [Fact]
    public void ABrokenIndexIsACleanInstall()
    {
        var root = Directory.CreateTempSubdirectory("evtarel-index").FullName;
        try
        {
            // PathFor points into a subfolder, which must exist before the broken file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(LocalIndex.PathFor(root))!);
            File.WriteAllText(LocalIndex.PathFor(root), "{ not json");
            var ix = LocalIndex.Load(root);
            // The unreadable index loads with no version and no files, the same as a clean
            // install.
            Assert.Equal((null, 0), (ix.Version, ix.Files.Count));
        }
        finally { Directory.Delete(root, true); }
    }
}
