/*
 * Unit tests of the engine event parser, which reads one JSON event per line and filters by
 * operation id and cursor, and of the checksum helper used for payload transfer.
 */
using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Tests;

public sealed class EngineProtocolTests
{
    [Fact]
    public void ObserveOutputYieldsOnlyEventsAfterTheCursor()
    {
        const string output = """
            {"protocolVersion":1,"operationId":"op-1","sequence":1,"type":"phase_started","occurredAt":"2026-01-01T00:00:00Z","data":{"phaseId":"prepare_workspace"}}
            {"protocolVersion":1,"operationId":"op-1","sequence":2,"type":"phase_completed","occurredAt":"2026-01-01T00:00:01Z","data":{"phaseId":"prepare_workspace"}}
            """;

        // With cursor 1, the sequence 1 event is dropped and only sequence 2 remains.
        var events = InstallationOperationProtocolParser.Parse(output, "op-1", 1);

        var item = Assert.Single(events);
        Assert.Equal(2, item.Sequence);
        Assert.Equal("prepare_workspace", item.Data.GetProperty("phaseId").GetString());
        // Output for a different operation id throws rather than yielding an empty list.
        Assert.Throws<InvalidOperationException>(() => InstallationOperationProtocolParser.Parse(output, "op-2", 0));
    }

    [Fact]
    public void ChecksumIsTheLowerCaseHexThatSha256sumPrints()
    {
        // The digest must be lower-case hexadecimal, in the form sha256sum prints.
        Assert.Equal(
            "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824",
            SshPayloadTransfer.ComputeChecksum("hello"u8));
    }
}
