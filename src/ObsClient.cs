using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// A connection to OBS's own remote control, obs-websocket 5 (built into OBS 28 and later): Hello, Identify
/// (with the password's SHA-256 answer when OBS asks for one), requests, and the output events the app
/// follows.
/// </summary>
public sealed class ObsClient : IAsyncDisposable
{
    /// <summary>OBS refused a request, or the connection is gone; the message is OBS's own comment.</summary>
    public sealed class ObsException(string message) : Exception(message);

    // Op codes and the one event group the app listens to (Outputs).
    const int OpHello = 0, OpIdentify = 1, OpIdentified = 2, OpEvent = 5, OpRequest = 6, OpResponse = 7;
    const int OutputEvents = 1 << 6;

    readonly ClientWebSocket _socket = new();
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly CancellationTokenSource _closing = new();
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    Task? _reader;
    long _nextId;

    /// <summary>The replay buffer was saved to this file.</summary>
    public event Action<string>? ReplayBufferSaved;
    /// <summary>The replay buffer started (true) or stopped (false).</summary>
    public event Action<bool>? ReplayBufferStateChanged;
    /// <summary>The recording's state (OBS_WEBSOCKET_OUTPUT_STARTED, _STOPPED, ...) and its file, when OBS gives one.</summary>
    public event Action<string, string>? RecordStateChanged;

    public bool Connected => _socket.State == WebSocketState.Open && _reader is { IsCompleted: false };

    /// <summary>What OBS said of itself when it identified us, e.g. "OBS 29.0.2, obs-websocket 5.1.0".</summary>
    public string Version { get; private set; } = "";

    ObsClient() { }

    /// <summary>
    /// Connects and identifies. A port nothing answers on throws as the socket does; a refused password
    /// throws ObsException.
    /// </summary>
    public static async Task<ObsClient> ConnectAsync(int port, string? password, CancellationToken ct)
    {
        var c = new ObsClient();
        try
        {
            c._socket.Options.AddSubProtocol("obswebsocket.json");
            await c._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), ct);

            var hello = await c.ReceiveAsync(ct) ?? throw c.Closed();
            if (hello.GetProperty("op").GetInt32() != OpHello) throw new ObsException("OBS did not say hello.");
            var d = hello.GetProperty("d");
            var identify = new JsonObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = OutputEvents };
            if (d.TryGetProperty("authentication", out var auth))
            {
                if (string.IsNullOrEmpty(password))
                    throw new ObsException("OBS asks for a password and none is set in its WebSocket settings.");
                identify["authentication"] = AuthString(password!, auth.GetProperty("salt").GetString()!, auth.GetProperty("challenge").GetString()!);
            }
            await c.SendAsync(new JsonObject { ["op"] = OpIdentify, ["d"] = identify }, ct);

            var identified = await c.ReceiveAsync(ct) ?? throw c.Closed();
            if (identified.GetProperty("op").GetInt32() != OpIdentified) throw new ObsException("OBS did not identify the app.");

            c._reader = Task.Run(c.ReadLoopAsync);
            var v = await c.RequestAsync("GetVersion", null, ct);
            c.Version = $"OBS {v.GetProperty("obsVersion").GetString()}, obs-websocket {v.GetProperty("obsWebSocketVersion").GetString()}";
            return c;
        }
        catch
        {
            await c.DisposeAsync();
            throw;
        }
    }

    /// <summary>The Identify message's answer: base64(SHA-256(base64(SHA-256(password + salt)) + challenge)).</summary>
    internal static string AuthString(string password, string salt, string challenge)
    {
        using var sha = SHA256.Create();
        var secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    /// <summary>Sends a request and returns its responseData (an empty object when there is none).</summary>
    public async Task<JsonElement> RequestAsync(string type, JsonObject? data = null, CancellationToken ct = default)
    {
        if (!Connected) throw new ObsException("the connection to OBS is closed");
        var id = Interlocked.Increment(ref _nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        try
        {
            var d = new JsonObject { ["requestType"] = type, ["requestId"] = id };
            if (data != null) d["requestData"] = data.DeepClone();
            await SendAsync(new JsonObject { ["op"] = OpRequest, ["d"] = d }, ct);
            using (ct.Register(() => reply.TrySetCanceled(ct)))
                return await reply.Task;
        }
        finally { _pending.TryRemove(id, out _); }
    }

    /// <summary>The same request, with null when OBS refuses it or the connection is gone.</summary>
    public async Task<JsonElement?> TryRequestAsync(string type, JsonObject? data = null, CancellationToken ct = default)
    {
        try { return await RequestAsync(type, data, ct); }
        catch (ObsException) { return null; }
    }

    async Task ReadLoopAsync()
    {
        try
        {
            while (await ReceiveAsync(_closing.Token) is { } message)
            {
                var d = message.GetProperty("d");
                switch (message.GetProperty("op").GetInt32())
                {
                    case OpResponse:
                        if (!_pending.TryGetValue(d.GetProperty("requestId").GetString()!, out var reply)) break;
                        var status = d.GetProperty("requestStatus");
                        if (status.GetProperty("result").GetBoolean())
                            reply.TrySetResult(d.TryGetProperty("responseData", out var r) ? r : JsonDocument.Parse("{}").RootElement);
                        else
                            reply.TrySetException(new ObsException(status.TryGetProperty("comment", out var comment) && comment.GetString() is { } text
                                ? text : $"{d.GetProperty("requestType").GetString()} failed (code {status.GetProperty("code").GetInt32()})"));
                        break;
                    case OpEvent:
                        OnEvent(d.GetProperty("eventType").GetString(), d.TryGetProperty("eventData", out var e) ? e : default);
                        break;
                }
            }
        }
        catch { /* the connection dropped */ }
        finally
        {
            var gone = new ObsException("the connection to OBS closed");
            foreach (var reply in _pending.Values) reply.TrySetException(gone);
        }
    }

    void OnEvent(string? type, JsonElement data)
    {
        string? Text(string name) => VideoLibrary.Text(data, name);
        switch (type)
        {
            case "ReplayBufferSaved":
                if (Text("savedReplayPath") is { } saved) ReplayBufferSaved?.Invoke(saved);
                break;
            case "ReplayBufferStateChanged":
                ReplayBufferStateChanged?.Invoke(data.GetProperty("outputActive").GetBoolean());
                break;
            case "RecordStateChanged":
                RecordStateChanged?.Invoke(Text("outputState") ?? "", Text("outputPath")!);
                break;
        }
    }

    async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await _sending.WaitAsync(ct);
        try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        { throw new ObsException("the connection to OBS closed (" + e.Message + ")"); }
        finally { _sending.Release(); }
    }

    /// <summary>The next whole message, or null once OBS closed the connection.</summary>
    async Task<JsonElement?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16384];
        using var whole = new MemoryStream();
        while (true)
        {
            var got = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (got.MessageType == WebSocketMessageType.Close) return null;
            whole.Write(buffer, 0, got.Count);
            if (got.EndOfMessage) break;
        }
        using var doc = JsonDocument.Parse(whole.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>Why OBS closed the connection while identifying: 4009 is a wrong password.</summary>
    ObsException Closed() => new((int?)_socket.CloseStatus == 4009
        ? "OBS refused the password (check Tools > WebSocket Server Settings)"
        : $"OBS closed the connection ({_socket.CloseStatusDescription ?? _socket.CloseStatus?.ToString() ?? "no reason given"})");

    public async ValueTask DisposeAsync()
    {
        _closing.Cancel();
        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", t.Token);
            }
        }
        catch { }
        if (_reader != null) try { await _reader.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        _socket.Dispose();
    }
}
