using System.Text.Json.Serialization;

namespace Evtarel.Patch;

public sealed record ManifestFile(string Path, long Size, string Sha256);

public sealed record LauncherInfo(string Version, long Size, string Sha256);

public sealed record Manifest(
    string Version,
    string Channel,
    DateTime CreatedUtc,
    string Exe,
    LauncherInfo Launcher,
    List<ManifestFile> Files);

public sealed record Latest(string Version, DateTime PublishedUtc);

public sealed record NewsItem(string Kind, string Version, string Date, string Title, string Markdown);

public sealed record NewsDoc(List<NewsItem> Items);
