/*
 * Validates generation archive receipts and encodes them as UTF-8 JSON, and writes and reads the
 * files that hold such data. WriteDurable stages bytes in a temporary file beside the target,
 * checks them, moves the file into place and checks them again. ReadBounded loads a whole file
 * only within a size limit. The trailing records describe the generation catalog and backup
 * bindings.
 */
using System.Security.Cryptography;
using System.Text.Json;


namespace SeldeVex.Evidence.Dashboard;

internal sealed record GenerationArchiveReceipt(string database_id, string workspace_path, string sync_context_path, string backup_path, string backup_sha256, string logical_sha256, string sync_context_digest, long archived_at_ms);

internal static class DatabaseGenerations
{
	internal static void ValidateArchive(GenerationArchiveReceipt r)
	{
		// Each of the three digests must pass the same Hash check, and the timestamp must be
		// positive.
		GenerationWire.Need(GenerationWire.Uuid(r.database_id) && GenerationWire.Hash(r.backup_sha256) && GenerationWire.Hash(r.logical_sha256) && GenerationWire.Hash(r.sync_context_digest) && r.archived_at_ms > 0, "GENERATION_ARCHIVE_INVALID");
		// Fully qualified paths do not depend on the current directory.
		foreach (var p in new[] { r.workspace_path, r.sync_context_path, r.backup_path })
			GenerationWire.Need(Path.IsPathFullyQualified(p), "GENERATION_ARCHIVE_PATH");
	}

	internal static byte[] EncodeArchive(GenerationArchiveReceipt r)
	{
		// Validation runs first, so an invalid receipt is never serialized.
		ValidateArchive(r);
		return JsonSerializer.SerializeToUtf8Bytes(r);
	}

	internal static void WriteDurable(string path, byte[] bytes, bool replace)
	{
		var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
		Workspace.DirectorySafe(directory);
		if (File.Exists(path)) EasyState.SafeFile(path);
		var temp = Path.Combine(directory, "pending-" + Guid.NewGuid().ToString("N") + ".tmp");
		// Set only while this call owns an unmoved temp file, so the finally block never deletes a
		// file it didn't create.
		var owned = false;
		try
		{
			using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				// Flush(true) also asks the OS to flush its buffers to disk.
				owned = true; s.Write(bytes); s.Flush(true);
			}
			GenerationWire.Need(File.ReadAllBytes(temp).SequenceEqual(bytes), "GENERATION_TEMP_READBACK");
			// With replace false, Move throws if the target already exists.
			File.Move(temp, path, replace);
			owned = false;
			EasyState.SafeFile(path);
			GenerationWire.Need(File.ReadAllBytes(path).SequenceEqual(bytes), "GENERATION_WRITE_READBACK");
		}
		finally
		{
			if (owned && File.Exists(temp)) File.Delete(temp);
		}
	}

	internal static byte[] ReadBounded(string path, int limit)
	{
		EasyState.SafeFile(path);
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		GenerationWire.Need(stream.Length > 0 && stream.Length <= limit, "GENERATION_FILE_LIMIT");
		// The cast cannot overflow because Length is at most the int limit.
		var bytes = new byte[(int)stream.Length];
		stream.ReadExactly(bytes);
		// An extra byte means the file grew after Length was read.
		GenerationWire.Need(stream.ReadByte() == -1, "GENERATION_FILE_CHANGED");
		return bytes;
	}
}

internal sealed record GenerationBinding(string database_id, string workspace_path, string sync_context_path, long activation_sequence, string archive_receipt_path);
internal sealed record GenerationCatalog(string active_database_id, GenerationBinding[] generations);
internal sealed record GenerationBackupBinding(string database_id, string backup_sha256, string logical_sha256);
