using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// The tests that run the client against the stand-ins started by stubs/start; they run one at a
    /// time, since they share its server and queues.
    /// </summary>
    [CollectionDefinition("StandIns", DisableParallelization = true)]
    public class StandInCollection
    {
    }

    /// <summary>
    /// The server stand-in's "try" routes: the website's side of a simulation, and what it holds.
    /// </summary>
    public static class StandIn
    {
        private static readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("https://sim-client.example/") };

        public static JObject State()
        {
            return JObject.Parse(_http.GetStringAsync("api/try/state").Result);
        }

        public static JObject Report(string id)
        {
            return JObject.Parse(_http.GetStringAsync("api/try/report/" + id).Result);
        }

        public static int AnnouncedVersion()
        {
            return int.Parse(_http.GetStringAsync("api/wow/sim/version2").Result);
        }

        public static void SetVersion(int version)
        {
            _http.PostAsync("api/try/version?version=" + version, null).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Posts body as JSON to api/try/{route} (simulate, batch, gnchunk) and returns the answer.
        /// </summary>
        public static JObject Submit(string route, object body)
        {
            var content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            using (var response = _http.PostAsync("api/try/" + route, content).Result)
            {
                var text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.IsSuccessStatusCode, text);
                return JObject.Parse(text);
            }
        }
    }
}
