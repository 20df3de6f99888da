// Stand-in for the Windows Runtime on Mono (net48 build only; net8 uses the real Windows SDK projections).
// The async shapes (IAsyncOperation, IAsyncAction, .AsTask(), await), the stream/buffer interfaces and the
// WinRT.* interop helpers the files call. The async objects are plain Tasks underneath; the media work behind
// them is handed to Debian's ffmpeg/ffprobe (see Media.cs). COM/ABI interop exists only on Windows and throws
// PlatformNotSupportedException.
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
        void GetResults();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    public interface IAsyncActionWithProgress<TProgress> : IAsyncInfo
    {
        void GetResults();
    }

    // A Task that can be cancelled through IAsyncInfo.Cancel, as a WinRT async object can.
    internal sealed class TaskAsync<T> : IAsyncOperation<T>, IAsyncAction, IAsyncActionWithProgress<double>
    {
        private readonly CancellationTokenSource _cancel = new();
        public readonly Task<T> Task;

        public TaskAsync(Func<CancellationToken, Task<T>> work) => Task = System.Threading.Tasks.Task.Run(() => work(_cancel.Token));

        public void Cancel() => _cancel.Cancel();
        /// <summary>
        /// Blocks until the work ends and rethrows its failure; a real WinRT async object's
        /// GetResults throws if called before completion.
        /// </summary>
        public T GetResults() => Task.GetAwaiter().GetResult();
        void IAsyncAction.GetResults() => GetResults();
        void IAsyncActionWithProgress<double>.GetResults() => GetResults();
    }

    internal static class Async
    {
        public static IAsyncOperation<T> Run<T>(Func<CancellationToken, Task<T>> work) => new TaskAsync<T>(work);
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new TaskAsync<T>(_ => Task.FromResult(work()));
        public static TaskAsync<bool> Action(Func<CancellationToken, Task> work) => new(async ct => { await work(ct); return true; });
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }
    public interface IRandomAccessStream : IInputStream, IOutputStream { }
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    // What the stand-in's streams and buffers hold underneath.
    internal interface IHasStream { Stream Stream { get; } }

    internal sealed class RandomAccessFileStream(Stream stream) : IRandomAccessStream, IHasStream
    {
        public Stream Stream { get; } = stream;
        public void Dispose() => Stream.Dispose();
    }

    internal sealed class ArrayBuffer(byte[] data) : IBuffer
    {
        public readonly byte[] Data = data;
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; } = (uint)data.Length;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// The casts accept only objects made by Async here, so any other IAsyncOperation or
        /// IAsyncAction throws InvalidCastException, unlike the real AsTask, which wraps any of
        /// them.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source) => ((TaskAsync<T>)source).Task;
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source, CancellationToken cancellationToken) => Cancelling(source, cancellationToken, source.AsTask());
        public static Task AsTask(this IAsyncAction source) => ((TaskAsync<bool>)source).Task;
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken) => Cancelling(source, cancellationToken, source.AsTask());
        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source) => ((TaskAsync<bool>)(object)source).Task;
        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source, CancellationToken cancellationToken) => Cancelling(source, cancellationToken, source.AsTask());

        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter GetAwaiter<TProgress>(this IAsyncActionWithProgress<TProgress> source) => source.AsTask().GetAwaiter();

        private static TTask Cancelling<TTask>(IAsyncInfo source, CancellationToken cancellationToken, TTask task) where TTask : Task
        {
            var registration = cancellationToken.Register(source.Cancel);
            task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            return task;
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((IHasStream)windowsRuntimeStream).Stream;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace WinRT
{
    // COM/ABI marshalling of WinRT objects: Windows only.
    public static class MarshalInterface<T>
    {
        public static T FromAbi(IntPtr ptr) => throw new PlatformNotSupportedException("WinRT interop needs Windows");
        public static IntPtr FromManaged(T o) => throw new PlatformNotSupportedException("WinRT interop needs Windows");
    }

    public static class ActivationFactory
    {
        public static IObjectReference Get(string typeName) => throw new PlatformNotSupportedException(typeName + " needs Windows");
    }

    public abstract class IObjectReference
    {
        public T AsInterface<T>() => throw new PlatformNotSupportedException("WinRT interop needs Windows");
    }
}
