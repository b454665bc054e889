// Replaces part of the maker's TeamRobot library (no registry serves it): the simulation source and
// notifier contracts, the notifier over HTTP, and the engine (SimWorker and the chunk processors),
// which is a plain stand-in for the real simulator.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeamRobot.Wow.Simulator.Batch;
using TeamRobot.Wow.Simulator.Data;

namespace TeamRobot.Wow.Simulator.Services
{
    public class SimUpgradeException : Exception
    {
        public SimUpgradeException(int version) : base($"Simulator version {version} is required.")
        {
            Version = version;
        }

        public int Version { get; }
    }

    public class SimChunkCancelledException : OperationCanceledException
    {
        public SimChunkCancelledException() : base("The chunk was cancelled.")
        {
        }
    }

    public interface ISimulationSource
    {
        Task AddAsync(SimReport report);
        Task<bool> AddAsync(Guid userId, string username, string reportId);
        void Listen(Func<int, string, CancellationToken, Task> action, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller);
        Task ListenAsync(Func<int, string, CancellationToken, Task> action, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller);
    }

    public interface ISimNotifier
    {
        Task BroadcastCompleteAsync(string reportId);
    }

    public class SimNotifierHttpClient
    {
        public SimNotifierHttpClient(HttpClient client)
        {
            Client = client;
        }

        public HttpClient Client { get; }

        public static void Configure(HttpClient client, WowSettings settings)
        {
            client.BaseAddress = new Uri($"https://{settings.SimNotifierHost}/");
        }
    }

    /// <summary>
    /// Tells the website's notifier that a report is complete, so that its page refreshes.
    /// </summary>
    public class WebSimNotifier : ISimNotifier
    {
        private readonly WowSettings _settings;
        private readonly SimNotifierHttpClient _http;
        private readonly ILogger _logger;

        public WebSimNotifier(WowSettings settings, SimNotifierHttpClient http, ILogger logger)
        {
            _settings = settings;
            _http = http;
            _logger = logger;
        }

        public async Task BroadcastCompleteAsync(string reportId)
        {
            using (var response = await _http.Client.PostAsync("api/notify/complete/" + Uri.EscapeDataString(reportId), null))
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }

    public class SimulationProcessor
    {
        /// <summary>
        /// 300000 ms is 5 minutes, the longest a chunk may run.
        /// </summary>
        public const int MAX_CHUNK_TIME_MS = 300000;

        public SimulationProcessor(TrSettings trSettings, WowSettings settings, ISimDataProvider provider,
            IWowSimChunkQueueDatabase chunkQueueDb, IWowSimChunkTableDatabase chunkTableDb)
        {
        }
    }

    public class GlonetSimulationProcessor
    {
        public GlonetSimulationProcessor(TrSettings trSettings, WowSettings settings, ISimDataProvider provider,
            IWowSimGlobalNetworkDatabase gnChunkQueueDb)
        {
        }
    }

    public class SimWorker
    {
        public SimWorker(WowSettings settings, IHttpClientFactory httpFactory, ISimDataProvider provider, ISimulationSource source,
            SimulationProcessor processor, GlonetSimulationProcessor gnProcessor, ISimNotifier notifier, ILogger logger)
        {
        }

        public void Run(Action<SimReport, long> runFinished, Action<string> status, Action<SimStatusMessage> statusMessage,
            string chunkQueueName, string chunkTableName, string csvFolder, CancellationToken token)
        {
            throw new NotImplementedException("Left for the engine stand-in.");
        }
    }
}
