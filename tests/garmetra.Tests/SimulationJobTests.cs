using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// SimRunSetup JSON made of what stubs/Server/data.json holds.
    /// </summary>
    internal static class SetupJson
    {
        public const string LIVE = "2024-05-01T00:00:00Z";

        /// <summary>
        /// A warrior in the azerite helm (a gem and the empty sockets "0", ""), two more set pieces,
        /// a ring and a blade, with a boss, a rotation reading a data lookup, and live mechanics.
        /// </summary>
        public static JObject Run(JArray variants = null, JObject strategy = null)
        {
            var run = JObject.Parse(@"{
                Setup: { ProfileCollection: { ActiveIndex: 0, Profiles: [ { Character: { SubSpec: 'WarriorArms', Level: 120, Items: {
                    Head: { UniqueId: '160001', GemIds: [ '153707', '0', '' ], EnchantId: 5942 },
                    Chest: { UniqueId: '160002' }, Legs: { UniqueId: '160003' },
                    Finger: { UniqueId: '160004', EnchantId: 5950 }, MainHand: { UniqueId: '160006' } } } } ] },
                    Parameters: { Rotation: 'main', Boss: 'dummy' } },
                Rotations: { main: { Name: 'Main', Parameters: [ { Name: 'opener', DataLookupReportId: 'report1', DataLookupViewId: 'view1' } ] } },
                Bosses: { dummy: { Name: 'Dummy', Multiplier: 1.5 } },
                Versions: { live: { Id: 'live', Timestamp: '" + LIVE + "' } } }");
            if (variants != null)
            {
                run["Setup"]["BatchParameters"] = new JObject { ["Variants"] = variants };
            }
            if (strategy != null)
            {
                run["Setup"]["GearingStrategy"] = strategy;
            }
            return run;
        }

        /// <summary>
        /// One batch variant per item id, swapping it into the back slot, enchanted.
        /// </summary>
        public static JArray Variants(params string[] itemIds)
        {
            return new JArray(itemIds.Select(x => new JObject { ["Back"] = new JObject { ["UniqueId"] = x, ["EnchantId"] = 5950 } }));
        }
    }

    /// <summary>
    /// The simulation jobs, run by the client in a terminal against the stand-ins.
    /// </summary>
    [Collection("StandIns")]
    public class SimulationJobTests
    {
        private const int SUCCESS = 2, ERROR = 3, CANCELLED = 4;

        /// <summary>
        /// The stand-in's view of the report, once done says so.
        /// </summary>
        private static JObject WaitReport(string id, Func<JObject, bool> done, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var report = StandIn.Report(id);
                if (done(report))
                {
                    return report;
                }
                Assert.True(DateTime.UtcNow < deadline, "Report not done in time: " + report);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Submits a run of setup for runner and waits until it has ended; returns its report.
        /// </summary>
        private static JObject Simulate(JObject setup, int? version = null)
        {
            var id = (string)StandIn.Submit("simulate", new { Username = "runner", Version = version, Setup = setup })["Id"];
            return WaitReport(id, x => (int)x["Report"]["Status"] >= SUCCESS);
        }

        /// <summary>
        /// The Global Network totals the stand-in keeps for glonet from its pings.
        /// </summary>
        private static (double Seconds, double Iterations) GlobalNetworkWork()
        {
            var total = StandIn.State()["GlobalNetwork"]?["glonet"];
            return (total?.Value<double>("Seconds") ?? 0, total?.Value<double>("Iterations") ?? 0);
        }

        [Fact]
        public void SubmittedSimulationRunsAndIsReported()
        {
            using var t = Terminal.ReadyWorker("runner");
            var report = Simulate(SetupJson.Run());
            var id = (string)report["Report"]["Id"];
            var screen = t.WaitFor("https://" + Program.WEB_HOST + "/wow/simulator/report/" + id);
            Assert.Contains("status:   Success", screen);
            Assert.Contains("run time:", screen);
            Assert.Contains("Running simulation " + id, t.Drawn);
            Assert.Contains("Simulation complete!", t.Drawn);
            Assert.Equal(SUCCESS, (int)report["Report"]["Status"]);
            Assert.NotEmpty(report["Report"]["Scores"]);
            Assert.All(report["Report"]["Scores"], x => Assert.True((double)x > 0));
            Assert.True((bool)report["Notified"]);
            Assert.NotNull((string)report["CsvUrl"]);
            Assert.True(File.Exists(Path.Combine(t.Folder, "cache", id + ".csv")));

            // Again, with the payload from the cache. The stand-in keeps no record of payload
            // requests, so what is asked for is checked in ProviderRuleTests only.
            report = Simulate(SetupJson.Run());
            Assert.Equal(SUCCESS, (int)report["Report"]["Status"]);
            Assert.All(report["Report"]["Scores"], x => Assert.True((double)x > 0));
        }

        [Fact]
        public void UnsolvableGearingStrategyFailsTheRunAndTheWorkerGoesOn()
        {
            using var t = Terminal.ReadyWorker("runner");
            var strategy = JObject.Parse("{ Samples: [ [ 1, 2 ], [ 1, 2 ], [ 1, 2 ] ], Values: [ 1, 2, 3 ] }");
            var report = Simulate(SetupJson.Run(null, strategy))["Report"];
            Assert.Equal(ERROR, (int)report["Status"]);
            Assert.Equal("No solution to the regression could be found.", (string)report["ErrorMessage"]);
            t.WaitFor("status:   Error");
            Assert.Equal(SUCCESS, (int)Simulate(SetupJson.Run())["Report"]["Status"]);
        }

        [Fact]
        public void SimulationOfAnOlderVersionIsCancelledWithoutRunning()
        {
            using var t = Terminal.ReadyWorker("runner");
            // Version 0 is older than any: whatever version is announced, the run is not for it.
            var report = Simulate(SetupJson.Run(), 0);
            Assert.Equal(CANCELLED, (int)report["Report"]["Status"]);
            Assert.Equal("The simulator was updated before this simulation was able to run. Please try starting a new run.",
                (string)report["Report"]["ErrorMessage"]);
            Assert.Equal(JTokenType.Null, report["Report"]["Scores"].Type);
            Assert.True((bool)report["Notified"]);
            var screen = t.WaitFor("Ready to simulate");
            Assert.DoesNotContain("last completed run", screen);
            Assert.DoesNotContain("EXIT=", screen);
        }

        [Fact]
        public void BatchChunksAreScoredAndAFailingChunkFailsTheReportAndEndsTheWorker()
        {
            ProviderRuleTests.DrainChunkQueue("batcher");
            using var t = Terminal.ReadyWorker("batcher");
            var batch = new { Username = "batcher", ChunkSize = 2, Setup = SetupJson.Run(SetupJson.Variants("160005", "160008", "160007", "160004")) };
            var rows = WaitReport((string)StandIn.Submit("batch", batch)["Id"], x => x["ChunkRows"].Count() == 2)["ChunkRows"];
            Assert.Contains("setups of chunk", t.Drawn);
            foreach (var row in rows)
            {
                Assert.Equal("Done", (string)row["Status"]);
                var scores = JObject.Parse((string)row["Result"])["Scores"];
                Assert.Equal(2, scores.Count());
                Assert.All(scores, x => Assert.True((double)x > 0));
            }

            try
            {
                batch.Setup["Setup"]["BatchParameters"]["Variants"][3]["Back"]["UniqueId"] = "999999";
                var report = WaitReport((string)StandIn.Submit("batch", batch)["Id"], x => (int)x["Report"]["Status"] == ERROR)["Report"];
                Assert.Equal("Item 999999 is not in the payload.", (string)report["ErrorMessage"]);
                // The failure leaves ListenAsync, so the worker ends as on any unexpected error.
                Assert.Equal(3, t.WaitExit());
                var logged = File.ReadAllText(Path.Combine(t.Folder, "logs", "errors.json"));
                Assert.Contains("Item 999999 is not in the payload.", logged);
                // The same entry was posted to the server.
                var id = Regex.Match(logged, "\"Id\":\\s*\"(\\w+)\"").Groups[1].Value;
                Assert.NotEmpty(id);
                Assert.Contains(id, StandIn.State()["Errors"].ToString());
            }
            finally
            {
                // The failed chunk went back on the queue to be retried.
                ProviderRuleTests.DrainChunkQueue("batcher");
            }
        }

        [Fact]
        public void GlobalNetworkRunsAChunkWhenIdleAndReportsItsWork()
        {
            var before = GlobalNetworkWork();
            using var t = Terminal.ReadyWorker("glonet");
            t.Keys("Space");
            t.WaitFor("Choose a menu option:");
            t.Keys("Down", "Down", "Down", "Enter");
            t.WaitFor("Choose a Global Network mode:");
            t.Keys("Down", "Down", "Enter");
            t.WaitFor("schedule:");
            t.TypeLine("25x");
            t.WaitFor("Invalid format.");
            t.TypeLine("");
            t.WaitFor("Global Network is enabled, Normal mode, always on.");
            var id = (string)StandIn.Submit("gnchunk", new { Setup = SetupJson.Run(SetupJson.Variants("160005", "160008")) })["Id"];

            // After Program.GLONET_IDLE_MS without work of its own, the worker takes the chunk.
            t.WaitForDrawn("Running global network sim", Program.GLONET_IDLE_MS / 1000 + 90);
            var chunk = WaitReport(id, x => x["GlobalNetworkChunks"].Any())["GlobalNetworkChunks"][0];
            Assert.Equal("glonet", (string)chunk["Username"]);
            Assert.False((bool)chunk["IsError"]);
            Assert.Equal(2, chunk["Result"]["Scores"].Count());

            // The next keep-alive ping (every 45 s) reports the chunk's seconds and iterations.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (GlobalNetworkWork().Iterations <= before.Iterations || GlobalNetworkWork().Seconds <= before.Seconds)
            {
                Assert.True(DateTime.UtcNow < deadline, "Global Network work not reported: " + StandIn.State()["GlobalNetwork"]);
                Thread.Sleep(1000);
            }
        }
    }
}
