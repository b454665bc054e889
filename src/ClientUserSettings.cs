/*
 * Holds the client's user settings and writes them as indented JSON, nested under a
 * ClientUserSettings property, to settings.json.
 */
using System.Collections.Generic;
using System.IO;
using TeamRobot;
using TeamRobot.Wow;

namespace garmetra
{
    public class ClientUserSettings
    {
        /// <summary>
        /// Wrapper that gives the saved JSON its outer ClientUserSettings property.
        /// </summary>
        public class SavedSettings { public ClientUserSettings ClientUserSettings { get; set; } }

        private const string SETTINGS_PATH = "settings.json";
        public string Username { get; set; }
        public string Token { get; set; }
        public RunModes RunMode { get; set; }
        public int Threads { get; set; }
        public RunModes GlobalNetworkRunMode { get; set; }
        public int GlobalNetworkThreads { get; set; }
        /// <summary>
        /// Flat list of start/end hour pairs read by the global-network schedule check; null or
        /// empty means always active.
        /// </summary>
        public List<double> GlobalNetworkSchedule { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// A worker runs from a subfolder, so its settings file lives one directory up:
        /// "C:\app\version12\" is trimmed to "C:\app\version12", cut to "C:\app", and gives
        /// "C:\app\settings.json".
        /// </summary>
        public static string SettingsPath(string basePath, bool worker)
        {
            if (worker)
            {
                basePath = basePath.TrimEnd(Path.DirectorySeparatorChar);
                basePath = basePath.Substring(0, basePath.LastIndexOf(Path.DirectorySeparatorChar));
            }
            return Path.Combine(basePath, SETTINGS_PATH);
        }

        public void SaveToFile(string basePath, bool worker)
        {
            var path = SettingsPath(basePath, worker);
            var settings = new SavedSettings { ClientUserSettings = this };
            File.WriteAllText(path, JsonUtility.SerializeObject(settings, true, true, true));
        }

        private string RuntimeKey(SubSpecs subspec, string bossName)
        {
            return $"{subspec}_{bossName}";
        }
    }
}
