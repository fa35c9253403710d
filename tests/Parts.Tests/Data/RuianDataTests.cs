/*
 * Checks that RuianMonthly and RuianDistribution.Install refuse the locally built fixture. It also
 * checks that CuzkSourceDiscovery reads archive listings from the server named in cuzk-server.json
 * and compares their state date with a local one.
 */
using System;
using System.IO;
using System.Threading;
using Evidence.Ruian;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Ruian;
using Xunit;

namespace Parts.Tests.Data;

public class RuianDataTests
{
    [Fact]
    public void MonthlyJobsAndTheInstallerStopAtThePinnedOriginalData()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var legacy = Path.Combine(w.Folder, "RUIAN", "RUIAN.sqlite");
        // With no file at the path, startup activation returns empty text and the monthly job
        // reports that RÚIAN is not installed.
        Assert.Equal("", RuianMonthly.ActivateAtStartup(legacy, w));
        Assert.Equal("RÚIAN není instalován.", RuianMonthly.Run(legacy, [], w.Folder, w.Folder, true, null, CancellationToken.None).Result);
        Directory.CreateDirectory(Path.GetDirectoryName(legacy));
        File.Copy(Device.Ruian, legacy);
        // Once the fixture is copied in, both paths fail on the pinned size. .Result and .Wait
        // wrap that error in AggregateException.
        Assert.Equal("Velikost RÚIAN nesouhlasí.", Assert.Throws<AggregateException>(() => RuianMonthly.Run(legacy, [], w.Folder, w.Folder, true, null, CancellationToken.None).Result).InnerException.Message);
        Assert.Equal("Velikost RÚIAN nesouhlasí.", Assert.Throws<AggregateException>(() => RuianDistribution.Install(legacy, null, CancellationToken.None).Wait()).InnerException.Message);
    }

    [Fact]
    public void SourceDiscoveryReadsTheFeedsFromTheServerOfTheSetting()
    {
        Evidence.DataRoot.NewWorkspace();
        var data = Path.Combine(Path.GetTempPath(), "cuzk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        // The archive name carries the state date that discovery reads.
        var archive = RuianFixture.Zip(Path.Combine(data, "20261130_OB_ADR_csv.zip"), RuianFixture.Members);
        var port = Evidence.DataRoot.FreePort();
        var setting = Path.Combine(Workspace.Root, "cuzk-server.json");
        // The local server serves the data folder, and the setting file written next points
        // discovery at it.
        using var server = new Cuzk.Server($"http://127.0.0.1:{port}/", data);
        File.WriteAllText(setting, $"{{\"server\":\"http://127.0.0.1:{port}/\"}}");
        try
        {
            var m = CuzkSourceDiscovery.DiscoverAsync(UpdateCore.ParseDate("2026-10-31")).Result;
            // Discovery still reports the public archive address, along with the state date and
            // the archive size. A local date before the state date gives NEWER_AVAILABLE.
            Assert.Equal(("https://vdp.cuzk.gov.cz/vymenny_format/csv/20261130_OB_ADR_csv.zip", "2026-11-30", new FileInfo(archive).Length, "NEWER_AVAILABLE"), (m.ArchiveUrl, m.StateDate, m.ArchiveBytes, m.RelationToLocal));
            // A local date after the state date gives OLDER_DO_NOT_DOWNGRADE.
            Assert.Equal("OLDER_DO_NOT_DOWNGRADE", CuzkSourceDiscovery.DiscoverAsync(UpdateCore.ParseDate("2026-12-31")).Result.RelationToLocal);
            File.Copy(archive, Path.Combine(data, "20261201_OB_ADR_csv.zip"));
            // Adding an archive whose name is not a month end makes discovery fail.
            Assert.Equal("Not a month-end state date", Assert.Throws<AggregateException>(() => CuzkSourceDiscovery.DiscoverAsync(null).Result).InnerException.Message);
        }
        finally { File.Delete(setting); }
    }
}
