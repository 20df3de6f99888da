using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// Notes from the person at this computer, stored on this computer until they are taken. Notes from the developer app's notes.json
/// are brought over unchanged. Two kinds: the note that goes with today's results, and a note for the next game, handed on with
/// the next results.
/// </summary>
public sealed class NoteBook
{
    private const int Keep = 300;

    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private bool _toldLater;

    /// <summary>A note was added, changed, or sent: the window is told so it is there when opened.</summary>
    public event Action? Changed;

    public NoteBook(AppSettings settings, Action<string> log) { _settings = settings; _log = log; }

    /// <summary>The local time in the same shape the developer app and the service use, so the dates compare properly.</summary>
    public static string Clock(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Write a note, filed to the running game's visit and round when there is one.</summary>
    public AppNote Add(string kind, string text, string? lobby = null, LiveGame? live = null)
    {
        var note = new AppNote { Kind = kind, Text = text.Trim(), At = Clock(DateTime.Now), Lobby = lobby };
        if (live is not null && live.Visit is { } visit)
        {
            note.Visit = Clock(visit);
            // The visit is filed even with no round running, so OnRoundStarted can attach the note
            // to a round later.
            note.RoundStart = live.RoundStart is { } start ? Clock(start) : null;
            note.Round = live.Round;
        }
        lock (_settings.Gate)
        {
            _settings.Notes.Add(note);
            // Keep the book from growing with no end: drop taken notes, oldest first.
            int drop = _settings.Notes.Count - Keep;
            // The countdown lets RemoveAll drop only the first few taken notes in list order.
            // Untaken notes are never dropped, so the book can stay above Keep.
            if (drop > 0) _settings.Notes.RemoveAll(n => n.Sent && drop-- > 0);
        }
        _settings.Save();
        Changed?.Invoke();
        return note;
    }

    /// <summary>Rewrite a note. It is marked as not taken, and no longer refused, so it is sent again.</summary>
    public void Write(string id, string text)
    {
        lock (_settings.Gate)
        {
            var note = _settings.Notes.FirstOrDefault(n => n.Id == id);
            if (note is null) return;
            note.Text = text.Trim();
            note.Sent = false;
            note.Refused = null;
        }
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>A game round has started: notes written during the visit that were not filed to a game yet belong to it.</summary>
    public void OnRoundStarted(DateTime? visit, DateTime start)
    {
        if (visit is null) return;
        var key = Clock(visit.Value);
        var changed = false;
        lock (_settings.Gate)
            foreach (var n in _settings.Notes.Where(n => n.Visit == key && n.RoundStart is null && n.Kind != "next"))
            {
                n.RoundStart = Clock(start);
                // Send it again, now filed to its round.
                n.Sent = false;
                n.Refused = null;
                changed = true;
            }
        if (!changed) return;
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>The notes of one visit.</summary>
    public List<AppNote> ForVisit(DateTime? visit)
    {
        // Without a visit no note can match, so the list is empty.
        if (visit is null) return new();
        var key = Clock(visit.Value);
        lock (_settings.Gate) return _settings.Notes.Where(n => n.Visit == key).ToList();
    }

    /// <summary>Notes for the next game written since the last game ended.</summary>
    public List<AppNote> Waiting(DateTime? lastGame)
    {
        var since = lastGame is { } g ? Clock(g) : "";
        // Dates compare as text because Clock writes fixed-width fields, largest first. With no
        // last game the bound is empty, so every "next" note waits.
        lock (_settings.Gate) return _settings.Notes.Where(n => n.Kind == "next" && string.CompareOrdinal(n.At, since) > 0).ToList();
    }

    /// <summary>Hand every note that has not been taken or refused to the service.</summary>
    public async Task FlushAsync(ApiClient api, CancellationToken ct)
    {
        List<AppNote> pending;
        // Work on a copy so the lock is not held across the awaits below.
        lock (_settings.Gate) pending = _settings.Notes.Where(n => !n.Sent && n.Refused is null).ToList();
        if (pending.Count == 0) return;
        foreach (var note in pending)
        {
            var (outcome, detail) = await api.NoteAsync(note, ct);
            // The service cannot take notes now, so the rest of the queue is left for a later
            // flush. The message is logged once until a note is answered again.
            if (outcome == ApiClient.NoteOutcome.Later)
            {
                // Logged only the first time the service puts notes off.
                if (!_toldLater) _log($"Notes are kept on this PC until the website takes them ({detail}).");
                _toldLater = true;
                break;
            }
            lock (_settings.Gate)
                if (outcome == ApiClient.NoteOutcome.Taken) note.Sent = true; else note.Refused = detail;
            if (outcome == ApiClient.NoteOutcome.Refused) _log($"A note was not taken: {detail}. It stays on this PC.");
            _toldLater = false;
        }
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>Bring over the notes of the developer app on this same PC, once. Notes go by id so a note that is already here is
    /// not brought twice.</summary>
    public void ImportDevNotes()
    {
        if (_settings.DevNotesImported) return;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveVex", "notes.json");
        var brought = 0;
        try
        {
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A list, or an envelope holding one.
                var list = doc.RootElement.ValueKind == JsonValueKind.Array
                    ? doc.RootElement
                    : doc.RootElement.TryGetProperty("notes", out var env) ? env : default;
                if (list.ValueKind == JsonValueKind.Array)
                    lock (_settings.Gate)
                    foreach (var n in list.EnumerateArray())
                    {
                        // Reads a property only when it holds a JSON string; a missing key or any
                        // other kind of value gives null, so a bad field never throws.
                        string? S(string k) => n.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

                        var id = S("id") ?? Guid.NewGuid().ToString("N");
                        var at = S("at");
                        // A note without a time is skipped, and an id already in the book is
                        // skipped, so running the import twice brings nothing new.
                        if (at is null || _settings.Notes.Any(x => x.Id == id)) continue;
                        _settings.Notes.Add(new AppNote
                        {
                            Id = id,
                            Kind = S("kind") ?? "note",
                            Text = S("text") ?? "",
                            At = at,
                            RoundStart = S("roundStart"),
                            Visit = S("visit"),
                            Round = n.TryGetProperty("round", out var rn) && rn.ValueKind == JsonValueKind.Number ? rn.GetInt32() : 0,
                        });
                        brought++;
                    }
            }
        }
        catch (Exception e) { _log($"Could not read the developer app's notes: {e.Message}"); return; }
        // Set only after the read succeeds or the file is missing; a read or parse error returns
        // early, so the import is tried again next time.
        _settings.DevNotesImported = true;
        _settings.Save();
        if (brought > 0) _log($"Brought over {brought} note(s) from the developer app; they go to the website with the next sync.");
    }
}
