/*
 * Immutable record holding two identities, source metadata and two hash strings.
 */
namespace SeldeVex.Evidence.Ruian;

internal sealed record MonthlyPending(Identity Previous, Identity Next, global::Evidence.Ruian.SourceMetadata Source, string BuildReceiptHash, string RuntimeManifestHash);
