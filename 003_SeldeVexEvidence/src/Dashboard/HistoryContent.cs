/*
 * Carries history assets with an optional registry revision, a digest and a version that defaults
 * to 1.
 */
namespace SeldeVex.Evidence.Dashboard;

using System.Text.Json;

internal sealed record HistoryContent(long? RegistryRevision, JsonElement Assets, string Digest, int Version = 1);
