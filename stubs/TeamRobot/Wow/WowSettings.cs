// Replaces part of the maker's TeamRobot library (no registry serves it): the simulator's settings and
// the Global Network result encoding.
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TeamRobot.Wow
{
    public class WowSettings
    {
        /// <summary>
        /// The simulator version this build runs, baked in at build time (-p:SimVersion=N).
        /// </summary>
        public int SimVersion { get; set; } = int.Parse(typeof(WowSettings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(x => x.Key == "SimVersion").Value);
        public string SimWebHost { get; set; }
        public string SimNotifierHost { get; set; }
        public int SimulationMaxTimeSec { get; set; }
        public int SimulationMaxIterations { get; set; }
        public int SimulationThreads { get; set; } = 1;
        public int GnSimulationThreads { get; set; } = 1;

        /// <summary>
        /// A Global Network result as sent to the server: the hex MD5 of client id and text, a new
        /// line, then the text. The server recomputes the check to see the text is whole and the
        /// client's own.
        /// </summary>
        public string GameText(string clientId, string json, MD5 md5)
        {
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(clientId + json));
            return Convert.ToHexString(hash).ToLowerInvariant() + "\n" + json;
        }
    }
}
