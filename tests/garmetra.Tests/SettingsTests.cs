/*
 * Checks where ClientUserSettings.SettingsPath places settings.json for a worker and for a driver.
 * It also checks that a saved ClientUserSettings reads back unchanged through
 * Microsoft.Extensions.Configuration and ConfigUtility.CreateSettings. The path tests touch no
 * files. The round trip writes into a fresh temporary folder and always deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using TeamRobot;
using Xunit;

namespace garmetra.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Only paths are built here. Neither folder is created, because SettingsPath is just
        /// compared as a string.
        /// </summary>
        private static readonly string Parent = Path.Combine(Path.GetTempPath(), "garmetra");
        private static readonly string App = Path.Combine(Parent, "client");

        [Fact]
        public void WorkerSettingsAreInTheParentFolder()
        {
            var expected = Path.Combine(Parent, "settings.json");
            Assert.Equal(expected, ClientUserSettings.SettingsPath(App, true));
            // A trailing separator on the app folder must still give the same parent, not a
            // settings.json inside the app folder.
            Assert.Equal(expected, ClientUserSettings.SettingsPath(App + Path.DirectorySeparatorChar, true));
        }

        [Fact]
        public void DriverSettingsAreInTheBasePath()
        {
            Assert.Equal(Path.Combine(App, "settings.json"), ClientUserSettings.SettingsPath(App, false));
        }

        [Fact]
        public void SavedSettingsReadBackThroughConfiguration()
        {
            // A new GUID in "N" form gives each run a separate folder, so an earlier leftover
            // settings.json cannot be read back.
            var dir = Path.Combine(Path.GetTempPath(), "garmetra-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var saved = new ClientUserSettings
                {
                    Username = "someone",
                    Token = "t0k3n",
                    RunMode = RunModes.Custom,
                    Threads = 3,
                    GlobalNetworkRunMode = RunModes.Max,
                    GlobalNetworkSchedule = new List<double> { 0, 7, 10, 17.5 },
                    ClientId = "client-1",
                };
                // Passing false saves as a driver, so the file goes into dir itself. The
                // configuration below asks for the same path with the same flag.
                saved.SaveToFile(dir, false);

                var config = new ConfigurationBuilder()
                    .SetBasePath(dir)
                    .AddJsonFile(ClientUserSettings.SettingsPath(dir, false))
                    .Build();
                var read = ConfigUtility.CreateSettings<ClientUserSettings>(config);

                Assert.Equal(saved.Username, read.Username);
                Assert.Equal(saved.Token, read.Token);
                Assert.Equal(saved.RunMode, read.RunMode);
                Assert.Equal(saved.Threads, read.Threads);
                Assert.Equal(saved.GlobalNetworkRunMode, read.GlobalNetworkRunMode);
                // The schedule, including its fractional 17.5, must bind back as the same values
                // in the same order.
                Assert.Equal(saved.GlobalNetworkSchedule, read.GlobalNetworkSchedule);
                Assert.Equal(saved.ClientId, read.ClientId);
            }
            finally
            {
                // Recursive delete removes settings.json along with the folder, even when an
                // assertion has failed.
                Directory.Delete(dir, true);
            }
        }
    }
}
