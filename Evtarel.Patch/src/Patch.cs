/*
 * Holds the updater steps that work without a network. Validate and SafePath check a published
 * manifest and its paths against the install folder, and CheckBaseUrl checks the address it came
 * from. Diff compares the manifest with local hashes and with the tracked file list to produce a
 * Plan of downloads and deletions. Signing makes and checks P-256 signatures with the client's key
 * pair. LocalIndex stores the record of written files under the state folder, and RateLimiter
 * paces downloads against one shared clock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evtarel.Patch;

/// <summary>
/// The pieces of the client updater that do not touch the network, so a test can exercise
/// them without one.
/// </summary>
public static partial class Patch
{
    public const string StateDir = ".evtarel";

    /// <summary>
    /// Matches only lowercase hex, so hashes must be written in the same case HashFile produces;
    /// uppercase digests are rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")] public static partial Regex ShaRx();
    [GeneratedRegex("^[0-9A-Za-z._-]{1,64}$")] public static partial Regex VersionRx();

    /// <summary>Where an object lives under objects/, fanned out by the first byte.</summary>
    public static string ObjectPath(string sha) => $"objects/{sha[..2]}/{sha}";

    /// <summary>SHA-256 of a file.</summary>
    public static string HashFile(string path)
    {
        // The file is opened for reading only and others may still read it; the 1 MiB buffer only
        // affects how it is read in chunks.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexStringLower(SHA256.HashData(f));
    }

    /// <summary>Data the install writes at run time that a patch must never delete.</summary>
    public static bool IsProtected(string rel) =>
        rel.Split('/')[0].Equals(StateDir, StringComparison.OrdinalIgnoreCase) ||
        rel.Split('/')[0].Equals("Logs", StringComparison.OrdinalIgnoreCase) ||
        rel.Split('/')[0].Equals("UserData", StringComparison.OrdinalIgnoreCase) ||
        rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolve a manifest path against the install folder, refusing anything that escapes it.</summary>
    public static string SafePath(string root, string rel)
    {
        // Rejects backslashes, colons and leading slashes before resolving the path, so drive
        // letters, rooted paths and the other separator never reach Path.Combine.
        if (string.IsNullOrWhiteSpace(rel) || rel.Length > 260 ||
            rel.Contains('\\') || rel.Contains(':') || rel.StartsWith('/'))
            throw new InvalidDataException($"Unsafe path in manifest: '{rel}'");
        var bad = Path.GetInvalidFileNameChars();
        // Each segment is checked on its own, so "a/../b", "a//b" and names ending in a dot or
        // space fail even when the resolved path would still be inside root.
        foreach (var seg in rel.Split('/'))
            if (seg == "" || seg == "." || seg == ".." || seg.EndsWith('.') ||
                seg.EndsWith(' ') || seg.IndexOfAny(bad) >= 0)
                throw new InvalidDataException($"Unsafe path in manifest: '{rel}'");

        // The trailing separator makes the prefix test below strict: a root of "C:\game" gives
        // "C:\game\", so "C:\game2\x" cannot pass as inside it.
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDir, rel));
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Path escapes the install folder: '{rel}'");
        return full;
    }

    /// <summary>Reject a manifest before anything in it is trusted.</summary>
    public static void Validate(Manifest m, string root)
    {
        // A missing version is treated as an empty string, which the pattern rejects because it
        // needs at least one character.
        if (!VersionRx().IsMatch(m.Version ?? ""))
            throw new InvalidDataException("Bad manifest version");
        if (m.Files == null || m.Files.Count == 0)
            throw new InvalidDataException("Manifest has no files");

        // Case-insensitive, so "A.txt" and "a.txt" count as the same file and the second one is
        // refused as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            // Called only for its exception; the resolved path is discarded here.
            SafePath(root, f.Path);
            if (IsProtected(f.Path))
                throw new InvalidDataException($"Manifest writes a reserved path: '{f.Path}'");
            if (!ShaRx().IsMatch(f.Sha256 ?? "") || f.Size < 0)
                throw new InvalidDataException($"Bad hash or size for '{f.Path}'");
            if (!seen.Add(f.Path))
                throw new InvalidDataException($"Duplicate path in manifest: '{f.Path}'");
        }
        // The exe must name one of the listed files; the comparison is case-insensitive like the
        // rest of the set.
        if (!seen.Contains(m.Exe))
            throw new InvalidDataException($"Manifest exe '{m.Exe}' is not in the file list");
        // The launcher is optional, but when present it needs a lowercase SHA-256 and a version
        // that System.Version can parse, such as "1.2.3".
        if (m.Launcher is { } l && (!ShaRx().IsMatch(l.Sha256 ?? "") ||
                !System.Version.TryParse(l.Version, out _)))
            throw new InvalidDataException("Bad launcher entry");
    }

    /// <summary>
    /// Require https so the files cannot be substituted in transit.
    /// Plain http is allowed only for an address with no DNS trust chain (IP literal or
    /// localhost) - there is no host for a TLS certificate to vouch for, so https would
    /// be unusable rather than safer.
    /// </summary>
    public static Uri CheckBaseUrl(string url)
    {
        if (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var u))
            throw new ArgumentException($"baseUrl is not a valid URL: '{url}'");

        var noTrustChain = u.IsLoopback || u.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6;
        if (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && noTrustChain))
            return u;

        throw new ArgumentException(
            $"baseUrl must use https:// (plain http only for an IP address or localhost): '{url}'");
    }

    /// <summary>What an apply needs to fetch and delete.</summary>
    public sealed record Plan(List<ManifestFile> Download, List<string> Delete, long DownloadBytes, int Objects);

    /// <summary>
    /// What an apply needs to fetch, and what it should delete: every manifest entry whose
    /// local file is absent or does not hash to the manifest's value, and every tracked file
    /// the manifest no longer lists, minus anything the install keeps on purpose.
    /// <paramref name="tracked"/> is the complete set of files a previous manifest listed.
    /// </summary>
    public static Plan Diff(Manifest m, IReadOnlyDictionary<string, string> local, IEnumerable<string> tracked)
    {
        // An entry is fetched when its path is missing from local or its hash differs. Paths are
        // looked up using whatever comparer the caller's dictionary has.
        var dl = m.Files.Where(f => !local.TryGetValue(f.Path, out var have) || have != f.Sha256).ToList();
        var wanted = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Deletions are tracked paths that no manifest entry lists, compared case-insensitively,
        // minus protected paths; duplicates in tracked collapse to one entry.
        var delete = tracked.Where(p => !wanted.Contains(p) && !IsProtected(p))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Entries with the same hash share one object, so they count once toward bytes and
        // objects. For example, two 10-byte files with equal hashes give DownloadBytes 10 and
        // Objects 1, but still two Download entries.
        var objects = dl.DistinctBy(f => f.Sha256).ToList();
        return new Plan(dl, delete, objects.Sum(f => f.Size), objects.Count);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}

/// <summary>The client's own P-256 keypair.</summary>
public sealed record KeyFile(string Curve, string PrivateKeyPkcs8, string PublicKeySpki);

/// <summary>
/// ECDSA P-256 with SHA-256 over the exact bytes: a signature is the 64 raw bytes r||s,
/// the public key is a SubjectPublicKeyInfo.
/// </summary>
public static class Signing
{
    /// <summary>A fresh P-256 keypair, base64 DER on both sides.</summary>
    public static KeyFile NewKey()
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new KeyFile("P-256", Convert.ToBase64String(k.ExportPkcs8PrivateKey()),
                                    Convert.ToBase64String(k.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Sign raw bytes with the client's private key (P1363 r||s).</summary>
    public static string Sign(byte[] data, string privatePkcs8)
    {
        using var k = ECDsa.Create();
        k.ImportPkcs8PrivateKey(Convert.FromBase64String(privatePkcs8), out _);
        return Convert.ToBase64String(k.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>True if <paramref name="signature"/> is a valid P-256 signature over the exact bytes.</summary>
    public static bool Verify(byte[] data, string signature, string publicSpki)
    {
        try
        {
            using var k = ECDsa.Create();
            k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicSpki), out _);
            // Rejects keys on curves other than the 256-bit ones before verifying.
            if (k.KeySize != 256) return false;
            var raw = Convert.FromBase64String(signature.Trim());
            // Only the 64-byte r||s form that Sign produces is accepted; a DER-encoded signature
            // fails this length check.
            return raw.Length == 64 && k.VerifyData(data, raw, HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }
}

/// <summary>Thrown when manifest.json does not verify - signing failure, not transport failure.</summary>
public sealed class SignatureException(string msg) : Exception(msg);

/// <summary>One tracked file's stat fingerprint and hash.</summary>
public sealed record IndexEntry(long Size, long MtimeTicks, string Sha256);

/// <summary>The state folder's own record of every file a patch wrote.</summary>
public sealed class LocalIndex
{
    public string? Version { get; set; }
    public Dictionary<string, IndexEntry> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folder is Patch.StateDir, so the index sits under a path that IsProtected shields from
    /// deletion.
    /// </summary>
    public static string PathFor(string root) => Path.Combine(root, Patch.StateDir, "index.json");

    /// <summary>A missing or unreadable index is a clean install, not an error.</summary>
    public static LocalIndex Load(string root)
    {
        try
        {
            var x = JsonSerializer.Deserialize<LocalIndex>(File.ReadAllText(PathFor(root)), Patch.Json)
                    ?? new LocalIndex();
            // Rebuilds the dictionary with the case-insensitive comparer, since the deserialized
            // one may not have it, and turns a null "files" value into an empty set.
            x.Files = new Dictionary<string, IndexEntry>(x.Files ?? new(),
                                                         StringComparer.OrdinalIgnoreCase);
            return x;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LocalIndex();
        }
    }

    public void Save(string root)
    {
        var p = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Writes to a sibling .tmp file and then moves it over the old index, so an interrupted
        // save leaves the previous index.json in place instead of a partial one.
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, Patch.Json));
        File.Move(p + ".tmp", p, true);
    }
}

/// <summary>
/// One shared clock, taken before a burst and advanced by bytes/rate, so many connections
/// together hold to the cap without each pacing to it.
/// </summary>
public sealed class RateLimiter
{
    readonly Stopwatch _sw = Stopwatch.StartNew();
    readonly object _gate = new();
    /// <summary>
    /// The quota is a single timeline shared by all callers under _gate, which is why concurrent
    /// connections add up to the cap.
    /// </summary>
    double _next;   // seconds since start at which the shared quota is spent

    /// <summary>0 or less = no limit.</summary>
    public long BytesPerSecond { get; set; }

    public Task WaitAsync(int bytes, CancellationToken ct)
    {
        var bps = BytesPerSecond;
        if (bps <= 0) return Task.CompletedTask;
        double owe;
        lock (_gate)
        {
            var now = _sw.Elapsed.TotalSeconds;
            // After idle time, _next is moved up to now so unused time cannot build into a burst.
            // For example, at 1000 B/s, a 500-byte call at t=5 after idling sets _next to 5.5 and
            // waits 0.5 s.
            if (_next < now) _next = now;       // the line restarts; no wait is owed for idle
            // Back-to-back calls stack. At 1000 B/s, two 500-byte calls at t=0 give _next values
            // of 0.5 and then 1.0, so they wait 0.5 s and 1.0 s.
            _next += bytes / (double)bps;
            owe = _next - now;
        }
        // Waits under 2 ms are skipped; the time is still charged to _next, so the pacing stays
        // correct overall. Cancelling the token cancels the delay.
        return owe > 0.002 ? Task.Delay(TimeSpan.FromSeconds(owe), ct) : Task.CompletedTask;
    }
}
