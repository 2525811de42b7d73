using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;

namespace Moa.Core;

internal sealed record ZipEntryMetadata(bool Encrypted, ushort Method, uint Crc);

/// <summary>
/// Reads the ZIP central directory, entry by entry in its own order, the order ZipArchive.Entries
/// keeps too. ZIP64 counts and offsets are followed.
/// </summary>
internal static class ZipMetadataReader
{
    internal static IReadOnlyList<ZipEntryMetadata> Read(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        // The end record is 22 bytes and may be followed by a comment of up to 65,535 bytes.
        var tailLength = (int)Math.Min(file.Length, 22 + 65535);
        file.Seek(-tailLength, SeekOrigin.End);
        var tail = reader.ReadBytes(tailLength);
        var end = tail.AsSpan().LastIndexOf("PK\x05\x06"u8);
        if (end < 0 || end + 22 > tail.Length) throw new InvalidDataException("ZIP 중앙 디렉터리를 찾을 수 없습니다.");
        long count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(end + 10));
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(end + 16));
        var endPosition = file.Length - tailLength + end;
        if ((count == 0xFFFF || offset == 0xFFFFFFFF) && endPosition >= 20) {
            // The ZIP64 locator stands right before the end record and points at the ZIP64 end record.
            file.Position = endPosition - 20;
            if (reader.ReadUInt32() == 0x07064b50) {
                reader.ReadUInt32(); file.Position = (long)reader.ReadUInt64();
                if (reader.ReadUInt32() != 0x06064b50) throw new InvalidDataException("ZIP64 중앙 디렉터리를 찾을 수 없습니다.");
                file.Position += 20; count = (long)reader.ReadUInt64(); reader.ReadUInt64(); offset = (long)reader.ReadUInt64();
            }
        }
        file.Position = offset;
        var result = new List<ZipEntryMetadata>();
        for (long i = 0; i < count; i++) {
            var header = reader.ReadBytes(46);
            if (header.Length != 46 || BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x02014b50) throw new InvalidDataException("ZIP 중앙 디렉터리가 손상되었습니다.");
            result.Add(new((BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8)) & 1) != 0,
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10)), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16))));
            file.Position += BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28)) + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(30)) + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32));
        }
        return result;
    }
}

/// <summary>
/// Passes every call on to the inner stream; subclasses look at the bytes each read returns.
/// </summary>
internal class PassThroughStream(Stream inner, bool leaveOpen = false) : Stream
{
    protected Stream Inner { get; } = inner;
    protected virtual void OnRead(ReadOnlySpan<byte> data, int requested) { }
    public override bool CanRead => Inner.CanRead;
    public override bool CanSeek => Inner.CanSeek;
    public override bool CanWrite => Inner.CanWrite;
    public override long Length => Inner.Length;
    public override long Position { get => Inner.Position; set => Inner.Position = value; }
    public override long Seek(long offset, SeekOrigin origin) => Inner.Seek(offset, origin);
    public override void SetLength(long value) => Inner.SetLength(value);
    public override void Flush() => Inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => Inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer) { var count = Inner.Read(buffer); OnRead(buffer[..count], buffer.Length); return count; }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) {
        var count = await Inner.ReadAsync(buffer, cancellationToken); OnRead(buffer.Span[..count], buffer.Length); return count;
    }
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer) => Inner.Write(buffer);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => Inner.WriteAsync(buffer, cancellationToken);
    protected override void Dispose(bool disposing) { if (disposing && !leaveOpen) Inner.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Passes writes on and leaves the inner stream open when disposed.
/// </summary>
internal sealed class NonClosingStream(Stream inner) : PassThroughStream(inner, true);

/// <summary>
/// Reports the count of each read. CanSeek, Length and Position pass through, so TarWriter can
/// size an entry even when the archive stream is a compression pipe.
/// </summary>
internal sealed class TrackedReadStream(Stream inner, Action<int> read) : PassThroughStream(inner)
{
    protected override void OnRead(ReadOnlySpan<byte> data, int requested) { if (data.Length > 0) read(data.Length); }
}

/// <summary>
/// Read-only and forward-only; more than limit bytes read is an ArchiveException.
/// </summary>
internal sealed class LimitedReadStream(Stream inner, long limit) : PassThroughStream(inner)
{
    private long _read;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _read; set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void Write(ReadOnlySpan<byte> buffer) => throw new NotSupportedException();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    protected override void OnRead(ReadOnlySpan<byte> data, int requested) {
        _read += data.Length;
        if (_read > limit) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
    }
}

/// <summary>
/// A gzip read stream that checks the trailer's CRC-32 and size against the data at its end,
/// itself rather than leaving it to the runtime's decompressor.
/// </summary>
internal sealed class VerifiedGzipStream : PassThroughStream
{
    private readonly TailStream _tail;
    private readonly Crc32 _crc = new();
    private long _size;
    private VerifiedGzipStream(TailStream tail) : base(new GZipStream(tail, CompressionMode.Decompress)) => _tail = tail;
    internal static Stream Open(Stream file) => new VerifiedGzipStream(new TailStream(file));
    protected override void OnRead(ReadOnlySpan<byte> data, int requested) {
        _crc.Append(data); _size += data.Length;
        if (data.Length > 0 || requested == 0) return;
        // The last 8 bytes of the input are the trailer: CRC-32, then the size modulo 2^32.
        if (BinaryPrimitives.ReadUInt32LittleEndian(_tail.Last) != _crc.GetCurrentHashAsUInt32() || BinaryPrimitives.ReadUInt32LittleEndian(_tail.Last.AsSpan(4)) != (uint)_size)
            throw new InvalidDataException("GZIP CRC 또는 크기 검사에 실패했습니다.");
    }

    /// <summary>
    /// Keeps the last 8 bytes read from the compressed input.
    /// </summary>
    private sealed class TailStream(Stream inner) : PassThroughStream(inner)
    {
        internal byte[] Last { get; } = new byte[8];
        protected override void OnRead(ReadOnlySpan<byte> data, int requested) {
            if (data.Length >= 8) { data[^8..].CopyTo(Last); return; }
            Last.AsSpan(data.Length).CopyTo(Last); data.CopyTo(Last.AsSpan(8 - data.Length));
        }
    }
}
