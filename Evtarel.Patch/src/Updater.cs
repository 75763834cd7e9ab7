/*
 * Runs one update of an install folder against a signed release. FetchAsync finds the channel's
 * latest version, checks the manifest's signature and that it names the same channel and version,
 * and loads optional news. UpdateAsync then scans local files through Scan, diffs them against the
 * manifest, downloads each distinct object once into a temp folder with up to Parallel workers,
 * and moves the copies into place. It finishes by deleting leftovers and saving the local index
 * with the new version. Phase, CurrentFile and the byte counters are public fields that another
 * thread can poll while these methods run.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evtarel.Patch;

/// <summary>
/// Runs one update: manifest -> verify -> diff -> download with shared
/// rate limit -> verify hashes -> move into place -> delete leftovers.
/// </summary>
public sealed partial class Updater
{
    /// <summary>
    /// Caps how many object groups UpdateAsync downloads at the same time.
    /// </summary>
    public const int Parallel = 4;

    private readonly HttpClient http;
    private readonly Uri baseUrl;
    private readonly string channel;
    private readonly string publicKey;
    private readonly Action<string> log;

    public readonly RateLimiter Limiter = new();

    /// <summary>
    /// These are volatile so a polling thread sees the latest string reference without taking a
    /// lock.
    /// </summary>
    public volatile string Phase = "";
    public volatile string CurrentFile = "";
    public long BytesDone;
    public long BytesTotal;
    public long BytesDownloaded;

    public Updater(HttpClient http, Uri baseUrl, string channel, string publicKey, Action<string> log)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        this.channel = channel;
        this.publicKey = publicKey;
        this.log = log;
    }

    private Uri U(string rel) => new(baseUrl, rel);

    /// <summary>Download latest.json, the manifest and news; all three verified.</summary>
    public async Task<(Manifest m, NewsDoc? news)> FetchAsync(CancellationToken ct)
    {
        Phase = "Checking for updates";

        // A channel name that does not look like a channel name has no
        // business in a request path.
        if (!Patch.VersionRx().IsMatch(channel))
            throw new ArgumentException($"Bad channel '{channel}'");

        var latestJson = await http.GetStringAsync(U($"channels/{channel}/latest.json"), ct);
        var latest = JsonSerializer.Deserialize<Latest>(latestJson, Patch.Json)
                     ?? throw new InvalidDataException("latest.json is empty");
        // The version is checked because it goes into the manifest URL below.
        if (!Patch.VersionRx().IsMatch(latest.Version ?? ""))
            throw new InvalidDataException("latest.json has a bad version");

        var bytes = await http.GetByteArrayAsync(U($"manifests/{latest.Version}.json"), ct);
        var sig = await http.GetStringAsync(U($"manifests/{latest.Version}.json.sig"), ct);
        // The signature is checked over the raw bytes before any parsing, so only signed content
        // is deserialized.
        if (!Signing.Verify(bytes, sig, publicKey))
        {
            // Detached from any inner exception so stderr and logs cannot
            // carry signature bytes.
            throw new SignatureException(
                $"The update {latest.Version} failed its signature check. " +
                "It was not installed. Tell the server owner.");
        }
        log($"Manifest {latest.Version} signature OK ({bytes.Length} bytes)");

        var m = JsonSerializer.Deserialize<Manifest>(bytes, Patch.Json)
                ?? throw new InvalidDataException("Manifest is empty");
        // A validly signed manifest for another channel or version cannot be passed off as the one
        // latest.json names.
        if (m.Version != latest.Version || m.Channel != channel)
            throw new SignatureException(
                $"Manifest is for {m.Channel}/{m.Version}, expected {channel}/{latest.Version}.");

        NewsDoc? news = null;
        try
        {
            // Only HTTP and JSON errors are caught, so cancellation and other exceptions still
            // propagate.
            var newsJson = await http.GetStringAsync(U($"channels/{channel}/news.json"), ct);
            news = JsonSerializer.Deserialize<NewsDoc>(newsJson, Patch.Json);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            // A broken news page should not stop the patcher.
            log($"News not loaded: {e.Message}");
        }
        return (m, news);
    }

    /// <summary>Hash local files and return path->sha map of what is currently installed.</summary>
    public Dictionary<string, string> Scan(string root, Manifest m, LocalIndex ix, bool full)
    {
        Phase = full ? "Verifying files" : "Checking files";
        BytesDone = 0;
        // BytesDone grows by each listed file's manifest size, even for files that are missing, so
        // progress ends at BytesTotal.
        BytesTotal = m.Files.Sum(f => f.Size);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            var path = Patch.SafePath(root, f.Path);
            var fi = new FileInfo(path);
            if (fi.Exists)
            {
                CurrentFile = f.Path;
                string sha;
                // A quick scan reuses the cached hash only when both length and last-write ticks
                // match exactly. A file rewritten at the same size gets a new mtime and is hashed
                // again, and a full scan always rehashes.
                if (!full && ix.Files.TryGetValue(f.Path, out var cached)
                    && cached.Size == fi.Length && cached.MtimeTicks == fi.LastWriteTimeUtc.Ticks)
                    sha = cached.Sha256;
                else
                {
                    sha = Patch.HashFile(fi.FullName);
                    // Refreshing the entry lets the next quick scan skip this file.
                    ix.Files[f.Path] = new(fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
                }
                result[f.Path] = sha;
            }
            else
                ix.Files.Remove(f.Path);
            Interlocked.Add(ref BytesDone, f.Size);
        }
        return result;
    }

    public sealed record Result(int FilesWritten, int Objects, long BytesDownloaded, int Deleted);

    public async Task<Result> UpdateAsync(string root, Manifest m, bool fullVerify, CancellationToken ct)
    {
        // Validation runs before anything is created on disk.
        Patch.Validate(m, root);
        Directory.CreateDirectory(root);
        var ix = LocalIndex.Load(root);

        // The token only keeps Scan from starting, because Scan itself never checks it.
        var local = await Task.Run(() => Scan(root, m, ix, fullVerify), ct);
        // After Scan, the index keys still include entries for paths the manifest no longer lists.
        var plan = Patch.Diff(m, local, ix.Files.Keys.ToList());
        log($"Plan for {m.Version}: {plan.Download.Count} files to write " +
            $"({plan.Objects} objects, {plan.DownloadBytes} bytes), {plan.Delete.Count} to delete");

        // Before the downloads, not after, so a crash mid-way leaves an
        // index that makes the next run scan again.
        if (plan.Download.Count > 0 || plan.Delete.Count > 0 || ix.Version != m.Version)
        {
            // A null version marks the index as incomplete until the save at the end.
            ix.Version = null;
            ix.Save(root);
        }

        // Download into a temp dir first, then move, so a dead patcher
        // does not leave a file half overwritten.
        var tmp = Path.Combine(root, Patch.StateDir, "tmp");
        Directory.CreateDirectory(tmp);

        Phase = "Downloading";
        BytesDone = 0;
        BytesTotal = plan.DownloadBytes;
        BytesDownloaded = 0;

        int written = 0;
        var gate = new object();

        // Files that share an object are the same bytes. One download per
        // object, then a copy to each destination.
        await System.Threading.Tasks.Parallel.ForEachAsync(plan.Download.GroupBy(f => f.Sha256),
            new ParallelOptions { MaxDegreeOfParallelism = Parallel, CancellationToken = ct },
            async (g, ct2) =>
            {
                // All files in a group share one Sha256, so the first one supplies the hash and
                // size for the single download.
                var f = g.First();
                CurrentFile = f.Path;
                var part = Path.Combine(tmp, f.Sha256 + ".part");
                await DownloadObjectAsync(f.Sha256, f.Size, part, f.Path, ct2);

                // Give every copy but the last its own file and let the
                // last one keep the object file.
                var paths = g.ToList();
                for (int i = 0; i < paths.Count; i++)
                {
                    var dest = Patch.SafePath(root, paths[i].Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    var src = part;
                    // For a group of three paths, entries 0 and 1 move the copies part.0 and
                    // part.1, and entry 2 moves the part file itself.
                    if (i < paths.Count - 1)
                    {
                        src = part + "." + i;
                        File.Copy(part, src, true);
                    }
                    File.Move(src, dest, true);

                    var fi = new FileInfo(dest);
                    // The workers run in parallel, and the index dictionary and the written
                    // counter are shared, so updates to them are serialized here.
                    lock (gate)
                    {
                        ix.Files[paths[i].Path] = new(fi.Length, fi.LastWriteTimeUtc.Ticks, paths[i].Sha256);
                        written++;
                    }
                }
            });

        Phase = "Cleaning up";
        int deleted = 0;
        foreach (var p in plan.Delete)
        {
            string abs;
            // A path that SafePath rejects is dropped from the index without touching the disk.
            try { abs = Patch.SafePath(root, p); }
            catch (InvalidDataException) { ix.Files.Remove(p); continue; }
            try
            {
                File.Delete(abs);
                deleted++;
                log("Deleted " + p);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log($"Could not delete {p}: {e.Message}");
            }
            // The index forgets the path whether or not the delete succeeded.
            ix.Files.Remove(p);
        }

        // Only IOException is swallowed here, so a temp folder that cannot be removed does not
        // fail the update.
        try { Directory.Delete(tmp, true); } catch (IOException) { }

        // The version is written only after every step above has finished, so an interrupted run
        // leaves the null version saved earlier.
        ix.Version = m.Version;
        ix.Save(root);
        Phase = "Ready";
        log($"Installed {m.Version}: wrote {written} files, downloaded {BytesDownloaded} bytes " +
            $"in {plan.Objects} objects, deleted {deleted}");
        // BytesDownloaded is the field reset before the downloads, not a value taken from the
        // plan.
        return new Result(written, plan.Objects, BytesDownloaded, deleted);
    }

    /// <summary>
    /// Streams one object into <paramref name="part"/>, paced by Limiter, and checks its size and
    /// SHA-256. A mismatch deletes the part file; HTTP errors and cancellation propagate as they are.
    /// </summary>
    public async Task DownloadObjectAsync(string sha, long size, string part, string displayPath, CancellationToken ct)
    {
        bool ok;
        using (var resp = await http.GetAsync(U(Patch.ObjectPath(sha)), HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[81920];
            long got = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await Limiter.WaitAsync(n, ct);
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                hash.AppendData(buf, 0, n);
                got += n;
                // The launcher's timer reads both counters from the UI thread.
                Interlocked.Add(ref BytesDone, n);
                Interlocked.Add(ref BytesDownloaded, n);
            }
            ok = got == size && Convert.ToHexStringLower(hash.GetHashAndReset()) == sha;
        }
        if (!ok)
        {
            File.Delete(part);
            throw new InvalidDataException($"{displayPath} failed its SHA-256 check");
        }
    }
}
