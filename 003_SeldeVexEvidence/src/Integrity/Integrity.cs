/*
 * Defines the outcome record for an import, with insert and skip counts, and an exception that
 * carries a rejection code.
 */
using System.Security.Cryptography;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Database;

namespace SeldeVex.Evidence.Integrity;

/// <summary>
/// sessions_update defaults to 0, so callers can omit it.
/// </summary>
internal sealed record ImportResult(string status, int evidence_insert, int evidence_skip, int sessions_insert, int sessions_skip, string reason, string source_sha256, string audit, BackupReceipt backup, int sessions_update = 0);
/// <summary>
/// The code becomes the exception's message.
/// </summary>
internal sealed class ImportRejected(string code) : Exception(code);
