#pragma warning disable SA1402
#pragma warning disable SA1649

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Checksums of the payloads sent to the server, in the form `sha256sum` prints them.
/// </summary>
public static class SshPayloadTransfer
{
	/// <summary>Lower-case hex SHA-256 of the bytes.</summary>
	public static string ComputeChecksum(ReadOnlySpan<byte> content) => Convert.ToHexStringLower(SHA256.HashData(content));
}

/// <summary>
/// Operation and installation ids: 1 to 128 ASCII letters, digits, '_' or '-', the same rule the
/// core applies to the configurations.
/// </summary>
public static class OperationIdValidation
{
	public static bool IsValid(string? value) =>
		!string.IsNullOrEmpty(value)
		&& value.Length <= 128
		&& value.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-');

	public static void Validate(string? value)
	{
		if (!IsValid(value))
		{
			throw new ArgumentException("The operation identifier is invalid.", nameof(value));
		}
	}
}

/// <summary>
/// Reads the event lines an operation prints: one JSON object per line with protocolVersion 1,
/// operationId, sequence, type, occurredAt and data.
/// </summary>
public static class InstallationOperationProtocolParser
{
	public const int ProtocolVersion = 1;

	/// <summary>
	/// Returns the events after afterSequence in ascending order. A line of another operation, a
	/// sequence out of order or a malformed line throws.
	/// </summary>
	public static IReadOnlyList<InstallationOperationEvent> Parse(string output, string operationId, long afterSequence)
	{
		ArgumentNullException.ThrowIfNull(output);
		List<InstallationOperationEvent> events = [];
		long previous = 0;
		foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			using JsonDocument document = JsonDocument.Parse(line);
			JsonElement root = document.RootElement;
			if (root.GetProperty("protocolVersion").GetInt32() != ProtocolVersion)
			{
				throw new FormatException("Unsupported operation protocol version.");
			}

			if (!string.Equals(root.GetProperty("operationId").GetString(), operationId, StringComparison.Ordinal))
			{
				throw new InvalidOperationException("The event belongs to another operation.");
			}

			long sequence = root.GetProperty("sequence").GetInt64();
			if (sequence <= previous)
			{
				throw new FormatException("Operation events are out of order.");
			}

			previous = sequence;
			string type = root.GetProperty("type").GetString() ?? throw new FormatException("The event has no type.");
			DateTimeOffset occurredAt = DateTimeOffset.Parse(root.GetProperty("occurredAt").GetString()!, CultureInfo.InvariantCulture);
			if (sequence > afterSequence)
			{
				events.Add(new InstallationOperationEvent(operationId, sequence, type, occurredAt, root.GetProperty("data").Clone()));
			}
		}

		return events;
	}
}
