using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>The recordings in the videos folder, each read with its timing file.</summary>
public static class VideoLibrary
{
    const string ClockFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>Every video under <paramref name="dir"/> that has its timing file, newest first; names are relative to dir.</summary>
    public static List<VideoEntry> Load(string dir)
    {
        var found = new List<VideoEntry>();
        if (!Directory.Exists(dir)) return found;
        var root = Path.GetFullPath(dir).TrimEnd('\\', '/');
        foreach (var side in Directory.EnumerateFiles(root, "*" + Recorder.SidecarSuffix, SearchOption.AllDirectories))
        {
            var video = side[..^Recorder.SidecarSuffix.Length];
            if (!File.Exists(video)) continue;
            try { found.Add(Read(video, video[(root.Length + 1)..])); }
            catch { /* a damaged timing file: the video is left out until it is mended */ }
        }
        return found.OrderByDescending(v => v.Started).ToList();
    }

    static VideoEntry Read(string video, string name)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(video + Recorder.SidecarSuffix));
        var j = doc.RootElement;
        var started = Time(j, "recordingStarted") ?? File.GetCreationTime(video);
        var stopped = Time(j, "recordingStopped") ?? (Mp4.Duration(video) is { } length ? started + length : null);
        var rounds = j.TryGetProperty("rounds", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(Parse).OfType<DateTime>().ToList()
            : [];
        return new VideoEntry(name, started, stopped, Text(j, "bracket"), rounds, new FileInfo(video).Length,
            Text(j, "youtubeId"),
            j.TryGetProperty("fight", out var f) && f.ValueKind == JsonValueKind.Object ? ForeverFight.Read(f, Text(j, "log")) : null,
            Text(j, "custom"),
            j.TryGetProperty("starred", out var s) && s.ValueKind == JsonValueKind.True);
    }

    /// <summary>A string field of a JSON object, or null.</summary>
    internal static string? Text(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static DateTime? Time(JsonElement j, string key) => j.TryGetProperty(key, out var v) ? Parse(v) : null;

    static DateTime? Parse(JsonElement v) =>
        v.ValueKind == JsonValueKind.String
        && DateTime.TryParseExact(v.GetString(), ClockFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>1:05 for a minute and five seconds, 1:02:03 past the hour.</summary>
    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>A video's name as a URL path: each folder and the file escaped, joined by slashes.</summary>
    public static string Url(string name) =>
        string.Join("/", name.Split('\\', '/').Select(Uri.EscapeDataString));

    /// <summary>Notes the YouTube video a recording was uploaded as in its timing file.</summary>
    public static void MarkUploaded(string dir, string name, string id, string privacy) =>
        Edit(dir, name, j => { j["youtubeId"] = id; j["youtubePrivacy"] = privacy; });

    /// <summary>Changes a recording's timing file in place (its YouTube id, star or own title).</summary>
    public static void Edit(string dir, string name, Action<JsonObject> change)
    {
        var side = Path.Combine(dir, name) + Recorder.SidecarSuffix;
        var j = JsonNode.Parse(File.ReadAllText(side))!.AsObject();
        change(j);
        File.WriteAllText(side + ".tmp", j.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(side + ".tmp", side, overwrite: true);
    }
}
