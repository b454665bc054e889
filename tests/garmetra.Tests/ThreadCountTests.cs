/*
 * Tests how ClientServices picks simulation thread counts from the run mode and core count, both
 * through SetThreadCount and from configuration read in its constructor. Each test builds a fresh
 * ClientServices over an in-memory configuration and disposes it, so no state carries between
 * tests. Expected values are computed from Environment.ProcessorCount, so they hold on any
 * machine.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using TeamRobot.Wow.Simulator.Services;
using Xunit;

namespace garmetra.Tests
{
    public class ThreadCountTests
    {
        private static readonly int Cores = Environment.ProcessorCount;

        /// <summary>
        /// Uses only the given keys, or an empty configuration when none are passed; callers own
        /// the returned instance and must dispose it.
        /// </summary>
        internal static ClientServices CreateServices(Dictionary<string, string> settings = null)
        {
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(settings ?? new Dictionary<string, string>())
                .Build();
            return new ClientServices(config, System.IO.Path.GetTempPath(), "sim-client.example");
        }

        // Starts from -1, which no mode gives, so a count of 1 is seen to be written.
        private static int Threads(RunModes mode, int custom)
        {
            using (var services = CreateServices())
            {
                services.WowOptions.SimulationThreads = -1;
                services.SetThreadCount(false, mode, custom);
                return services.WowOptions.SimulationThreads;
            }
        }

        [Fact]
        public void NormalUsesHalfTheCores()
        {
            // On 8 cores this expects 4; on 1 core, 1 / 2 is 0, so the floor of 1 applies.
            Assert.Equal(Math.Max(1, Cores / 2), Threads(RunModes.Normal, 0));
        }

        [Fact]
        public void MaxUsesAllButOneCore()
        {
            // On 8 cores this expects 7; a single-core machine still gets 1 rather than 0.
            Assert.Equal(Math.Max(1, Cores - 1), Threads(RunModes.Max, 0));
        }

        [Fact]
        public void CustomIsClampedToOneThroughCores()
        {
            // 0 is raised to 1 and 1000 is cut to the core count; a request equal to the core
            // count passes unchanged.
            Assert.Equal(1, Threads(RunModes.Custom, 0));
            Assert.Equal(Cores, Threads(RunModes.Custom, 1000));
            Assert.Equal(Cores, Threads(RunModes.Custom, Cores));
        }

        [Fact]
        public void NoneAndBackgroundUseOneThread()
        {
            // The custom value of 5 is ignored in both modes.
            Assert.Equal(1, Threads(RunModes.None, 5));
            Assert.Equal(1, Threads(RunModes.Background, 5));
        }

        [Fact]
        public void GlobalNetworkFlagWritesOnlyGnThreads()
        {
            using (var services = CreateServices())
            {
                services.WowOptions.SimulationThreads = -1;
                services.WowOptions.GnSimulationThreads = -1;
                services.SetThreadCount(true, RunModes.Custom, 1);
                Assert.Equal(1, services.WowOptions.GnSimulationThreads);
                // The -1 left here shows the normal thread count was not touched.
                Assert.Equal(-1, services.WowOptions.SimulationThreads);
            }
        }

        [Fact]
        public void ConstructorAppliesConfiguredRunModes()
        {
            var settings = new Dictionary<string, string>
            {
                { "ClientUserSettings:RunMode", "Custom" },
                { "ClientUserSettings:Threads", Cores.ToString() },
                { "ClientUserSettings:GlobalNetworkRunMode", "Custom" },
                { "ClientUserSettings:GlobalNetworkThreads", "1000" },
            };
            using (var services = CreateServices(settings))
            {
                Assert.Equal(RunModes.Custom, services.UserOptions.RunMode);
                Assert.Equal(Cores, services.WowOptions.SimulationThreads);
                // The global network request of 1000 is clamped to the core count, as in Custom
                // mode.
                Assert.Equal(Cores, services.WowOptions.GnSimulationThreads);
                // A simulation stays one minute under the chunk time limit.
                Assert.Equal((SimulationProcessor.MAX_CHUNK_TIME_MS - 60000) / 1000, services.WowOptions.SimulationMaxTimeSec);
            }
        }
    }
}
