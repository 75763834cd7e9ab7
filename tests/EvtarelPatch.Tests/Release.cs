// A release folder laid out as the update server's static files, served on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evtarel.Patch;

namespace EvtarelPatch.Tests;

/// <summary>
/// Each instance owns a temp server folder, a temp install folder, a new signing key and a listener
/// on a free loopback port; Dispose closes the listener and deletes both folders.
/// </summary>
sealed class Release : IDisposable
{
    /// <summary>
    /// Shared by every Updater that any Release builds.
    /// </summary>
    static readonly HttpClient Http = new();
    readonly HttpListener listener = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("evtarel-server").FullName;
    public readonly string Root = Directory.CreateTempSubdirectory("evtarel-install").FullName;
    public readonly KeyFile Key = Signing.NewKey();
    public readonly Uri BaseUrl;

    public Release()
    {
        // Binding port 0 makes the OS pick a free port; the probe is stopped so that HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUrl.ToString());
        listener.Start();
        // Serve runs unawaited until Dispose closes the listener.
        _ = Serve();
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // Once the listener is closed, GetContextAsync throws and the loop ends.
            try { c = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The URL path maps onto a file under Dir. A missing file answers 404, so with no
            // news.json FetchAsync gives null news.
            var file = Path.Combine(Dir, c.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
                await c.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public void Write(string rel, byte[] data)
    {
        var p = Path.Combine(Dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
    }

    /// <summary>Publishes a signed release on channel "stable"; the first file is the exe.</summary>
    public Manifest Publish(string version, Dictionary<string, string> files, string channel = "stable",
                            string? manifestVersion = null)
    {
        // Each body is written once under ObjectPath of its hash; paths with the same text share
        // one object file.
        var list = files.Select(kv =>
        {
            var b = Encoding.UTF8.GetBytes(kv.Value);
            var sha = Sha(b);
            Write(Patch.ObjectPath(sha), b);
            return new ManifestFile(kv.Key, b.Length, sha);
        }).ToList();
        // manifestVersion lets the signed version differ from the file name and from latest.json;
        // the launcher is null.
        var m = new Manifest(manifestVersion ?? version, channel, DateTime.UtcNow, list[0].Path, null!, list);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(m, Patch.Json);
        Write($"manifests/{version}.json", bytes);
        // The signature covers exactly the bytes written to the manifest file.
        Write($"manifests/{version}.json.sig", Encoding.UTF8.GetBytes(Signing.Sign(bytes, Key.PrivateKeyPkcs8)));
        // latest.json always goes under channels/stable, even when the manifest names another
        // channel.
        Write("channels/stable/latest.json", JsonSerializer.SerializeToUtf8Bytes(new Latest(version, DateTime.UtcNow), Patch.Json));
        return m;
    }

    /// <summary>An Updater joined the way the launcher joins it.</summary>
    public Updater Updater(string? publicKey = null) =>
        new(Http, Patch.CheckBaseUrl(BaseUrl.ToString()), "stable", publicKey ?? Key.PublicKeySpki, _ => { });

    /// <summary>
    /// Reads from the install folder, not from the server folder.
    /// </summary>
    public string Read(string rel) => File.ReadAllText(Path.Combine(Root, rel));

    public void Dispose()
    {
        // The listener is closed before the folders are deleted, which ends Serve's loop.
        listener.Close();
        Directory.Delete(Dir, true);
        Directory.Delete(Root, true);
    }
}
