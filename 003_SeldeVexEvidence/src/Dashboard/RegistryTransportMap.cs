/*
 * Stages registry export zips as JSON files keyed by transport revision, reads them back, and
 * computes the next revision. Stage validates the map against its zip, then writes
 * registry-map-<revision>.json. Read loads that file, validates it the same way and confirms it
 * holds the requested revision.
 */
using System.Text.Json;

namespace SeldeVex.Evidence.Dashboard;

internal sealed record RegistryTransportMap(string database_id, long activation_sequence, long local_revision,
    long transport_revision, string snapshot_sha256, string zip_sha256);

internal static class TransportRevisions
{
    /// <summary>
    /// Returns the larger revision plus one: local 5 and remote 7 give 8. Both inputs must lie in
    /// 0..999999999, and 999999999 itself cannot be advanced.
    /// </summary>
    internal static long Next(long local, long remote)
    {
        GenerationWire.Need(local >= 0 && local <= 999999999 && remote >= 0 && remote <= 999999999, "TRANSPORT_REVISION_LIMIT");
        long result = Math.Max(local, remote);
        GenerationWire.Need(result < 999999999, "TRANSPORT_REVISION_EXHAUSTED");
        return result + 1;
    }

    /// <summary>
    /// Checks field formats, a 1 MiB zip limit and the zip hash. It then requires the registry
    /// revision exported inside the zip to equal transport_revision.
    /// </summary>
    private static void Validate(RegistryTransportMap m, byte[] zip)
    {
        bool ok = GenerationWire.Uuid(m.database_id) && m.activation_sequence > 0 &&
                  m.local_revision > 0 && m.transport_revision is > 0 and <= 999999999 &&
                  GenerationWire.Hash(m.snapshot_sha256) && GenerationWire.Hash(m.zip_sha256) &&
                  zip.Length <= 1_048_576 && Evidence.ZipCsv.ZipCsvReader.Hash(zip) == m.zip_sha256;
        GenerationWire.Need(ok, "REGISTRY_MAP_INVALID");
        GenerationWire.Need(RegistryExport.Verify(zip).Export.registry_revision == m.transport_revision, "REGISTRY_MAP_REVISION");
    }

    internal static void Stage(string folder, RegistryTransportMap map, byte[] zip)
    {
        Workspace.DirectorySafe(folder);
        Validate(map, zip);
        // D9 zero-pads the revision, so 42 becomes registry-map-000000042.json, the same name Read
        // builds.
        string path = Path.Combine(folder, "registry-map-" + map.transport_revision.ToString("D9", System.Globalization.CultureInfo.InvariantCulture) + ".json");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new StagedRegistry(map, zip), (System.Text.Json.JsonSerializerOptions?)null);
        // An existing file must hold exactly these bytes. Restaging an identical map and zip
        // therefore writes nothing, and any different content fails.
        if (File.Exists(path)) GenerationWire.Need(DatabaseGenerations.ReadBounded(path, 2_097_152).SequenceEqual(bytes), "REGISTRY_MAP_CONFLICT");
        else DatabaseGenerations.WriteDurable(path, bytes, false);
    }

    internal static (RegistryTransportMap map, byte[] zip) Read(string folder, long revision)
    {
        Workspace.DirectorySafe(folder);
        GenerationWire.Need(revision > 0 && revision <= 999999999, "TRANSPORT_REVISION_LIMIT");
        var staged = JsonSerializer.Deserialize<StagedRegistry>(DatabaseGenerations.ReadBounded(Path.Combine(folder, "registry-map-" + revision.ToString("D9", System.Globalization.CultureInfo.InvariantCulture) + ".json"), 2_097_152)) ?? throw new InvalidDataException("REGISTRY_MAP_JSON");
        Validate(staged.map, staged.zip);
        // Validate does not compare against the requested revision, so this rejects a file whose
        // content carries another revision.
        GenerationWire.Need(staged.map.transport_revision == revision, "REGISTRY_MAP_REVISION");
        return (staged.map, staged.zip);
    }

    private sealed record StagedRegistry(RegistryTransportMap map, byte[] zip);
}
