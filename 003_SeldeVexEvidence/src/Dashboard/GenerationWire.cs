/*
 * Defines the generation switch and release requests and the contract they share, and validates
 * each field. Each Encode validates a request before serializing it, so a bad request throws
 * instead of reaching the wire. ReadStatus checks a JSON element against a field allowlist and the
 * contract and version, then builds and validates a GenerationStatus. ReadReceipt builds on
 * ReadStatus and also requires a committed status for the expected operation.
 */
namespace SeldeVex.Evidence.Dashboard;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed record GenerationSwitchRequest(string contract, int version, string operation_id, string operation, string previous_database_id, string target_database_id, long expected_activation_sequence, string backup_sha256, string archive_receipt_sha256);
internal sealed record GenerationReleaseRequest(string contract, int version, string operation_id, string database_id, long expected_activation_sequence);
internal static class GenerationWire
{
	internal const string Contract = "HIAI_GENERATION";
	/// <summary>
	/// Only the canonical lowercase hyphenated form round-trips, so uppercase or braced GUIDs are
	/// rejected.
	/// </summary>
	internal static bool Uuid(string? v) => v is not null && Guid.TryParseExact(v, "D", out Guid g) && g.ToString("D") == v;
	/// <summary>
	/// Exactly 64 lowercase hex digits. \z also rejects a trailing newline, which $ would allow.
	/// </summary>
	internal static bool Hash(string? v) => v is not null && Regex.IsMatch(v, @"\A[0-9a-f]{64}\z");
	/// <summary>
	/// DoesNotReturnIf lets the compiler treat a passed check as proof that the condition holds.
	/// </summary>
	internal static void Need([DoesNotReturnIf(false)] bool b, string code) { if (!b) throw new InvalidOperationException(code); }
	/// <summary>
	/// Both watermarks must lie between 0 and 999999999, and the activation sequence must be
	/// positive.
	/// </summary>
	internal static void Validate(GenerationStatus s) => Need(Uuid(s.active_database_id) && s.activation_sequence > 0 && s.registry_high_watermark is >= 0 and <= 999999999 && s.history_high_watermark is >= 0 and <= 999999999 && s.mobile_gate is "HOLD" or "OPEN", "GENERATION_STATUS_INVALID");
	/// <summary>
	/// The two database ids must differ. The expected sequence must be positive and below
	/// long.MaxValue.
	/// </summary>
	internal static void Validate(GenerationSwitchRequest s) => Need(s.contract == Contract && s.version == 1 && Uuid(s.operation_id) && s.operation is "RESET" or "RESTORE" && Uuid(s.previous_database_id) && Uuid(s.target_database_id) && s.previous_database_id != s.target_database_id && s.expected_activation_sequence > 0 && s.expected_activation_sequence < long.MaxValue && Hash(s.backup_sha256) && Hash(s.archive_receipt_sha256), "GENERATION_SWITCH_INVALID");
	internal static void Validate(GenerationReleaseRequest s) => Need(s.contract == Contract && s.version == 1 && Uuid(s.operation_id) && Uuid(s.database_id) && s.expected_activation_sequence > 0, "GENERATION_RELEASE_INVALID");
	internal static GenerationStatus ReadStatus(JsonElement e, bool receipt = false)
	{
		string[] allowed = new[] { "contract", "version", "active_database_id", "activation_sequence", "registry_high_watermark", "history_high_watermark", "mobile_gate" };
		// A receipt widens the allowlist with status and operation_id.
		TransferFormat.Fields(e, receipt ? allowed.Concat(new[] { "status", "operation_id" }).ToArray() : allowed);
		Need(TransferFormat.S(e, "contract") == Contract && TransferFormat.N(e, "version") == 1, "GENERATION_CONTRACT_MISMATCH");
		var s = new GenerationStatus(TransferFormat.S(e, "active_database_id"), TransferFormat.N(e, "activation_sequence"), TransferFormat.N(e, "registry_high_watermark"), TransferFormat.N(e, "history_high_watermark"), TransferFormat.S(e, "mobile_gate"));
		Validate(s);
		return s;
	}
	internal static GenerationReceipt ReadReceipt(JsonElement e, string operationId)
	{
		var s = ReadStatus(e, true);
		// The caller's operationId must itself be a canonical UUID and must equal the receipt's.
		Need(Uuid(operationId) && TransferFormat.S(e, "status") == "COMMITTED" && TransferFormat.S(e, "operation_id") == operationId, "GENERATION_RECEIPT_MISMATCH");
		return new(operationId, s);
	}
	/// <summary>
	/// Default serializer options keep the snake_case record property names as the JSON field
	/// names.
	/// </summary>
	internal static byte[] Encode(GenerationSwitchRequest s) { Validate(s); return JsonSerializer.SerializeToUtf8Bytes(s); }
	internal static byte[] Encode(GenerationReleaseRequest s) { Validate(s); return JsonSerializer.SerializeToUtf8Bytes(s); }
}
