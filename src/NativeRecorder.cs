// Self-contained Windows recorder: Windows.Graphics.Capture pulls frames off a window's DWM
// surface whenever the image actually changes, and feeds shared-device direct3d11 textures into
// MediaStreamSource, so the whole graphics path stays on the GPU. No PrintWindow/AlphaBlend
// readbacks or WPF streaming pipeline in between.
//
// Sound comes from AudioLoopback: the game process's own output when that is asked for and available,
// otherwise everything the PC plays. Its chunks and the video frames are stamped on one clock that
// starts together with the capture.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlveVex.Desktop;

/// <summary>
/// Records a window to MP4 or snaps it to PNG. In recording, captured frames land in one GPU
/// texture, a clock thread copies that texture into pooled slots at a fixed rate, and
/// MediaStreamSource hands each slot to MediaTranscoder, which gives it back to the pool once the
/// slot has been encoded.
/// </summary>
public sealed class NativeRecorder
{
    // Most frames queued for the encoder. When it falls behind, the oldest ones are dropped, so a
    // backlog only ever adds this much latency.
    private const int Backlog = 12;

    /// <summary>
    /// Fps is a divisor for every frame stamp and duration, so it must be above zero. With Sound
    /// set to "wow" the game's own output is tried first. "none" records no sound, and any other
    /// value goes straight to whole-PC sound.
    /// </summary>
    public sealed record Options(int Fps = 60, uint BitsPerSecond = 25_000_000, string Sound = "wow",
        // Off by default; when on, the transcoder uses its higher-quality (MrfCrf444) video processing.
        bool FineColour = false);
    /// <summary>
    /// Captured counts frames the capture handler took before stopping. Encoded counts samples the
    /// encoder marked processed. Repeated counts ticks that re-sent an unchanged image, and Late
    /// counts clock resyncs. Length is the last video stamp plus one frame time, and Took is wall
    /// time for the whole call.
    /// </summary>
    public sealed record Result(string Path, int Width, int Height, int Captured, int Encoded, int Repeated,
        // Frames lost because no texture was free or the encoder queue was full.
        int Dropped, int Late, TimeSpan Length, TimeSpan Took, long Bytes, string? Error, string? Audio = null);

    /// <summary>
    /// Gives the process that owns the window, so per-process loopback can target it. The returned
    /// thread id is ignored.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    /// <summary>
    /// Asks for 1 ms timer resolution while the clock thread runs, so its Thread.Sleep wakes close
    /// to the due time. It is always paired with timeEndPeriod in that thread's finally.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);

    // The main window of a running "Wow" process, or zero when there is none.
    public static nint FindWow()
    {
        // Only processes that have a main window are considered.
        var candidates = System.Diagnostics.Process.GetProcessesByName("Wow")
            .Where(p => p.MainWindowHandle != IntPtr.Zero).ToList();
        // Prefer a client whose executable lives under a "_forever_" folder, otherwise take any.
        var wow = candidates.FirstOrDefault(p => { try { return p.MainModule?.FileName.Contains("_forever_", StringComparison.OrdinalIgnoreCase) == true; } catch { return false; } })
            ?? candidates.FirstOrDefault();
        // With no candidate at all this yields IntPtr.Zero.
        return wow?.MainWindowHandle ?? IntPtr.Zero;
    }

    // --- Recording ----------------------------------------------------------------------

    private sealed class Gpu : IDisposable
    {
        /// <summary>
        /// Raw device pointer, used through Vtbl calls to create textures.
        /// </summary>
        public readonly nint D3dDevice;
        /// <summary>
        /// Immediate context pointer. Every copy through it is made under Lock.
        /// </summary>
        public readonly nint Context;
        /// <summary>
        /// WinRT wrapper of the same device, which the capture frame pool needs.
        /// </summary>
        public readonly IDirect3DDevice Device;
        /// <summary>
        /// Serialises use of Context between the capture handler thread and the clock thread.
        /// </summary>
        public readonly object Lock = new();

        public Gpu()
        {
            // A failed HRESULT throws here, and the reported feature level is discarded.
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, 1, 0, 0x20, 0, 0, 7, out D3dDevice, out _, out Context));
            // Multithread protection: MediaStreamSource and the capture thread both touch the immediate
            // context, and copies can also be recorded on the transcoder's own schedule.
            var mt = new Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0");
            // If the device lacks this interface the protection step is skipped rather than
            // failing.
            if (Marshal.QueryInterface(D3dDevice, in mt, out var multithread) == 0)
            {
                Vtbl.Call<SetBool>(multithread, 5)(multithread, 1);
                Marshal.Release(multithread);
            }
            var dxgi = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            // Unlike the step above, this interface is required, so a failure throws and no Gpu is
            // made.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(D3dDevice, in dxgi, out var dxgiDevice));
            try
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var inspectable));
                // Both local references taken here are released in finally blocks, whether or not
                // wrapping succeeds.
                try { Device = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
                finally { Marshal.Release(inspectable); }
            }
            finally { Marshal.Release(dxgiDevice); }
        }

        /// <summary>
        /// Releases the WinRT wrapper first, then the context and device pointers this object
        /// received at creation.
        /// </summary>
        public void Dispose() { Device.Dispose(); Marshal.Release(Context); Marshal.Release(D3dDevice); }
        [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);
        [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetBool(nint self, int value);
    }

    // The D3D11_TEXTURE2D_DESC layout, read from a captured frame so the pool's textures share its
    // size and format.
    private struct D3D11Texture2DDesc
    {
        /// <summary>
        /// Field order and sizes mirror the native struct, because it is passed by reference to
        /// native GetDesc and CreateTexture2D.
        /// </summary>
        public uint Width, Height, MipLevels, ArraySize;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Usage;
        public uint BindFlags, CPUAccessFlags, MiscFlags;
    }

    /// <summary>
    /// Holds at most max slots in _all, counting the one made by Fresh. _free holds slots that are
    /// ready for reuse. Every slot shares one texture description taken from the first texture
    /// seen.
    /// </summary>
    private sealed class TexturePool(Gpu gpu, int max) : IDisposable
    {
        /// <summary>
        /// Texture is the raw pointer used for native copies. Surface is the WinRT view of the same
        /// texture, handed to MediaStreamSample.
        /// </summary>
        public sealed class Slot { public readonly nint Texture; public readonly IDirect3DSurface Surface; public Slot(nint texture, IDirect3DSurface surface) { Texture = texture; Surface = surface; } }

        private readonly Stack<Slot> _free = new();
        private readonly List<Slot> _all = new();
        /// <summary>
        /// Set once, from the first texture passed to Make; later slots reuse it unchanged.
        /// </summary>
        private D3D11Texture2DDesc? _desc;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyResource(nint self, nint dst, nint src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture2D(nint self, ref D3D11Texture2DDesc desc, nint data, out nint texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GetDesc(nint self, out D3D11Texture2DDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetInterface(nint self, ref Guid iid, out nint p);

        [DllImport("d3d11.dll")] private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgiSurface, out nint graphicsSurface);

        /// <summary>
        /// Always makes a new slot, ignoring the cap and leaving _free untouched, but still adds it
        /// to _all so Dispose frees it. No pixels are copied here.
        /// </summary>
        public Slot Fresh(IDirect3DSurface like)
        {
            var texture = TextureOf(like);
            // The texture reference from TextureOf is only a template for Make, so it is released
            // once the slot exists.
            try { lock (_free) { var slot = Make(texture); _all.Add(slot); return slot; } } finally { Marshal.Release(texture); }
        }

        /// <summary>
        /// Copies a captured frame into an existing slot.
        /// </summary>
        public void CopyInto(Slot slot, IDirect3DSurface captured)
        {
            var texture = TextureOf(captured);
            // Taking gpu.Lock keeps this copy from overlapping the clock thread's copies on the
            // same context.
            try { lock (gpu.Lock) { Vtbl.Call<CopyResource>(gpu.Context, 47)(gpu.Context, slot.Texture, texture); } }
            finally { Marshal.Release(texture); }
        }

        /// <summary>
        /// The pool is built with a cap of 18, and the latest texture already holds one slot. That
        /// leaves 17 copies in flight: up to 12 in the queue and the rest with the encoder. Once
        /// all 17 are out and none has come back, this returns null.
        /// </summary>
        public Slot? CopyOf(Slot from)
        {
            // Takes a free slot, or makes a new one while under the cap; null once the pool is exhausted.
            Slot? slot;
            lock (_free)
            {
                if (!_free.TryPop(out slot))
                {
                    if (_all.Count >= max) return null;
                    slot = Make(from.Texture);
                    _all.Add(slot);
                }
            }
            // _free is no longer locked here, so slot bookkeeping never waits on a GPU copy.
            lock (gpu.Lock) Vtbl.Call<CopyResource>(gpu.Context, 47)(gpu.Context, slot.Texture, from.Texture);
            return slot;
        }

        /// <summary>
        /// Does the same as the slot overload, but reads the source texture straight from a
        /// captured surface and releases that reference afterwards.
        /// </summary>
        public Slot? CopyOf(IDirect3DSurface captured)
        {
            var texture = TextureOf(captured);
            try
            {
                Slot? slot;
                lock (_free) { if (!_free.TryPop(out slot)) { if (_all.Count >= max) return null; slot = Make(texture); _all.Add(slot); } }
                lock (gpu.Lock) Vtbl.Call<CopyResource>(gpu.Context, 47)(gpu.Context, slot.Texture, texture);
                return slot;
            }
            finally { Marshal.Release(texture); }
        }

        /// <summary>
        /// Slots come back here after the encoder has processed them, or when a full queue discards
        /// them.
        /// </summary>
        public void Return(Slot slot) { lock (_free) _free.Push(slot); }

        private Slot Make(nint like)
        {
            // Keeps the source's size, format and sample settings but overrides usage, bind,
            // CPU-access and misc flags, and forces one mip level and one array slice.
            if (_desc is null) { Vtbl.Call<GetDesc>(like, 10)(like, out var d); d.Usage = 0; d.BindFlags = 0x28; d.CPUAccessFlags = 0; d.MiscFlags = 0; d.MipLevels = 1; d.ArraySize = 1; _desc = d; }
            var desc = _desc.Value;
            // Creates the texture on the shared device through its vtable. A failure throws and no
            // slot is added.
            Marshal.ThrowExceptionForHR(Vtbl.Call<CreateTexture2D>(gpu.D3dDevice, 5)(gpu.D3dDevice, ref desc, 0, out var texture));
            var dxgi = new Guid("cafcb56c-6ac3-4889-bf47-9e23bbd260ec");
            // The new texture is viewed as a DXGI surface so it can be wrapped as a WinRT
            // IDirect3DSurface.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(texture, in dxgi, out var dxgiSurface));
            try
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface, out var inspectable));
                try { return new Slot(texture, WinRT.MarshalInterface<IDirect3DSurface>.FromAbi(inspectable)); }
                finally { Marshal.Release(inspectable); }
            }
            finally { Marshal.Release(dxgiSurface); }
        }

        /// <summary>
        /// Goes from a WinRT surface to its native access interface, then asks that interface for
        /// the texture. The caller owns the returned pointer and must release it.
        /// </summary>
        private static nint TextureOf(IDirect3DSurface surface)
        {
            var instance = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface);
            try
            {
                var access = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(instance, in access, out var dxgi));
                try
                {
                    var tex2d = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                    Marshal.ThrowExceptionForHR(Vtbl.Call<GetInterface>(dxgi, 3)(dxgi, ref tex2d, out var texture));
                    return texture;
                }
                finally { Marshal.Release(dxgi); }
            }
            finally { Marshal.Release(instance); }
        }

        /// <summary>
        /// Frees every slot ever made, including slots still out with the encoder, so queued slots
        /// are returned to the pool before this is called.
        /// </summary>
        public void Dispose()
        {
            lock (_free)
                foreach (var slot in _all) { slot.Surface.Dispose(); Marshal.Release(slot.Texture); }
        }
    }

    private static class Vtbl
    {
        /// Reads the function pointer at a COM object's vtable slot as a delegate of the given type.
        public static T Call<T>(nint self, int index) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), index * IntPtr.Size));
    }

    private static class Capture
    {
        /// <summary>
        /// The activation factory's interop interface builds a capture item from a window handle.
        /// The local reference it returns is released once the managed item wraps it.
        /// </summary>
        public static GraphicsCaptureItem ForWindow(nint hwnd)
        {
            var interop = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
            var iid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
            var item = interop.CreateForWindow(hwnd, ref iid);
            try { return GraphicsCaptureItem.FromAbi(item); } finally { Marshal.Release(item); }
        }

        /// <summary>
        /// Methods bind by vtable order, so both are declared in this order even though only
        /// CreateForWindow is called.
        /// </summary>
        [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            nint CreateForWindow([In] nint window, [In] ref Guid iid);
            nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
        }
    }

    public static async Task<Result> RecordAsync(nint hwnd, string path, TimeSpan length, Options? options = null)
    {
        // A null options argument gets the record's defaults: 60 fps, 25 Mbit/s, game-only sound
        // and the standard colour processing.
        options ??= new Options();
        var took = Stopwatch.StartNew();
        using var gpu = new Gpu();
        var item = Capture.ForWindow(hwnd);
        // Rounds down to even sizes; for example, a 1919x1081 window gives 1918x1080. The encoder
        // profile and the video descriptor both use these values.
        var width = item.Size.Width & ~1;
        var height = item.Size.Height & ~1;
        GetWindowThreadProcessId(hwnd, out var processId);
        // Cap of 18 slots, shared between the latest texture and the copies in flight.
        var textures = new TexturePool(gpu, 18);
        // Clock thread enqueues; SampleRequested dequeues. Both lock the queue, and gate counts
        // one release per enqueued frame.
        var queue = new Queue<(TexturePool.Slot Slot, TimeSpan Stamp)>();
        var gate = new SemaphoreSlim(0);
        int captured = 0, repeated = 0, dropped = 0, late = 0, encoded = 0;
        TexturePool.Slot? latest = null;
        // Set by the capture handler, then cleared by the clock thread when it emits a frame; a
        // tick that finds it cleared counts as repeated.
        var fresh = false;
        var lastStamp = TimeSpan.Zero;
        // Once set, the capture handler ignores frames, the clock loop exits, and sample requests
        // end their streams.
        var stopping = false;
        AudioLoopback? audio = null;
        string? audioNote = null;

        if (options.Sound == "wow")
        {
            // The game-only attempt runs on the thread pool. If it fails, the note starts with the
            // reason and the next block falls back to whole-PC sound.
            try { audio = await Task.Run(() => new AudioLoopback(processId)); }
            catch (Exception failure) { audioNote = "WoW-only sound isn't available here (" + failure.Message + "), so everything the PC plays; "; }
        }
        // Reached when the game-only attempt failed, or when Sound is neither "wow" nor "none".
        if (audio is null && options.Sound != "none")
        {
            try { audio = await Task.Run(() => new AudioLoopback()); }
            catch (Exception failure) { audioNote += "no sound: " + failure.Message; }
        }

        var chunks = new Queue<AudioLoopback.Chunk>();
        var chunkGate = new SemaphoreSlim(0);
        if (audio is not null)
            audio.Data += chunk => { lock (chunks) chunks.Enqueue(chunk); chunkGate.Release(); };
        // Assigned only after the encoder is prepared, just before capture and the clock start, so
        // the clock thread always reads the final value.
        var origin = TimeSpan.Zero;

        // Free-threaded, so FrameArrived runs on a worker thread. The pool has two buffers at the
        // item's starting size.
        using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(gpu.Device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using var session = framePool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false;
        // Every arriving frame overwrites the single "latest" texture; the clock thread samples it.
        framePool.FrameArrived += (p, _) =>
        {
            using var frame = p.TryGetNextFrame();
            // TryGetNextFrame can return null, and frames arriving after stopping are ignored.
            if (frame is null || stopping) return;
            captured++;
            // The first frame creates the one shared texture, and its description becomes the
            // template for every later slot.
            latest ??= textures.Fresh(frame.Surface);
            textures.CopyInto(latest, frame.Surface);
            fresh = true;
        };

        // Emits one frame per tick at the target rate, stamped on the shared clock.
        var clock = new Thread(() =>
        {
            timeBeginPeriod(1);
            try
            {
                long tick = 0;
                while (!stopping)
                {
                    // Worked in integer ticks from tick zero, so rounding never builds up. At 60
                    // fps, tick 3 is due at 3 * 10,000,000 / 60 = 500,000 ticks, which is 50 ms.
                    var due = TimeSpan.FromTicks(tick * TimeSpan.TicksPerSecond / options.Fps);
                    // Read from the same clock the audio chunks use, counted from origin.
                    var now = AudioLoopback.QpcNow() - origin;
                    if (now < due)
                    {
                        var wait = (due - now).TotalMilliseconds;
                        // Sleeps while more than 2 ms remain, waking about a millisecond early;
                        // for example, 7.4 ms left gives Sleep(6). The remainder is spun.
                        if (wait > 2) Thread.Sleep((int)wait - 1);
                        else Thread.SpinWait(200);
                    }
                    else if (now - due > TimeSpan.FromMilliseconds(100))
                    {
                        late++;
                        // Jumps to the first tick after now instead of emitting the missed frames.
                        // At 60 fps and now = 2.5 s, that is 25,000,000 * 60 / 10,000,000 + 1 =
                        // 151.
                        tick = now.Ticks * options.Fps / TimeSpan.TicksPerSecond + 1;
                    }
                    else
                    {
                        // The tick advances even when nothing is sent, so the stamps stay on the
                        // fixed grid.
                        tick++;
                        if (latest is null) continue;
                        var copy = textures.CopyOf(latest);
                        if (copy is null) { dropped++; continue; }
                        if (!fresh) repeated++;
                        fresh = false;
                        lock (queue)
                        {
                            while (queue.Count >= Backlog) { textures.Return(queue.Dequeue().Slot); dropped++; }
                            // The stamp is the tick's due time rather than the capture time, so
                            // video timestamps are evenly spaced.
                            queue.Enqueue((copy, due));
                        }
                        gate.Release();
                    }
                }
            }
            finally { timeEndPeriod(1); }
        })
        { IsBackground = true, Name = "AlveVex video clock", Priority = ThreadPriority.AboveNormal };

        var video = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)width, (uint)height));
        MediaStreamSource source;
        if (audio is not null)
        {
            // 32-bit float PCM at the loopback's own rate and channel count.
            var pcm = AudioEncodingProperties.CreatePcm((uint)audio.SampleRate, (uint)audio.Channels, 32);
            pcm.Subtype = MediaEncodingSubtypes.Float;
            source = new MediaStreamSource(video, new AudioStreamDescriptor(pcm));
        }
        else source = new MediaStreamSource(video);
        source.BufferTime = TimeSpan.Zero;
        source.IsLive = true;
        // Every session begins at position zero, which matches stamps counted from origin.
        source.Starting += (_, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);
        // At 60 fps this is 10,000,000 / 60 = 166,666 ticks, which is used as each frame's
        // duration.
        var frameTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / options.Fps);
        // Each request holds a deferral while it waits. Waits are 500 ms at a time, so stopping is
        // noticed within about half a second.
        source.SampleRequested += async (_, e) =>
        {
            var deferral = e.Request.GetDeferral();
            try
            {
                if (e.Request.StreamDescriptor is AudioStreamDescriptor)
                {
                    AudioLoopback.Chunk? chunk = null;
                    while (chunk is null && !stopping)
                    {
                        if (await chunkGate.WaitAsync(500))
                            lock (chunks) { if (chunks.Count > 0) chunk = chunks.Dequeue(); }
                    }
                    // A null sample ends the audio stream once stopping is set and no chunk is
                    // left.
                    if (chunk is null) { e.Request.Sample = null; return; }
                    // Stamped by the chunk's frame position. At 48 kHz, FirstFrame 48,000 gives 1
                    // s, and Frames 480 gives a 10 ms duration.
                    var audioSample = MediaStreamSample.CreateFromBuffer(chunk.Data.AsBuffer(), TimeSpan.FromSeconds((double)chunk.FirstFrame / audio!.SampleRate));
                    audioSample.Duration = TimeSpan.FromSeconds((double)chunk.Frames / audio.SampleRate);
                    e.Request.Sample = audioSample;
                    return;
                }

                (TexturePool.Slot Slot, TimeSpan Stamp)? next = null;
                while (next is null && !stopping)
                {
                    if (await gate.WaitAsync(500))
                        lock (queue) { if (queue.Count > 0) next = queue.Dequeue(); }
                }
                if (next is null) { e.Request.Sample = null; return; }
                var (slot, stamp) = next.Value;
                // Kept so the result's Length covers the last frame actually handed to the
                // encoder.
                lastStamp = stamp;
                var videoSample = MediaStreamSample.CreateFromDirect3D11Surface(slot.Surface, stamp);
                videoSample.Duration = frameTime;
                // A slot goes back to the pool only after the encoder has processed it, and the
                // count uses Interlocked because this fires on another thread.
                videoSample.Processed += (_, _) => { textures.Return(slot); Interlocked.Increment(ref encoded); };
                e.Request.Sample = videoSample;
            }
            finally { deferral.Complete(); }
        };

        // Starts from the 1080p MP4 preset, then replaces size, bitrate, rate, aspect ratio and
        // profile with the capture's own values.
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        // AAC at 192 kbit/s with at most two channels. With no sound the profile has no audio
        // track.
        profile.Audio = audio is not null ? AudioEncodingProperties.CreateAac((uint)audio.SampleRate, (uint)Math.Min(audio.Channels, 2), 192_000) : null;
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        profile.Video.Bitrate = options.BitsPerSecond;
        profile.Video.FrameRate.Numerator = (uint)options.Fps;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1;
        profile.Video.PixelAspectRatio.Denominator = 1;
        profile.Video.ProfileId = H264ProfileIds.High;

        string? error = null;
        try
        {
            // The folder comes from the full path, so relative paths resolve against the current
            // directory, and an existing file is replaced.
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
                if (options.FineColour) transcoder.VideoProcessingAlgorithm = MediaVideoProcessingAlgorithm.MrfCrf444;
                var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, stream, profile);
                if (!prepared.CanTranscode)
                {
                    // Capture and sound are never started in this case, and the failure reason
                    // becomes the result's error.
                    error = $"cannot encode: {prepared.FailureReason}";
                }
                else
                {
                    // Sound starts first, and its start time becomes origin, so video stamps and
                    // audio chunks share one zero point.
                    if (audio is not null) { audio.Start(); origin = audio.Started; }
                    else origin = AudioLoopback.QpcNow();
                    session.StartCapture();
                    // The clock starts after origin is set and after capture has begun.
                    clock.Start();
                    using var cancel = new CancellationTokenSource();
                    var transcode = prepared.TranscodeAsync().AsTask(cancel.Token);
                    // Recording length is measured in wall time from this point.
                    await Task.Delay(length);
                    stopping = true;
                    // The extra releases wake requests that are waiting on either gate, so they
                    // see stopping and end their streams.
                    gate.Release();
                    chunkGate.Release();
                    // Finishing the file can hang, so the wait is capped at 20 seconds and a failure
                    // or timeout becomes the result's error; a transcode still running then is
                    // cancelled before its stream is closed and its textures let go.
                    try { await transcode.WaitAsync(TimeSpan.FromSeconds(20)); }
                    catch (Exception failure) { error = failure.Message; cancel.Cancel(); }
                    // Waits at most a second for the clock thread to leave its loop.
                    clock.Join(1000);
                }
            }
        }
        // Sound capture set up above is let go when the file could not be made or prepared.
        catch { audio?.Dispose(); throw; }

        // Frames that never reached the encoder are returned before the pool frees every slot.
        lock (queue)
            while (queue.Count > 0) textures.Return(queue.Dequeue().Slot);
        textures.Dispose();
        if (audio is not null)
        {
            // Written and Padded are frame counts turned into seconds; for example, 96,000 frames
            // at 48 kHz reads 2.00s.
            audioNote += $"sound ({audio.Source}) {audio.SampleRate} Hz x{audio.Channels}: {(double)audio.Written / audio.SampleRate:F2}s, {(double)audio.Padded / audio.SampleRate:F2}s of it silence filled in, loudest {audio.Peak:F3}";
            audio.Dispose();
        }
        var bytes = new FileInfo(path).Length;
        // For example, a last stamp of 9.9833 s at 60 fps gives a Length of 10.0 s.
        return new Result(path, width, height, captured, encoded, repeated, dropped, late, lastStamp + frameTime, took.Elapsed, bytes, error, audioNote);
    }

    /// <summary>
    /// Saves one frame of the window as a PNG, using its own device and capture session.
    /// </summary>
    public static async Task SnapAsync(nint hwnd, string path)
    {
        using var gpu = new Gpu();
        var item = Capture.ForWindow(hwnd);
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(gpu.Device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using var session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false;
        var got = new TaskCompletionSource<SoftwareBitmap>();
        pool.FrameArrived += async (p, _) =>
        {
            using var frame = p.TryGetNextFrame();
            // After the first copy completes, later frames are let go without copying.
            if (frame is null || got.Task.IsCompleted) return;
            try
            {
                // A copy that lost the race to a frame before it is not kept, so it is let go here.
                var copy = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Ignore);
                if (!got.TrySetResult(copy)) copy.Dispose();
            }
            catch (Exception error) { got.TrySetException(error); }
        };
        session.StartCapture();
        // If no frame arrives within 5 seconds, this throws a TimeoutException before any file is
        // made.
        var softwareBitmap = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Converted to Bgra8 with alpha ignored before encoding, and that converted bitmap is
            // what gets written.
            encoder.SetSoftwareBitmap(SoftwareBitmap.Convert(softwareBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore));
            await encoder.FlushAsync();
        }
        finally { softwareBitmap.Dispose(); }
    }

}
