using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json.Linq;
using TeamRobot;
using TeamRobot.Azure;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Batch;
using TeamRobot.Wow.Simulator.Services;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// Rules of ClientSimDataProvider and ClientSimulationSource that the simulation jobs rest on,
    /// against the stand-ins where a server is needed.
    /// </summary>
    [Collection("StandIns")]
    public class ProviderRuleTests
    {
        /// <summary>
        /// Made with the hosts Program.Initialize gives, and signed in.
        /// </summary>
        private static async Task<ClientServices> SignInAsync(string username)
        {
            var services = ThreadCountTests.CreateServices(new Dictionary<string, string>
            {
                { "WowSettings:SimNotifierHost", Program.NOTIFY_HOST },
                { "WowSettings:SimWebHost", Program.WEB_HOST }
            });
            var login = new JObject { ["Username"] = username, ["Password"] = username + "pass" }.ToString();
            using (var response = await services.HttpGarmetra.Client.PostAsync("account/loginclient", new StringContent(login, Encoding.UTF8, "application/json")))
            {
                response.EnsureSuccessStatusCode();
                services.UserOptions.Username = username;
                services.UserOptions.Token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Token"];
            }
            return services;
        }

        /// <summary>
        /// Signed in, connected and initialized as the worker does, with a folder of its own.
        /// </summary>
        private static async Task<ClientServices> ConnectAsync(string username)
        {
            var services = await SignInAsync(username);
            var folder = Path.Combine(Path.GetTempPath(), "garmetra-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Assert.True(await services.ConnectAsync(Path.Combine(folder, "client")));
            await services.InitializeAsync();
            return services;
        }

        private static SasInfo ChunkQueue(ClientServices services)
        {
            return (SasInfo)typeof(ClientServices).GetField("ChunkQueueInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(services);
        }

        /// <summary>
        /// The messages on the queue, hidden ones included.
        /// </summary>
        private static async Task<int> CountAsync(SasInfo queue)
        {
            var reference = new CloudStorageAccount(new StorageCredentials(queue.Token), queue.Account, "core.windows.net", true)
                .CreateCloudQueueClient().GetQueueReference(queue.Name);
            await reference.FetchAttributesAsync();
            return reference.ApproximateMessageCount ?? 0;
        }

        /// <summary>
        /// Deletes what is visible on the user's chunk queue, such as a chunk a failed job put back.
        /// </summary>
        internal static void DrainChunkQueue(string username)
        {
            using (var services = ConnectAsync(username).Result)
            {
                var name = ChunkQueue(services).Name;
                TrQueueMessage message;
                while ((message = services.DbChunkQueue.GetQueueMessageAsync(name, TimeSpan.FromMinutes(1), 4000).Result) != null)
                {
                    services.DbChunkQueue.DeleteQueueMessageAsync(name, message).Wait();
                }
                services.DisconnectAsync().Wait();
            }
        }

        /// <summary>
        /// Listens until the source has nothing to run (it says it is ready then) or a chunk's
        /// failure comes out, and returns what ended it.
        /// </summary>
        private static async Task<Exception> ListenUntilIdleAsync(ClientServices services, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction)
        {
            using (var idle = new CancellationTokenSource())
            {
                return await Record.ExceptionAsync(() => new ClientSimulationSource(services).ListenAsync(
                    (version, reportId, token) => throw new InvalidOperationException("No run was submitted."),
                    chunkAction,
                    status =>
                    {
                        if (status.StartsWith("Ready to simulate"))
                        {
                            idle.Cancel();
                        }
                    },
                    idle.Token));
            }
        }

        [Fact]
        public void RawScaleBoundsGiveZeroBeforeReadingTheTable()
        {
            using (var services = ThreadCountTests.CreateServices())
            {
                var provider = new ClientSimDataProvider(services);
                // Rows for item levels 0 and 1; cell (level, column) holds 100 * level + column.
                var rows = Enumerable.Range(0, 2).Select(l => Enumerable.Range(0, RawScaleDataConstants.COLUMNS).Select(c => 100.0 * l + c).ToArray()).ToArray();
                typeof(ClientSimDataProvider).GetField("_rawScaleData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, rows);

                // Item level 99 has no row, so reading it would throw.
                Assert.Equal(0, provider.Budget(99, -1));
                Assert.Equal(0, provider.Budget(99, 5));
                Assert.Equal(0, provider.Armor(99, -1));
                Assert.Equal(0, provider.Armor(99, 4));
                Assert.Equal(100, provider.Budget(1, 0));
                Assert.Equal(104, provider.Budget(1, 4));
                Assert.Equal(108, provider.Armor(1, 0));
                Assert.Equal(111, provider.Armor(1, 3));
            }
        }

        [Fact]
        public async Task PayloadIsFetchedOnceAndThenServedFromTheCache()
        {
            using (var services = await SignInAsync("runner"))
            {
                var provider = new ClientSimDataProvider(services);
                await provider.InitializeAsync();
                var setup = SetupJson.Run(SetupJson.Variants("160005")).ToObject<SimRunSetup>();
                // The 1st call brings the helm, the 2nd its spells and raised variant, the 3rd the
                // variant's spells.
                for (var call = 0; call < 3; call++)
                {
                    await provider.CreatePayloadAsync(setup);
                }

                // A call to the server would now be refused.
                var token = services.UserOptions.Token;
                services.UserOptions.Token = "wrong";
                var payload = await provider.CreatePayloadAsync(setup);
                var variant = BonusIds.SetAzeriteIlvlBonusId(null, "160001", payload.Items["160001"]);
                Assert.Equal(new[] { "153707", "160001", variant, "160002", "160003", "160004", "160005", "160006" }.OrderBy(x => x), payload.Items.Keys.OrderBy(x => x));
                Assert.Equal(390, payload.Items[variant].ItemLevel);
                var spells = new[] { 263978, 263987, 900001 }.SelectMany(x => new[] { x + "_385", x + "_390" });
                Assert.Equal(spells.OrderBy(x => x), payload.AzeriteSpells.Keys.OrderBy(x => x));
                Assert.Equal(new[] { 160001, 160002, 160003, 160004, 160005, 160006 }, payload.ItemMetadatas.Keys.OrderBy(x => x));
                Assert.Equal(new[] { 1001 }, payload.ItemSets.Keys);
                Assert.Equal(new[] { 5942, 5950 }, payload.Enchants.Keys.OrderBy(x => x));
                Assert.Equal(new[] { "live" }, payload.Mechanics.Keys);
                Assert.Equal(new[] { "report1_view1" }, payload.DataLookups.Keys);

                // Mechanics cached for another timestamp are asked for again.
                var live = setup.Versions["live"].Timestamp;
                setup.Versions["live"].Timestamp = live.Value.AddDays(1);
                await Assert.ThrowsAsync<HttpRequestException>(() => provider.CreatePayloadAsync(setup));

                // So is a batch item, when nothing else is missing.
                services.UserOptions.Token = token;
                setup.Versions["live"].Timestamp = live;
                setup.Setup.BatchParameters.Variants[0][Slots.Back].UniqueId = "160008";
                Assert.Contains("160008", (await provider.CreatePayloadAsync(setup)).Items.Keys);
            }
        }

        [Fact]
        public async Task ChunkIsDeletedAtItsThirdFailureOrWhenCancelled()
        {
            DrainChunkQueue("batcher");
            using (var services = await ConnectAsync("batcher"))
            {
                var queue = ChunkQueue(services);
                var count = await CountAsync(queue);
                var taken = new List<string>();
                var batch = new { Username = "batcher", Setup = SetupJson.Run(SetupJson.Variants("160005")) };

                var id = (string)StandIn.Submit("batch", batch)["Id"];
                for (var failure = 1; failure <= 3; failure++)
                {
                    var ended = await ListenUntilIdleAsync(services, (chunk, token) =>
                    {
                        taken.Add(chunk.ReportId);
                        throw new InvalidOperationException("chunk failed");
                    });
                    // Taken again at once after each failure, so it was made visible again.
                    Assert.Equal("chunk failed", ended?.Message);
                    Assert.Equal(failure < 3 ? count + 1 : count, await CountAsync(queue));
                }
                Assert.Equal(new[] { id, id, id }, taken);

                taken.Clear();
                id = (string)StandIn.Submit("batch", batch)["Id"];
                var idle = await ListenUntilIdleAsync(services, (chunk, token) =>
                {
                    taken.Add(chunk.ReportId);
                    throw new SimChunkCancelledException();
                });
                // Listening went on after the cancelled chunk, until there was nothing to run.
                Assert.IsType<TaskCanceledException>(idle);
                Assert.Equal(new[] { id }, taken);
                Assert.Equal(count, await CountAsync(queue));
                await services.DisconnectAsync();
            }
        }
    }
}
