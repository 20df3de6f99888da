using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace AlveVex.Desktop;

/// <summary>
/// What the PC plays, taken back through WASAPI loopback: one process's sound (Windows 10 2004+), or everything
/// on the default output. Chunks are 32-bit float frames placed on one clock from Start, with silence filled in
/// where loopback delivers nothing (it sends nothing while nothing plays).
/// </summary>
public sealed class AudioLoopback : IDisposable
{
    /// <summary>Frames interleaved as 32-bit floats; FirstFrame counts from Started.</summary>
    public sealed record Chunk(byte[] Data, long FirstFrame, int Frames);

    public event Action<Chunk>? Data;

    public int SampleRate { get; }
    public int Channels { get; }
    /// <summary>Whose sound this is, for the log.</summary>
    public string Source { get; }
    /// <summary>Frames handed on so far, silence included, and the silence alone.</summary>
    public long Written { get; private set; }
    public long Padded { get; private set; }
    /// <summary>The loudest sample so far (1.0 is full scale).</summary>
    public float Peak { get; private set; }
    /// <summary>When Start ran, on the QpcNow clock.</summary>
    public TimeSpan Started { get; private set; }

    readonly AudioClient _client;
    readonly AudioCaptureClient _capture;
    readonly AutoResetEvent _ready = new(false);
    Thread? _thread;
    volatile bool _stopping;

    /// <summary>Only this process's sound (and its children's).</summary>
    public AudioLoopback(int processId)
        : this(ActivateProcessLoopback(processId), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), $"process {processId} only") { }

    /// <summary>Everything the PC plays on its default output.</summary>
    public AudioLoopback() : this(DefaultOutput()) { }

    AudioLoopback((AudioClient Client, WaveFormat Format, string Source) output) : this(output.Client, output.Format, output.Source) { }

    AudioLoopback(AudioClient client, WaveFormat format, string source)
    {
        _client = client;
        SampleRate = format.SampleRate;
        Channels = format.Channels;
        Source = source;
        try
        {
            // 200 ms of buffer, 100 ns units; Windows converts whatever it mixes into float at this rate.
            _client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                2_000_000, 0, format, Guid.Empty);
            _client.SetEventHandle(_ready.SafeWaitHandle.DangerousGetHandle());
            _capture = _client.AudioCaptureClient;
        }
        catch { _client.Dispose(); throw; }
    }

    static (AudioClient, WaveFormat, string) DefaultOutput()
    {
        using var devices = new MMDeviceEnumerator();
        var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var client = device.AudioClient;
        var mix = client.MixFormat;
        return (client, WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels), "everything on " + device.FriendlyName);
    }

    /// <summary>The performance counter in TimeSpan units: the clock WASAPI stamps its packets with.</summary>
    public static TimeSpan QpcNow()
        => TimeSpan.FromTicks((long)((double)Stopwatch.GetTimestamp() * TimeSpan.TicksPerSecond / Stopwatch.Frequency));

    public void Start()
    {
        Started = QpcNow();
        _client.Start();
        _thread = new Thread(Run) { IsBackground = true, Name = "AlveVex sound", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    void Run()
    {
        var frameBytes = 4 * Channels;
        while (!_stopping)
        {
            _ready.WaitOne(10);
            while (!_stopping && _capture.GetNextPacketSize() > 0)
            {
                var at = _capture.GetBuffer(out var frames, out var flags, out _, out var qpc);
                var data = new byte[frames * frameBytes];
                if ((flags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(at, data, 0, data.Length);
                _capture.ReleaseBuffer(frames);
                // A packet that starts later than what was handed on leaves a gap: silence fills it.
                Pad(FrameAt(TimeSpan.FromTicks(qpc)) - Written);
                Hand(data, frames);
            }
            // Nothing played: silence up to 40 ms ago, so a packet still on its way finds its place.
            Pad(FrameAt(QpcNow()) - SampleRate / 25 - Written);
        }
    }

    long FrameAt(TimeSpan t) => (long)((t - Started).TotalSeconds * SampleRate);

    void Pad(long frames)
    {
        if (frames <= 0) return;
        Padded += frames;
        Hand(new byte[frames * 4 * Channels], (int)frames);
    }

    void Hand(byte[] data, int frames)
    {
        for (var i = 0; i + 4 <= data.Length; i += 4)
            Peak = Math.Max(Peak, Math.Abs(BitConverter.ToSingle(data, i)));
        var first = Written;
        Written += frames;
        Data?.Invoke(new Chunk(data, first, frames));
    }

    public void Dispose()
    {
        _stopping = true;
        _thread?.Join(1000);
        try { _client.Stop(); } catch { }
        _client.Dispose();
        _ready.Dispose();
    }

    // ---------- one process's sound: ActivateAudioInterfaceAsync on the process loopback device ----------

    [StructLayout(LayoutKind.Sequential)]
    struct ActivationParams { public int ActivationType; public uint TargetProcessId; public int ProcessLoopbackMode; }

    [StructLayout(LayoutKind.Sequential)]
    struct BlobVariant { public ushort Type, R1, R2, R3; public uint Size; public IntPtr Data; }

    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    /// <summary>Windows calls back on a thread of its own, so the handler has to be agile.</summary>
    sealed class Activated : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();
        public IActivateAudioInterfaceAsyncOperation? Operation;
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { Operation = operation; Done.Set(); }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string path,
        [MarshalAs(UnmanagedType.LPStruct)] Guid iid, IntPtr parameters,
        IActivateAudioInterfaceCompletionHandler handler, out IActivateAudioInterfaceAsyncOperation operation);

    static AudioClient ActivateProcessLoopback(int processId)
    {
        // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK, including the process's children, in a VT_BLOB.
        var parameters = new ActivationParams { ActivationType = 1, TargetProcessId = (uint)processId, ProcessLoopbackMode = 0 };
        var blob = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        var variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(parameters, blob, false);
            Marshal.StructureToPtr(new BlobVariant { Type = 65, Size = (uint)Marshal.SizeOf<ActivationParams>(), Data = blob }, variant, false);
            var handler = new Activated();
            ActivateAudioInterfaceAsync(@"VAD\Process_Loopback", typeof(IAudioClient).GUID, variant, handler, out _);
            if (!handler.Done.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Windows didn't open the process's sound");
            handler.Operation!.GetActivateResult(out var result, out var client);
            Marshal.ThrowExceptionForHR(result);
            return new AudioClient((IAudioClient)client);
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(blob);
        }
    }
}
