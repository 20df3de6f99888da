using System.Collections.Concurrent;
using System.Text.Json;
using Timer = System.Threading.Timer;

namespace AlveVex.Desktop;

/// <summary>
/// The background sync. Each pass sends every retail combat log's new bytes to the website (FileProgress.Offset),
/// copies them to the MoveTo folder when one is set (LocalOffset), hands pending notes on, and sends the running
/// game's snapshot with the players' experience when it changed. A log found shorter than last seen was started
/// over, and goes again from its first byte.
/// </summary>
public sealed class Syncer : IDisposable
{
    const int Chunk = 4 << 20;

    readonly AppSettings _settings;
    readonly Action<string> _log;
    readonly LiveGame? _live;
    readonly NoteBook? _notes;
    readonly ConcurrentDictionary<string, JsonElement> _experience = new();
    Timer? _timer;
    int _busy;
    int _sentVersion;
    string? _toldRejected, _toldProblem;

    public Syncer(AppSettings settings, Action<string> log, LiveGame? live = null, NoteBook? notes = null)
    {
        _settings = settings;
        _log = log;
        _live = live;
        _notes = notes;
    }

    /// <summary>What the website knows of the live game's players, asked once a name; the window shows it too.</summary>
    internal IReadOnlyDictionary<string, JsonElement> Experience => _experience;

    /// <summary>Raised when the website told of more players.</summary>
    internal event Action? ExperienceChanged;

    /// <summary>Retail WoW is running.</summary>
    public static bool WowRunning() => WowRegistry.RunningRetail().Any();

    /// <summary>Start a pass every 15 seconds.</summary>
    public void Start() => _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));

    public void Dispose() => _timer?.Dispose();

    void Tick()
    {
        // One pass at a time; a tick that finds one running is dropped.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // A problem is told once, not every pass while it lasts.
            try { await PassAsync(CancellationToken.None); _toldProblem = null; }
            catch (Exception ex) { if (ex.Message != _toldProblem) _log("Sync: " + ex.Message); _toldProblem = ex.Message; }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    /// <summary>One pass. localOnly: only the copy to MoveTo, nothing goes to the website.</summary>
    public async Task PassAsync(CancellationToken ct, bool localOnly = false)
    {
        using var api = localOnly || string.IsNullOrEmpty(_settings.Key) ? null : new ApiClient(_settings.ServerUrl, _settings.Key);
        try
        {
            await LogsAsync(api, ct);
            if (api is null) return;
            if (_notes is not null) await _notes.FlushAsync(api, ct);
            if (_live is not null && _live.Version != _sentVersion)
            {
                var version = _live.Version;
                var names = _live.Names().Where(n => !_experience.ContainsKey(n)).ToList();
                if (names.Count > 0)
                {
                    foreach (var (name, x) in await api.ExperienceAsync(names, ct)) _experience[name] = x;
                    ExperienceChanged?.Invoke();
                }
                await api.LiveAsync(_live.Snapshot(_experience), ct);
                _sentVersion = version;
            }
        }
        catch (ApiClient.KeyRejectedException e)
        {
            // Told once per key; the local copy goes on without it.
            if (_toldRejected != _settings.Key) _log("The website did not take the account key: " + e.Message);
            _toldRejected = _settings.Key;
            if (!string.IsNullOrEmpty(_settings.MoveTo)) await LogsAsync(null, ct);
        }
    }

    async Task LogsAsync(ApiClient? api, CancellationToken ct)
    {
        var dir = _settings.WowLogsDir;
        var moveTo = string.IsNullOrEmpty(_settings.MoveTo) ? null : _settings.MoveTo;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || (api is null && moveTo is null)) return;
        foreach (var f in new DirectoryInfo(dir).GetFiles("WoWCombatLog*.txt").OrderBy(f => f.LastWriteTimeUtc))
        {
            FileProgress p;
            lock (_settings.Gate)
                if (!_settings.FileProgress.TryGetValue(f.Name, out p!)) _settings.FileProgress[f.Name] = p = new FileProgress();
            long length = f.Length, ticks = f.LastWriteTimeUtc.Ticks;
            var copy = moveTo is null ? null : new FileInfo(Path.Combine(moveTo, f.Name));
            bool sent = api is null || p.Offset == length, copied = copy is null || copy.Exists && copy.Length == length;
            if (length == p.SeenLength && ticks == p.SeenWriteTicks && sent && copied) continue;
            // Shorter than last seen: WoW started the log over under the same name.
            if (length < p.SeenLength || length < p.Offset || length < p.LocalOffset) p.Offset = p.LocalOffset = 0;
            p.SeenLength = length;
            p.SeenWriteTicks = ticks;
            using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (moveTo is not null && !copied)
                {
                    Directory.CreateDirectory(moveTo);
                    using var dst = new FileStream(Path.Combine(moveTo, f.Name), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    // The copy goes on from what the folder's own file holds; a log started over is copied from its start.
                    p.LocalOffset = p.LocalOffset == 0 || dst.Length > length ? 0 : dst.Length;
                    dst.SetLength(p.LocalOffset);
                    dst.Position = p.LocalOffset;
                    src.Position = p.LocalOffset;
                    await CopyAsync(src, dst, length - p.LocalOffset, ct);
                    p.LocalOffset = dst.Position;
                }
                var buf = new byte[Chunk];
                while (api is not null && p.Offset < length)
                {
                    src.Position = p.Offset;
                    var n = await src.ReadAsync(buf, 0, (int)Math.Min(Chunk, length - p.Offset), ct);
                    if (n <= 0) break;
                    var held = await api.UploadLogAsync(f.Name, p.Offset, buf, n, ct);
                    // The website holds less than was sent from: go on from what it holds. No progress: try next pass.
                    if (held == p.Offset) break;
                    p.Offset = held;
                    _settings.Save();
                }
            }
            _settings.Save();
        }
    }

    static async Task CopyAsync(Stream src, Stream dst, long count, CancellationToken ct)
    {
        var buf = new byte[81920];
        while (count > 0)
        {
            var n = await src.ReadAsync(buf, 0, (int)Math.Min(buf.Length, count), ct);
            if (n <= 0) break;
            await dst.WriteAsync(buf, 0, n, ct);
            count -= n;
        }
    }
}
