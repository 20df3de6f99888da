// Stand-in for the Windows Runtime on Mono (net48 build only; net8 uses the real Windows SDK projections).
// What only Windows' GPU capture can do: Direct3D11 devices and surfaces, Windows.Graphics.Capture,
// MediaStreamSource and SoftwareBitmap copies of a Direct3D surface. Nothing here is handed to ffmpeg: every way
// in throws PlatformNotSupportedException (NativeRecorder's own P/Invoke into d3d11 fails before it anyway).
#pragma warning disable CS0067 // events of objects that can't be made here
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }

    internal static class Gpu
    {
        public static PlatformNotSupportedException Missing(string what) => new(what + " needs Windows' GPU capture");
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size { get; }
        /// <summary>
        /// Always throws here, where Windows wraps a capture item from the native pointer.
        /// </summary>
        public static GraphicsCaptureItem FromAbi(IntPtr thisPtr) => throw Gpu.Missing("GraphicsCaptureItem");
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw Gpu.Missing("Direct3D11CaptureFramePool");
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw Gpu.Missing("GraphicsCaptureSession");
        public Direct3D11CaptureFrame? TryGetNextFrame() => throw Gpu.Missing("Direct3D11CaptureFrame");
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw Gpu.Missing("IDirect3DSurface");
        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        public bool IsCursorCaptureEnabled { get; set; }
        public void StartCapture() => throw Gpu.Missing("GraphicsCaptureSession");
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public enum BitmapPixelFormat { Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap() { }
        public static IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface, BitmapAlphaMode alpha) => throw Gpu.Missing("SoftwareBitmap from a Direct3D surface");
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha) => throw Gpu.Missing("SoftwareBitmap");
        public void Dispose() { }
    }

    public sealed class BitmapEncoder
    {
        private BitmapEncoder() { }
        public static Guid PngEncoderId => new("27949969-876a-41d7-9447-568f6a35a4dc");
        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) => throw Gpu.Missing("BitmapEncoder of a SoftwareBitmap");
        public void SetSoftwareBitmap(SoftwareBitmap bitmap) => throw Gpu.Missing("SoftwareBitmap");
        public IAsyncAction FlushAsync() => throw Gpu.Missing("BitmapEncoder");
    }
}

namespace Windows.Media.Core
{
    public interface IMediaSource { }
    public interface IMediaStreamDescriptor { }

    public sealed class VideoStreamDescriptor(VideoEncodingProperties encodingProperties) : IMediaStreamDescriptor
    {
        public VideoEncodingProperties EncodingProperties { get; } = encodingProperties;
    }

    public sealed class AudioStreamDescriptor(AudioEncodingProperties encodingProperties) : IMediaStreamDescriptor
    {
        public AudioEncodingProperties EncodingProperties { get; } = encodingProperties;
    }

    public sealed class MediaStreamSource : IMediaSource
    {
        /// <summary>
        /// Both constructors always throw in this stub, where Windows builds a media source from
        /// the descriptors.
        /// </summary>
        public MediaStreamSource(IMediaStreamDescriptor descriptor) => throw Gpu.Missing("MediaStreamSource");
        public MediaStreamSource(IMediaStreamDescriptor descriptor, IMediaStreamDescriptor descriptor2) => throw Gpu.Missing("MediaStreamSource");
        public TimeSpan BufferTime { get; set; }
        public bool IsLive { get; set; }
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs>? Starting;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;
    }

    public sealed class MediaStreamSourceStartingEventArgs
    {
        private MediaStreamSourceStartingEventArgs() { }
        public MediaStreamSourceStartingRequest Request => throw Gpu.Missing("MediaStreamSource");
    }

    public sealed class MediaStreamSourceStartingRequest
    {
        private MediaStreamSourceStartingRequest() { }
        public void SetActualStartPosition(TimeSpan position) => throw Gpu.Missing("MediaStreamSource");
    }

    public sealed class MediaStreamSourceSampleRequestedEventArgs
    {
        private MediaStreamSourceSampleRequestedEventArgs() { }
        public MediaStreamSourceSampleRequest Request => throw Gpu.Missing("MediaStreamSource");
    }

    public sealed class MediaStreamSourceSampleRequest
    {
        private MediaStreamSourceSampleRequest() { }
        public IMediaStreamDescriptor StreamDescriptor => throw Gpu.Missing("MediaStreamSource");
        public MediaStreamSample? Sample { get; set; }
        public MediaStreamSourceSampleRequestDeferral GetDeferral() => throw Gpu.Missing("MediaStreamSource");
    }

    public sealed class MediaStreamSourceSampleRequestDeferral
    {
        private MediaStreamSourceSampleRequestDeferral() { }
        public void Complete() => throw Gpu.Missing("MediaStreamSource");
    }

    public sealed class MediaStreamSample
    {
        private MediaStreamSample() { }
        public TimeSpan Duration { get; set; }
        public event TypedEventHandler<MediaStreamSample, object>? Processed;
        public static MediaStreamSample CreateFromBuffer(IBuffer buffer, TimeSpan timestamp) => throw Gpu.Missing("MediaStreamSample");
        public static MediaStreamSample CreateFromDirect3D11Surface(IDirect3DSurface surface, TimeSpan timestamp) => throw Gpu.Missing("MediaStreamSample");
    }
}
