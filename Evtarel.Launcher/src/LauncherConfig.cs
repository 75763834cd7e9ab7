/*
 * The update server the launcher talks to, read from launcher.json beside the exe.
 */
using System.IO;
using System.Text.Json;

namespace Evtarel.Launcher;

public sealed record LauncherConfig(string BaseUrl, string Channel)
{
    public static LauncherConfig Load() =>
        JsonSerializer.Deserialize<LauncherConfig>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")), Patch.Patch.Json)
        ?? throw new InvalidDataException("launcher.json is empty");
}
