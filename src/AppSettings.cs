using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveVex.Desktop;

/// <summary>
/// Everything the app keeps between runs, in one JSON file in its data folder. Notes live here too,
/// so that a note and the setting that sends it are saved together.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The data folder: ALVEVEX_DATA for an isolated run, else the app's local folder.</summary>
    public static string Dir => Environment.GetEnvironmentVariable("ALVEVEX_DATA") is { Length: > 0 } isolated
        ? isolated
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveVex");

    static string FilePath => Path.Combine(Dir, "settings.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Locks <see cref="Notes"/>, which the page, the sync and the saver all touch.</summary>
    [JsonIgnore] public object Gate { get; } = new();

    public string? Key { get; set; }
    public string ServerUrl { get; set; } = "https://alvevex.com";

    public string? WowLogsDir { get; set; }
    public string? ForeverLogsDir { get; set; }
    /// <summary>Where the local sync copies the retail combat logs to, when set.</summary>
    public string? MoveTo { get; set; }
    public string? VideosDir { get; set; }

    public bool RecordGames { get; set; } = true;
    public bool RecordForever { get; set; } = true;
    public bool MoveForeverLogs { get; set; } = true;
    public bool ObsGameCapture { get; set; } = true;
    public bool ForeverObserver { get; set; } = true;
    public bool ShareScans { get; set; } = true;
    public int ForeverBufferSeconds { get; set; } = 300;
    public int ForeverLeadSeconds { get; set; } = 10;
    public int ForeverTailSeconds { get; set; } = 5;
    public int VideoLimitGb { get; set; } = 100;

    /// <summary>The character last picked in the YouTube upload list; null for all of them.</summary>
    public string? Character { get; set; }

    public List<AppNote> Notes { get; set; } = [];
    public bool DevNotesImported { get; set; }

    /// <summary>How far each combat log has been read, by its file name.</summary>
    public Dictionary<string, FileProgress> FileProgress { get; set; } = [];

    public static AppSettings Load()
    {
        AppSettings? s = null;
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); }
        catch { /* a damaged file starts over with the defaults */ }
        s ??= new AppSettings();
        if (string.IsNullOrWhiteSpace(s.WowLogsDir)) s.WowLogsDir = DetectWowLogs();
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // The temporary-file-and-move write keeps settings.json whole if the app stops mid-write.
        lock (Gate) File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }

    /// <summary>The running retail game first, then its installs as Windows and Battle.net know them, then a scan of the drives.</summary>
    static string? DetectWowLogs() =>
        WowRegistry.RunningRetail().Select(d => Path.Combine(d, "Logs")).FirstOrDefault()
        ?? WowRegistry.RetailFolders().Concat(WowRegistry.BattleNetFolders()).Where(Directory.Exists)
            .Select(d => Path.Combine(d, "Logs")).FirstOrDefault()
        ?? WowRegistry.DriveScan();

    /// <summary>WoW Forever's Logs folder: beside the retail folder, or the running Forever client's.</summary>
    public static string? DetectForeverLogs(string? wowLogsDir)
    {
        if (!string.IsNullOrWhiteSpace(wowLogsDir)
            && Path.GetDirectoryName(Path.GetDirectoryName(wowLogsDir!.TrimEnd('\\', '/'))) is { } game
            && Path.Combine(game, "_forever_", "Logs") is var beside && Directory.Exists(beside))
            return beside;
        return WowRegistry.RunningForever().Select(d => Path.Combine(d, "Logs")).FirstOrDefault();
    }

    public static string DefaultVideosDir(AppSettings s) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "AlveVex");
}
