/*
 * The player's choices, kept as JSON in a per-user folder; a missing or unreadable file gives the
 * defaults.
 */
using System.IO;
using System.Text.Json;

namespace Evtarel.Launcher;

/// <summary>
/// Holds the player's launcher settings; Load and Save both use settings.json in Dir, and the JSON
/// options come from Patch.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Log builds its logs folder from Dir, so the settings file and the logs sit in one per-user
    /// folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtarelLauncher");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// The initializer value stays when the file is missing or the JSON leaves this property out.
    /// </summary>
    public string InstallDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PACKOUT");

    /// <summary>KB/s, 0 = unlimited.</summary>
    public int SpeedLimitKBps { get; set; }

    public bool MinimizeOnPlay { get; set; }

    public static Settings Load()
    {
        // A file holding the JSON null gives new(); only IO, JSON and access errors fall back to
        // defaults, and any other exception reaches the caller.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Patch.Patch.Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        // The folder may not exist before the first save; Save catches nothing, so write errors
        // reach the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Patch.Patch.Json));
    }
}
