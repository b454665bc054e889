// Replaces part of the maker's TeamRobot library (no registry serves it): the simulation source and
// notifier contracts, the notifier over HTTP, and the engine (SimWorker and the chunk processors),
// which is a plain stand-in for the real simulator.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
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

        private readonly WowSettings _settings;
        private readonly ISimDataProvider _provider;
        private readonly IWowSimChunkQueueDatabase _chunkQueueDb;

        /// <summary>
        /// The chunk table is written through the provider (FinishChunkAsync, ChunkErrorAsync), so
        /// chunkTableDb is not kept.
        /// </summary>
        public SimulationProcessor(TrSettings trSettings, WowSettings settings, ISimDataProvider provider,
            IWowSimChunkQueueDatabase chunkQueueDb, IWowSimChunkTableDatabase chunkTableDb)
        {
            _settings = settings;
            _provider = provider;
            _chunkQueueDb = chunkQueueDb;
        }

        /// <summary>
        /// Scores the chunk's variants of its report's batch. Cancelled, the chunk goes back on the
        /// chunk queue and SimChunkCancelledException is thrown; a failure is recorded through
        /// ChunkErrorAsync and rethrown, so the source's retry rules apply.
        /// </summary>
        public async Task RunChunkAsync(SimBatchQueueMessage chunk, string chunkQueueName, string chunkTableName,
            Action<SimStatusMessage> statusMessage, CancellationToken token)
        {
            var result = new SimChunkResult { ReportId = chunk.ReportId, ChunkNumber = chunk.ChunkNumber };
            try
            {
                token.ThrowIfCancellationRequested();
                var report = await _provider.GetReportAsync(chunk.ReportId);
                await SimEngine.RunChunkAsync(_provider, report?.Setup, chunk, result, _settings.SimulationThreads,
                    _settings.SimulationMaxIterations, statusMessage, token);
            }
            catch (Exception ex) when (ex.IsCancellation() && token.IsCancellationRequested)
            {
                if (_chunkQueueDb != null && !string.IsNullOrEmpty(chunkQueueName))
                {
                    await _chunkQueueDb.AddQueueMessageAsync(chunkQueueName, chunk.Compress());
                }
                throw new SimChunkCancelledException();
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.GetFirstReal().Message;
                await SimWorker.TryAsync(() => _provider.ChunkErrorAsync(result, chunkTableName));
                throw;
            }
            await _provider.FinishChunkAsync(result, chunkQueueName, chunkTableName);
        }
    }

    public class GlonetSimulationProcessor
    {
        private const string GN_CHUNK_QUEUE = "wowsim-gn-chunk";

        private readonly WowSettings _settings;
        private readonly ISimDataProvider _provider;
        private readonly IWowSimGlobalNetworkDatabase _gnChunkQueueDb;

        public GlonetSimulationProcessor(TrSettings trSettings, WowSettings settings, ISimDataProvider provider,
            IWowSimGlobalNetworkDatabase gnChunkQueueDb)
        {
            _settings = settings;
            _provider = provider;
            _gnChunkQueueDb = gnChunkQueueDb;
        }

        /// <summary>
        /// Scores a Global Network chunk from the setup it carries (the client cannot read others'
        /// reports). Cancelled (a run of the user's own came in), the chunk goes back on the Global
        /// Network queue and SimChunkCancelledException is thrown.
        /// </summary>
        public async Task RunChunkAsync(SimBatchQueueMessage chunk, Action<SimStatusMessage> statusMessage, CancellationToken token)
        {
            var result = new SimChunkResult { ReportId = chunk.ReportId, ChunkNumber = chunk.ChunkNumber, IsGlobalNetwork = true };
            try
            {
                token.ThrowIfCancellationRequested();
                await SimEngine.RunChunkAsync(_provider, chunk.Setup, chunk, result, _settings.GnSimulationThreads,
                    _settings.SimulationMaxIterations, statusMessage, token);
            }
            catch (Exception ex) when (ex.IsCancellation() && token.IsCancellationRequested)
            {
                if (_gnChunkQueueDb != null)
                {
                    await _gnChunkQueueDb.AddQueueMessageAsync(GN_CHUNK_QUEUE, chunk.Compress());
                }
                throw new SimChunkCancelledException();
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.GetFirstReal().Message;
                await SimWorker.TryAsync(() => _provider.ChunkErrorAsync(result, null));
                throw;
            }
            await _provider.FinishChunkAsync(result, null, null);
        }
    }

    public class SimWorker
    {
        private readonly WowSettings _settings;
        private readonly ISimDataProvider _provider;
        private readonly ISimulationSource _source;
        private readonly SimulationProcessor _processor;
        private readonly GlonetSimulationProcessor _gnProcessor;
        private readonly ISimNotifier _notifier;
        private readonly ILogger _logger;

        public SimWorker(WowSettings settings, IHttpClientFactory httpFactory, ISimDataProvider provider, ISimulationSource source,
            SimulationProcessor processor, GlonetSimulationProcessor gnProcessor, ISimNotifier notifier, ILogger logger)
        {
            _settings = settings;
            _provider = provider;
            _source = source;
            _processor = processor;
            _gnProcessor = gnProcessor;
            _notifier = notifier;
            _logger = logger;
        }

        /// <summary>
        /// Listens until the token is cancelled. Cancellation and SimUpgradeException reach the
        /// caller; a run that fails ends in its report's error state and the worker goes on.
        /// </summary>
        public void Run(Action<SimReport, long> runFinished, Action<string> status, Action<SimStatusMessage> statusMessage,
            string chunkQueueName, string chunkTableName, string csvFolder, CancellationToken token)
        {
            _source.Listen(
                (simVersion, reportId, ct) => RunReportAsync(reportId, runFinished, statusMessage, csvFolder, ct),
                (chunk, ct) => chunk.IsGlobalNetwork
                    ? _gnProcessor.RunChunkAsync(chunk, statusMessage, ct)
                    : _processor.RunChunkAsync(chunk, chunkQueueName, chunkTableName, statusMessage, ct),
                status, token);
        }

        private async Task RunReportAsync(string reportId, Action<SimReport, long> runFinished, Action<SimStatusMessage> statusMessage,
            string csvFolder, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            SimReport report = null;
            try
            {
                token.ThrowIfCancellationRequested();
                report = await _provider.GetReportAsync(reportId);
                var context = await SimEngine.PrepareAsync(_provider, report?.Setup, reportId);
                token.ThrowIfCancellationRequested();
                var setups = Enumerable.Range(0, 1 + (report.Setup.Setup.BatchParameters?.Variants?.Count ?? 0)).ToList();
                var limitMs = _settings.SimulationMaxTimeSec > 0 ? _settings.SimulationMaxTimeSec * 1000L : long.MaxValue;
                var (scores, iterations) = SimEngine.Simulate(context, setups, _settings.SimulationThreads, _settings.SimulationMaxIterations,
                    watch, limitMs, done => statusMessage(SimEngine.Status(context, "status_" + done, done, 0, false)), token);
                var summary = SimEngine.Status(context, $"summary_{setups.Count}_{setups.Count}", setups.Count, 0, false);
                summary.TotalMs = (int)Math.Max(1, watch.ElapsedMilliseconds);
                summary.Iterations = iterations;
                statusMessage(summary);
                await UploadCsvAsync(reportId, scores, csvFolder);
                report.Scores = scores;
                report.Iterations = iterations;
                report.Status = SimRunStatuses.Success;
                await _provider.UpdateReportAsync(report);
            }
            catch (Exception ex) when (!ex.IsCancellation() && !ex.IsOfTypes(typeof(SimUpgradeException)))
            {
                var real = ex.GetFirstReal();
                _logger?.LogError(real, "Simulation {ReportId} failed.", reportId);
                string errorId = null;
                await TryAsync(() =>
                {
                    errorId = _provider.LogException(real);
                    return Task.CompletedTask;
                });
                if (report == null)
                {
                    return;
                }
                var message = real is INonCriticalException ? real.Message : "An unexpected error occurred while simulating: " + real.Message;
                report.SetErrorState(SimRunErrorTypes.Unexpected, errorId, message);
                await TryAsync(() => _provider.UpdateReportAsync(report));
            }
            await TryAsync(() => _notifier.BroadcastCompleteAsync(report.Id ?? reportId));
            runFinished(report, watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// The CSV (index,score; setup 0 is the profile) is kept in the csv folder and uploaded
        /// gzipped.
        /// </summary>
        private async Task UploadCsvAsync(string reportId, List<double> scores, string csvFolder)
        {
            var csv = new StringBuilder("index,score\n");
            for (var i = 0; i < scores.Count; i++)
            {
                csv.Append(i).Append(',').Append(scores[i].ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
            }
            if (!string.IsNullOrEmpty(csvFolder))
            {
                Directory.CreateDirectory(csvFolder);
                await File.WriteAllTextAsync(Path.Combine(csvFolder, reportId + ".csv"), csv.ToString());
            }
            using (var stream = new MemoryStream())
            {
                using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(csv.ToString());
                    gzip.Write(bytes, 0, bytes.Length);
                }
                stream.Position = 0;
                await _provider.UpdateReportCsvAsync(reportId, stream);
            }
        }

        /// <summary>
        /// For calls on a failure path (and the notifier), whose own failure must not hide the
        /// outcome being recorded.
        /// </summary>
        internal static async Task TryAsync(Func<Task> call)
        {
            try
            {
                await call();
            }
            catch
            {
                // The outcome already being recorded matters more.
            }
        }
    }
}
