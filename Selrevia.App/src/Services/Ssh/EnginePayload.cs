/*
 * Wraps a byte payload for an engine transfer with its encoding, a sensitivity flag and a checksum
 * computed once at construction. The two factory methods are the only way to build one, and they
 * differ only in the encoding they record.
 */
namespace Selrevia.App.Services.Ssh;

public sealed class EnginePayload
{
    private EnginePayload(byte[] content, EnginePayloadEncoding encoding, bool isSensitive)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The array is cloned so that later writes to the caller's buffer cannot make Content
        // disagree with Checksum.
        this.Content = (byte[])content.Clone();
        this.Encoding = encoding;
        this.IsSensitive = isSensitive;
        this.Checksum = SshPayloadTransfer.ComputeChecksum(this.Content.Span);
    }

    public ReadOnlyMemory<byte> Content { get; }

    public string Checksum { get; }

    public EnginePayloadEncoding Encoding { get; }

    public bool IsSensitive { get; }

    public static EnginePayload Raw(byte[] content, bool isSensitive = false) => new(content, EnginePayloadEncoding.Raw, isSensitive);

    public static EnginePayload Base64Line(byte[] content, bool isSensitive = false) => new(content, EnginePayloadEncoding.Base64Line, isSensitive);
}
