/*
 * Exercises location handling against the small RÚIAN fixture. RuianEngine answers coordinate
 * queries, LocationDiscovery classifies imported scans and LocationConsolidation groups them.
 * LocationApproval, LocationCorrection and AssetLocations then record decisions, which
 * GpsLocations and Workspace.Read report. Scan coordinates are taken from the engine's own
 * answers, so they match the fixture entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Ruian;
using SeldeVex.Evidence.Users;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class LocationsTests
{
    /// <summary>
    /// Queries with accuracy 5 and returns the first candidate. First throws if the list is empty.
    /// </summary>
    static Dictionary<string, object> Nearest(RuianEngine e, double lat, double lon) => ((IEnumerable<Dictionary<string, object>>)e.Query(lat, lon, 5)["candidates"]).First();

    [Fact]
    public void RuianEngineAnswersFromTheBuiltDatabaseAndTheSearchStopsAtThePin()
    {
        Evidence.DataRoot.NewWorkspace(); // the search reads Workspace.Root, which the tests point at their own folder
        using var engine = new RuianEngine(Ruian);
        // The same point is queried twice: once for the ADM code and once for the formatted
        // address.
        Assert.Equal(21710001L, Nearest(engine, 50.0909, 14.4005)["adm"]);
        Assert.Equal("Loretánské náměstí 101/7, Hradčany, 11800 Praha", Nearest(engine, 50.0909, 14.4005)["address"]);
        // A point outside the country's bounding box is reported as such, while a point inside it
        // with no fixture match gives NO_MATCH.
        Assert.Equal("OUTSIDE_CZ_BOUNDING_BOX", engine.Query(48.0, 14.4)["status"]);
        Assert.Equal("NO_MATCH", engine.Query(50.5, 15.5)["status"]);
        // A fourth argument of 5000 is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => engine.Query(50, 14, 5, 5000));
        // The search opens only the verified original distribution; a locally built file is refused by its pinned size and hash.
        Assert.Equal("Velikost RÚIAN nesouhlasí.", Assert.Throws<InvalidDataException>(() => RuianAddressSearch.Search(Ruian, "21710001", "", "", "")).Message);
        // The input is checked before the file is opened.
        Assert.Equal("Neplatný kód ADM.", Assert.Throws<InvalidOperationException>(() => RuianAddressSearch.Search(Ruian, "+21710001", "", "", "")).Message);
        // A municipality given without a house number or ADM code is refused with a message.
        Assert.Equal("Zadej obec a číslo domu nebo ADM.", Assert.Throws<InvalidOperationException>(() => RuianAddressSearch.Search(Ruian, "", "Praha", "", "")).Message);
    }

    [Fact]
    public void GpsScansAreDiscoveredConsolidatedApprovedCorrectedAndResolvedPerAsset()
    {
        using var engine = new RuianEngine(Ruian);
        // These points come from the engine, so the scans below land on known fixture entries.
        var loreta = Nearest(engine, 50.0909, 14.4005);
        var brno = Nearest(engine, 49.1951, 16.6068);
        var w = Evidence.DataRoot.NewWorkspace();
        var op = UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        // The SKLAD place is saved at the Brno point, which lets scan b be matched against it.
        Dictionaries.SaveLocation(w.PathDb, w.Backups, new("SKLAD", "Sklad Brno", "náměstí Svobody 1/2a, 60200 Brno", (double)brno["lat"], (double)brno["lon"], 100));
        var a = Gps(Scan(Gtin(9), "H1", T0), (double)loreta["lat"], (double)loreta["lon"]);
        var b = Gps(Scan(Gtin(9), "H2", T0), (double)brno["lat"], (double)brno["lon"]);
        // c has no fix, so its location columns stay at NO_PERMISSION.
        var c = Scan(Gtin(9), "H3", T0);
        // The pattern match unpacks the import result into status and reason in one expression.
        Assert.Equal(("PASS", null), (w.Import(Zip(w.Folder, [a, b, c])) is var imported ? (imported.status, imported.reason) : default));
        w.Approve([(Gtin(9), "H1"), (Gtin(9), "H2"), (Gtin(9), "H3")], T0 + 1);

        var snapshot = LocationDiscovery.Capture(w.PathDb);
        // Run against the locally built file does not use RÚIAN, and its state text says so.
        var unverified = LocationDiscovery.Run(snapshot, Ruian, null, CancellationToken.None);
        Assert.StartsWith("RÚIAN nepoužit: ", unverified.RuianState);
        // Process takes the lookup as a delegate, so the test feeds it the engine directly,
        // bypassing the file check.
        var result = LocationDiscovery.Process(snapshot, (lat, lon, acc) => engine.Query(lat, lon, acc, 100, 5), "TEST", null, CancellationToken.None);
        string Status(object[] row) => result.Rows.Single(r => r.Input.Id == (string)row[0]).Status;
        // a gets an ADM proposal, b matches the saved SKLAD place, and c has no GPS.
        Assert.Equal(("RUIAN_PROPOSAL", "KNOWN_MATCH", "GPS_MISSING"), (Status(a), Status(b), Status(c)));
        var groups = LocationConsolidation.Build(result);
        // Three scans give three targets and three events.
        Assert.Equal((3, 3), (groups.Targets, groups.Events));
        var rows = groups.Groups.SelectMany(g => g.Rows).Where(r => r.Input.Id == (string)a[0]).ToArray();
        // Picks the RÚIAN choice for a's rows, keyed by its ADM code.
        var choice = LocationApproval.Choices(rows).Single(x => x.Key == "ADM:21710001");
        var place = LocationApproval.ToLocation(choice, "Loreta", 50);
        LocationApproval.Approve(w.PathDb, w.Backups, rows, place, true, op, Workspace.Now(), "Podle RÚIAN");
        Assert.Equal("ADM:21710001", GpsLocations.Read(w.PathDb, "SCAN", (string)a[0]).LocationId);
        // Approving the same rows a second time throws.
        Assert.Throws<InvalidOperationException>(() => LocationApproval.Approve(w.PathDb, w.Backups, rows, place, false, op, Workspace.Now(), "Znovu"));

        // A scan without GPS gets a location by hand; a correction supersedes it.
        GpsLocations.Assign(w.PathDb, w.Backups, new(Guid.NewGuid().ToString(), "SCAN", (string)c[0], "SKLAD", op, Workspace.Now(), "Ručně"));
        // The correction first captures the current state of c's target.
        var targets = LocationCorrection.Capture(w.PathDb, [("SCAN", (string)c[0])]);
        LocationCorrection.Write(w.PathDb, w.Backups, targets, choice, "Loreta", 50, op, Workspace.Now(), "Oprava");
        var history = GpsLocations.Read(w.PathDb, "SCAN", (string)c[0]).History;
        // Both entries stay in the history, and the correction points back at the manual one
        // through SupersedesId.
        Assert.Equal(("SKLAD", "ADM:21710001", history[0].Id), (history[0].LocationId, history[1].LocationId, history[1].SupersedesId));

        // The asset's own location decision wins over its scans.
        var now = Workspace.Now();
        // H2's scan matched SKLAD, yet the asset itself starts UNCONFIRMED and shows no confirmed
        // address until its own decision is written.
        var asset = AssetLocations.Capture(w.PathDb, [(Gtin(9), "H2")], now);
        Assert.Equal(("UNCONFIRMED", "Lokalita nepotvrzena"), (asset[0].Position.Status, w.Read(now).Assets.Single(r => r.Serial == "H2").CurrentAddress));
        AssetLocations.Write(w.PathDb, w.Backups, asset, choice, "Loreta", 50, op, now, "Přesun");
        // After Write, the asset's current address is the chosen RÚIAN address.
        Assert.Equal(choice.Address, w.Read(Workspace.Now()).Assets.Single(r => r.Serial == "H2").CurrentAddress);
    }
}
