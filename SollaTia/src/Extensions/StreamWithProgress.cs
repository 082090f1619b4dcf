using System;
using System.IO;
using System.Threading;

namespace SollaTia.Extensions;

/// <summary>
/// A stream wrapper that reports the bytes of each read to readProgress and of each write to
/// writeProgress, and stops with OperationCanceledException once the token is cancelled.
/// </summary>
internal sealed class StreamWithProgress(Stream stream, IProgress<int>? readProgress, IProgress<int>? writeProgress, CancellationToken cancelToken) : Stream
{
    public override bool CanRead => stream.CanRead;
    public override bool CanSeek => stream.CanSeek;
    public override bool CanWrite => stream.CanWrite;
    public override long Length => stream.Length;

    public override long Position
    {
        get => stream.Position;
        set => stream.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        cancelToken.ThrowIfCancellationRequested();
        var read = stream.Read(buffer, offset, count);
        readProgress?.Report(read);
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        cancelToken.ThrowIfCancellationRequested();
        stream.Write(buffer, offset, count);
        writeProgress?.Report(count);
    }

    public override void Flush() => stream.Flush();
    public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
    public override void SetLength(long value) => stream.SetLength(value);
}

/// <summary>
/// Reports on the caller's thread, unlike Progress&lt;T&gt;, which posts to the synchronization context.
/// </summary>
internal sealed class BasicProgress<T>(Action<T> handler) : IProgress<T>
{
    public void Report(T value) => handler(value);
}
