/*
 * Exchanges typed messages between processes over a shared stream as frames of a 4-byte length
 * followed by UTF-8 JSON. Each ReadFrame consumes exactly one frame as WriteFrame lays it out, and
 * both sides reject a length of zero or above 20 MiB.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace AlroDor.Core.Services;

/// <summary>
/// 프로세스 사이의 length-prefixed JSON frame을 구현합니다.
/// </summary>
public static class PrinterQueueRawInfoCollectorIpcCodec
{
    public const int ProtocolVersion = 1;
    public const int MaxFrameBytes = 20 * 1024 * 1024;

    public static void WriteFrame<T>(Stream stream, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        if (bytes.Length == 0 || bytes.Length > MaxFrameBytes)
        {
            throw new InvalidDataException("IPC frame 크기가 올바르지 않습니다.");
        }

        // leaveOpen keeps the caller's stream usable after the writer is disposed, so several
        // frames can go over one stream.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(bytes.Length);
        writer.Write(bytes);
        writer.Flush();
    }

    public static T ReadFrame<T>(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var length = reader.ReadInt32();
        if (length <= 0 || length > MaxFrameBytes)
        {
            throw new InvalidDataException("IPC frame 크기가 올바르지 않습니다.");
        }

        var bytes = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes when the stream ends early, so a short array means a
        // truncated frame.
        if (bytes.Length != length)
        {
            throw new EndOfStreamException();
        }

        // A frame whose JSON is the literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(bytes) ?? throw new InvalidDataException("IPC frame JSON이 비어 있습니다.");
    }
}
