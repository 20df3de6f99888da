using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace AlveVex.Desktop;

/// <summary>
/// OBS as the app finds it: its files (the WebSocket settings, the current profile's basic.ini), its process,
/// the connection, and the few things the recorders ask of it (the replay buffer, WoW's scene, the profile).
/// OBS reads its files only when it starts, so the edits here are made while it is closed.
/// </summary>
public static class ObsSetup
{
    /// <summary>The scene the app adds to OBS with a Game Capture of WoW.</summary>
    public const string WowScene = "WoW (AlveVex)";

    public sealed record WebSocketConfig(bool Enabled, int Port, string? Password);

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
    static string JsonConfig => Path.Combine(Folder, "plugin_config", "obs-websocket", "config.json");
    static string GlobalIni => Path.Combine(Folder, "global.ini");

    // ---------- the process ----------

    public static bool Running()
        => Process.GetProcessesByName("obs64").Length > 0 || Process.GetProcessesByName("obs32").Length > 0
            || Process.GetProcessesByName("obs").Length > 0; // on Linux

    /// <summary>Where OBS is installed: the folder its installer writes to the registry, the usual folder, or the PATH.</summary>
    public static string? ExePath()
    {
        var dirs = new List<string?>();
        try { dirs.Add(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\OBS Studio", "", null) as string); } catch { }
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio"));
        foreach (var dir in dirs)
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "bin", "64bit", "obs64.exe")))
                return Path.Combine(dir, "bin", "64bit", "obs64.exe");
        // Elsewhere (and on Linux, where it is plain "obs") the PATH finds it.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (var name in new[] { "obs64.exe", "obs" })
                try { if (dir.Length > 0 && File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name); } catch { }
        return null;
    }

    /// <summary>Starts OBS in the tray. OBS finds its own files only when started from its folder.</summary>
    public static bool Launch(out string message)
    {
        var exe = ExePath();
        if (exe == null) { message = "OBS isn't installed. Click Set up OBS in Settings to install it."; return false; }
        try
        {
            Process.Start(new ProcessStartInfo(exe, "--minimize-to-tray --disable-shutdown-check")
            { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false })?.Dispose();
            message = "Opened OBS.";
            return true;
        }
        catch (Exception e) { message = "Couldn't open OBS: " + e.Message; return false; }
    }

    // ---------- the WebSocket settings ----------

    /// <summary>OBS 30+ keeps them in obs-websocket's config.json; OBS 28-29 in global.ini [OBSWebSocket].</summary>
    public static WebSocketConfig ReadConfig()
    {
        try
        {
            if (File.Exists(JsonConfig))
            {
                var j = JsonNode.Parse(File.ReadAllText(JsonConfig))!;
                return new WebSocketConfig(j["server_enabled"]?.GetValue<bool>() ?? false, j["server_port"]?.GetValue<int>() ?? 4455,
                    j["auth_required"]?.GetValue<bool>() == true ? j["server_password"]?.GetValue<string>() : null);
            }
            if (File.Exists(GlobalIni))
            {
                var lines = File.ReadAllLines(GlobalIni).ToList();
                return new WebSocketConfig(IsTrue(GetIni(lines, "OBSWebSocket", "ServerEnabled")),
                    int.TryParse(GetIni(lines, "OBSWebSocket", "ServerPort"), out var port) ? port : 4455,
                    IsTrue(GetIni(lines, "OBSWebSocket", "AuthRequired")) ? GetIni(lines, "OBSWebSocket", "ServerPassword") : null);
            }
        }
        catch { /* a broken file reads as off */ }
        return new WebSocketConfig(false, 4455, null);
    }

    /// <summary>Turns the WebSocket server on in OBS's files; OBS must be closed.</summary>
    public static bool EnableServer(out string message)
    {
        try
        {
            if (File.Exists(JsonConfig))
            {
                var j = JsonNode.Parse(File.ReadAllText(JsonConfig))!.AsObject();
                j["server_enabled"] = true;
                File.WriteAllText(JsonConfig, j.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            else
            {
                // obs-websocket 5.3+ moves these into its config.json when it first starts.
                var lines = File.Exists(GlobalIni) ? File.ReadAllLines(GlobalIni).ToList() : new List<string>();
                if (SetIni(lines, "OBSWebSocket", "ServerEnabled", "true", IsTrue))
                {
                    Directory.CreateDirectory(Folder);
                    WriteLines(GlobalIni, lines);
                }
            }
            message = "Turned on OBS's WebSocket server.";
            return true;
        }
        catch (Exception e) { message = "Couldn't turn on OBS's WebSocket server: " + e.Message; return false; }
    }

    // ---------- connecting ----------

    /// <summary>
    /// Connects to OBS on its port. Only when nothing answers, and openIfClosed, is OBS started (with its
    /// server turned on first, as it is closed) and waited for.
    /// </summary>
    public static async Task<(ObsClient? Obs, string Message)> ConnectAsync(bool openIfClosed, CancellationToken ct)
    {
        var config = ReadConfig();
        var (obs, why) = await TryConnectAsync(config, ct);
        if (obs != null || why != null) return (obs, why ?? "");

        if (Running() && !config.Enabled)
            return (null, "OBS's remote control (Tools > WebSocket Server Settings) is off. Click Set up OBS in Settings to turn it on.");
        if (!Running())
        {
            if (!openIfClosed) return (null, "OBS isn't open.");
            if (!config.Enabled && EnableServer(out _)) config = ReadConfig();
            if (!Launch(out var message)) return (null, message);
        }
        // OBS takes a while to start its server: up to 30 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
        {
            await Task.Delay(1000, ct);
            (obs, why) = await TryConnectAsync(ReadConfig(), ct);
            if (obs != null || why != null) return (obs, why ?? "");
        }
        return (null, config.Enabled
            ? $"OBS didn't answer on port {config.Port}. In OBS, check Tools > WebSocket Server Settings."
            : "OBS's remote control (Tools > WebSocket Server Settings) is off. Click Set up OBS in Settings to turn it on.");
    }

    /// <summary>The connection, or the reason OBS refused it, or neither when nothing answered.</summary>
    static async Task<(ObsClient?, string?)> TryConnectAsync(WebSocketConfig config, CancellationToken ct)
    {
        try
        {
            var obs = await ObsClient.ConnectAsync(config.Port, config.Password, ct);
            return (obs, $"Connected to {obs.Version} on port {config.Port}.");
        }
        catch (ObsClient.ObsException e) { return (null, "OBS refused the connection: " + e.Message); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return (null, null); }
    }

    // ---------- the profile ----------

    /// <summary>The current profile's basic.ini, named in global.ini [Basic] ProfileDir (user.ini in OBS 31+).</summary>
    static string? ProfilePath()
    {
        var user = Path.Combine(Folder, "user.ini");
        var ini = File.Exists(user) ? user : GlobalIni;
        if (!File.Exists(ini)) return null;
        var dir = GetIni(File.ReadAllLines(ini).ToList(), "Basic", "ProfileDir");
        return string.IsNullOrEmpty(dir) ? null : Path.Combine(Folder, "basic", "profiles", dir, "basic.ini");
    }

    /// <summary>Reads the profile, lets edit change its lines, and writes them back when it says it did.</summary>
    public static bool EditProfile(Func<List<string>, bool> edit, out bool changed, out string message)
    {
        changed = false;
        var path = ProfilePath();
        if (path == null || !File.Exists(path)) { message = "OBS's profile wasn't found: open OBS once, then try again."; return false; }
        try
        {
            var lines = File.ReadAllLines(path).ToList();
            changed = edit(lines);
            if (changed) WriteLines(path, lines);
            message = changed ? "Changed OBS's profile." : "OBS's profile already had that.";
            return true;
        }
        catch (Exception e) { message = "Couldn't change OBS's profile: " + e.Message; return false; }
    }

    /// <summary>
    /// Sets key=value in [section], adding either as needed. False when isSet already accepts the value there,
    /// and nothing is changed.
    /// </summary>
    public static bool SetIni(List<string> lines, string section, string key, string value, Func<string, bool> isSet)
    {
        var (start, end) = Section(lines, section);
        if (start < 0)
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add($"[{section}]");
            lines.Add($"{key}={value}");
            return true;
        }
        for (var i = start + 1; i < end; i++)
        {
            var eq = lines[i].IndexOf('=');
            if (eq < 0 || lines[i][..eq].Trim() != key) continue;
            if (isSet(lines[i][(eq + 1)..].Trim())) return false;
            lines[i] = $"{key}={value}";
            return true;
        }
        // After the section's last line, before the blank ones that part it from the next.
        var at = end;
        while (at > start + 1 && lines[at - 1].Trim().Length == 0) at--;
        lines.Insert(at, $"{key}={value}");
        return true;
    }

    static string? GetIni(List<string> lines, string section, string key)
    {
        var (start, end) = Section(lines, section);
        for (var i = start + 1; start >= 0 && i < end; i++)
        {
            var eq = lines[i].IndexOf('=');
            if (eq > 0 && lines[i][..eq].Trim() == key) return lines[i][(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>The header line of [section] and the index after its last line, or -1.</summary>
    static (int Start, int End) Section(List<string> lines, string section)
    {
        var start = lines.FindIndex(l => l.Trim() == $"[{section}]");
        if (start < 0) return (-1, -1);
        var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("[", StringComparison.Ordinal));
        return (start, end < 0 ? lines.Count : end);
    }

    /// <summary>OBS's reading of a true setting.</summary>
    static bool IsTrue(string? v) => v != null && (v.Equals("true", StringComparison.OrdinalIgnoreCase)
        || v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase)
        || long.TryParse(v, out var n) && n != 0);

    static void WriteLines(string path, List<string> lines)
    {
        // Through a temp file, so OBS never finds half a file.
        var temp = path + ".tmp";
        File.WriteAllText(temp, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>Turns the replay buffer on (holding seconds) or off in both output modes of the profile.</summary>
    public static bool SetReplayBufferInProfile(bool on, int seconds, out string message)
    {
        var value = on ? "true" : "false";
        var ok = EditProfile(l =>
            SetIni(l, "SimpleOutput", "RecRB", value, v => IsTrue(v) == on) |
            SetIni(l, "AdvOut", "RecRB", value, v => IsTrue(v) == on) |
            (on && seconds > 0 && (SetIni(l, "SimpleOutput", "RecRBTime", seconds.ToString(), v => v == seconds.ToString()) |
                                   SetIni(l, "AdvOut", "RecRBTime", seconds.ToString(), v => v == seconds.ToString()))),
            out var changed, out message);
        if (ok) message = !changed ? $"OBS's replay buffer was already {(on ? "on" : "off")} in its profile."
            : on ? $"Turned on OBS's replay buffer in its profile ({seconds}s)." : "Turned off OBS's replay buffer in its profile.";
        return ok;
    }

    public static bool EnableReplayBufferInProfile(int seconds, out string message) => SetReplayBufferInProfile(true, seconds, out message);

    // ---------- asking OBS ----------

    /// <summary>A profile setting as OBS holds it now (its default when unset), or null.</summary>
    public static async Task<string?> ProfileParameterAsync(ObsClient obs, string category, string name, CancellationToken ct)
    {
        var r = await obs.TryRequestAsync("GetProfileParameter",
            new JsonObject { ["parameterCategory"] = category, ["parameterName"] = name }, ct);
        if (r is not { } reply) return null;
        foreach (var key in new[] { "parameterValue", "defaultParameterValue" })
            if (reply.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        return null;
    }

    static async Task<string> OutputSectionAsync(ObsClient obs, CancellationToken ct)
        => string.Equals(await ProfileParameterAsync(obs, "Output", "Mode", ct), "Advanced", StringComparison.OrdinalIgnoreCase)
            ? "AdvOut" : "SimpleOutput";

    /// <summary>The file format OBS records in (RecFormat2 in OBS 30+, RecFormat before).</summary>
    public static async Task<string> RecordFormatAsync(ObsClient obs, CancellationToken ct)
    {
        var section = await OutputSectionAsync(obs, ct);
        return await ProfileParameterAsync(obs, section, "RecFormat2", ct)
            ?? await ProfileParameterAsync(obs, section, "RecFormat", ct) ?? "mkv";
    }

    /// <summary>Whether the app can play and time a recording in this format: MP4 or MOV with its index written.</summary>
    public static bool Playable(string? format)
        => format?.ToLowerInvariant() is "mp4" or "mov" or "hybrid_mp4" or "hybrid_mov";

    /// <summary>OBS's Simple-output name for the graphics card's encoder, found by its driver's runtime, or null.</summary>
    public static string? HardwareEncoder()
    {
        var system = Environment.SystemDirectory;
        if (string.IsNullOrEmpty(system)) return null;
        if (File.Exists(Path.Combine(system, "nvEncodeAPI64.dll"))) return "nvenc";
        if (File.Exists(Path.Combine(system, "amfrt64.dll"))) return "amd";
        if (File.Exists(Path.Combine(system, "libmfxhw64.dll")) || File.Exists(Path.Combine(system, "libvpl.dll"))) return "qsv";
        return null;
    }

    /// <summary>
    /// Starts the replay buffer holding seconds. Ours is true when this started it; Off when the profile has
    /// it switched off (OBS must restart to change that).
    /// </summary>
    public static async Task<(bool Ours, string? Problem, bool Off)> StartReplayBufferAsync(ObsClient obs, int seconds, CancellationToken ct)
    {
        var status = await obs.TryRequestAsync("GetReplayBufferStatus", null, ct);
        if (status is not { } s) return (false, "OBS's replay buffer is off (OBS Settings > Output > Replay Buffer).", true);
        if (Active(s)) return (false, null, false);

        // The length is read when the buffer starts.
        if (seconds > 0)
            await obs.TryRequestAsync("SetProfileParameter", new JsonObject
            {
                ["parameterCategory"] = await OutputSectionAsync(obs, ct),
                ["parameterName"] = "RecRBTime",
                ["parameterValue"] = seconds.ToString(),
            }, ct);
        try { await obs.RequestAsync("StartReplayBuffer", null, ct); }
        catch (ObsClient.ObsException e) { return (false, "OBS didn't start its replay buffer: " + e.Message, false); }

        for (var i = 0; i < 40; i++)
        {
            if (await obs.TryRequestAsync("GetReplayBufferStatus", null, ct) is { } now && Active(now)) return (true, null, false);
            await Task.Delay(250, ct);
        }
        return (false, "OBS didn't start its replay buffer (it may be asking something on screen, or its scene shows nothing).", false);
    }

    static bool Active(JsonElement status) => status.TryGetProperty("outputActive", out var a) && a.GetBoolean();

    // ---------- WoW's scene ----------

    /// <summary>
    /// Adds a scene with a Game Capture of WoW's window when OBS has none. What was done, or why it couldn't
    /// be, or null when the scene was already there.
    /// </summary>
    public static async Task<string?> EnsureWowCaptureAsync(ObsClient obs, CancellationToken ct)
    {
        if (await SceneExistsAsync(obs, ct)) return null;
        var kinds = await obs.TryRequestAsync("GetInputKindList", null, ct);
        if (kinds is not { } k || !k.GetProperty("inputKinds").EnumerateArray().Any(x => x.GetString() == "game_capture"))
            return "OBS has no Game Capture here, so it records its scene as it is.";
        if (await obs.TryRequestAsync("CreateScene", new JsonObject { ["sceneName"] = WowScene }, ct) == null)
            return $"Couldn't add the scene \"{WowScene}\" to OBS.";
        await obs.TryRequestAsync("CreateInput", new JsonObject
        {
            ["sceneName"] = WowScene,
            ["inputName"] = "World of Warcraft",
            ["inputKind"] = "game_capture",
            ["inputSettings"] = new JsonObject
            {
                ["capture_mode"] = "window",
                ["window"] = "World of Warcraft:GxWindowClass:Wow.exe",
                ["priority"] = 2,    // the same program, whatever its title
            },
            ["sceneItemEnabled"] = true,
        }, ct);
        return $"Added the scene \"{WowScene}\" to OBS, capturing WoW's window.";
    }

    static async Task<bool> SceneExistsAsync(ObsClient obs, CancellationToken ct)
        => await obs.TryRequestAsync("GetSceneList", null, ct) is { } list
           && list.GetProperty("scenes").EnumerateArray().Any(s => s.GetProperty("sceneName").GetString() == WowScene);

    static async Task<string?> CurrentSceneAsync(ObsClient obs, CancellationToken ct)
        => await obs.TryRequestAsync("GetCurrentProgramScene", null, ct) is { } r ? r.GetProperty("currentProgramSceneName").GetString() : null;

    /// <summary>Switches OBS to WoW's scene. The scene it showed before (null when nothing changed), and a note.</summary>
    public static async Task<(string? Previous, string? Note)> UseWowSceneAsync(ObsClient obs, AppSettings settings, CancellationToken ct)
    {
        if (!settings.ObsGameCapture) return (null, null);
        var note = await EnsureWowCaptureAsync(obs, ct);
        if (!await SceneExistsAsync(obs, ct)) return (null, note);
        var current = await CurrentSceneAsync(obs, ct);
        if (current == WowScene) return (null, note);
        return await obs.TryRequestAsync("SetCurrentProgramScene", new JsonObject { ["sceneName"] = WowScene }, ct) != null
            ? (current, note)
            : (null, $"Couldn't switch OBS to the scene \"{WowScene}\", so it records the one it shows.");
    }

    /// <summary>Puts back the scene from before UseWowSceneAsync, unless someone has changed it since.</summary>
    public static async Task RestoreSceneAsync(ObsClient obs, string? scene, AppSettings settings, CancellationToken ct)
    {
        if (scene == null || await CurrentSceneAsync(obs, ct) != WowScene) return;
        await obs.TryRequestAsync("SetCurrentProgramScene", new JsonObject { ["sceneName"] = scene }, ct);
    }
}
