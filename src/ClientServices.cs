/*
 * Manages a simulation client's session with the server. It builds settings and typed HTTP
 * clients, registers with the server to get storage access tokens, uses those tokens to set up the
 * database, processor, notifier and worker objects, and keeps the session alive. The expected
 * order is: construct, ConnectAsync, InitializeAsync, then KeepAliveAsync in the background, with
 * DisconnectAsync and Dispose at shutdown. ConnectAsync and the keep-alive loop write the SasInfo
 * fields under QueueLock. InitializeAsync reads those fields to create AzureNoSqlDatabase
 * instances, whose credentials the loop later refreshes in place. RecordClientRuntime adds up
 * GloNet work, which each ping reports and then subtracts.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using TeamRobot;
using TeamRobot.Wow;
using System.Net;
using System.Text;
using System.Threading;
using TeamRobot.Azure;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Services;
using Wow = TeamRobot.Wow;

namespace garmetra
{
    public class ClientServices : IDisposable
    {
        /// <summary>
        /// KeepAliveAsync stores this in Program.ExitError when a ping fails for any reason other
        /// than cancellation.
        /// </summary>
        public const string PING_ERROR_MESSAGE = "There was an error connecting to the server, or you may need to log out and back in.";

        #region Fields

        private readonly string _clientEndpointHost;

        /// <summary>
        /// Access info for each store, filled by ConnectAsync and replaced by KeepAliveAsync when a
        /// refresh is due. Writes happen under QueueLock.
        /// </summary>
        internal SasInfo QueueInfo;
        internal SasInfo ChunkQueueInfo;
        internal SasInfo ChunkTableInfo;
        internal SasInfo GnChunkQueueInfo;
        internal SasInfo GnLockTableInfo;

        /// <summary>
        /// Guards the SasInfo fields, _isConnected and the GloNet counters, and is held while
        /// UserOptions is cloned for saving.
        /// </summary>
        internal readonly object QueueLock = new object();
        /// <summary>
        /// Set only by a successful ConnectAsync and cleared only by a successful DisconnectAsync.
        /// The keep-alive loop stops once it is false.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// GloNet seconds and iterations recorded since the last successful ping. Each ping
        /// subtracts what it sent, so work recorded while a request is in flight is kept.
        /// </summary>
        private double _glonetSec;
        private double _glonetIterations;

        private readonly string _logFolder;

        private ServiceProvider _provider;
        private bool _disposed;

        #endregion

        #region Constructors and Early Helpers

        /// <summary>
        /// Body of the keep-alive ping. It carries the client id and the GloNet totals not yet
        /// reported.
        /// </summary>
        public class ConnectRequest
        {
            public string ClientId { get; set; }

            public bool IsGlobalNetwork { get; set; }

            public double GlobalNetworkSec { get; set; }

            public double GlobalNetworkIterations { get; set; }
        }

        /// <summary>
        /// Returned by both connect and ping. The SasInfo values are used from a ping only when a
        /// refresh was requested.
        /// </summary>
        public class ConnectResponse
        {
            public SasInfo QueueInfo { get; set; }
            public SasInfo ChunkQueueInfo { get; set; }
            public SasInfo ChunkTableInfo { get; set; }
            public SasInfo GnChunkQueueInfo { get; set; }
            public SasInfo GnLockTableInfo { get; set; }
            public string ClientId { get; set; }
        }

        private ClientServices()
        {

        }

        public ClientServices(IConfigurationRoot config, string logFolder, string clientEndpointHost)
        {
            _logFolder = logFolder;

            _clientEndpointHost = clientEndpointHost;

            // WowOptions must exist before SetThreadCount and the SimNotifier client configuration
            // below, because both write to it or read from it.
            TrOptions = ConfigUtility.CreateSettings<TrSettings>(config);
            WowOptions = ConfigUtility.CreateSettings<WowSettings>(config);
            UserOptions = ConfigUtility.CreateSettings<ClientUserSettings>(config);
            // Leaves one minute of headroom under the processor's chunk time limit and converts
            // milliseconds to seconds. For example, a limit of 300000 ms would give 240.
            WowOptions.SimulationMaxTimeSec = (SimulationProcessor.MAX_CHUNK_TIME_MS - 60000) / 1000;
            WowOptions.SimulationMaxIterations = 100000;

            // The normal and GlobalNetwork thread counts are worked out separately, each from its
            // own run mode and custom value.
            SetThreadCount(false, UserOptions.RunMode, UserOptions.Threads);
            SetThreadCount(true, UserOptions.GlobalNetworkRunMode, UserOptions.GlobalNetworkThreads);

            var services = new ServiceCollection();
            // Only warnings and above reach the loggers handed to the databases, notifier and
            // worker.
            services.AddLogging(c => c
                .SetMinimumLevel(LogLevel.Warning)
                );
            services.AddHttpClient();
            // The Garmetra and SimClient connections decompress GZip responses automatically. The
            // notifier and CDN clients keep the default handler.
            services.AddHttpClient<GarmetraHttpClient>(client => GarmetraHttpClient.Configure(client))
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip });
            services.AddHttpClient<SimClientHttpClient>(client => SimClientHttpClient.Configure(client))
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip });
            services.AddHttpClient<Wow.Simulator.Services.SimNotifierHttpClient>(client => Wow.Simulator.Services.SimNotifierHttpClient.Configure(client, WowOptions));
            services.AddHttpClient<CdnHttpClient>(client => CdnHttpClient.Configure(client));
            
            _provider = services.BuildServiceProvider();
        }

        /// <summary>
        /// Each access resolves a typed client from _provider, so these properties must not be used
        /// after Dispose.
        /// </summary>
        public GarmetraHttpClient HttpGarmetra => _provider.GetService<GarmetraHttpClient>();

        public SimClientHttpClient HttpSimClient => _provider.GetService<SimClientHttpClient>();

        public Wow.Simulator.Services.SimNotifierHttpClient HttpSimNotifier => _provider.GetService<Wow.Simulator.Services.SimNotifierHttpClient>();

        public CdnHttpClient HttpCdn => _provider.GetService<CdnHttpClient>();

        #endregion

        #region Public Methods

        public ClientUserSettings UserOptions { get; private set; }

        public TrSettings TrOptions { get; private set; }

        public WowSettings WowOptions { get; private set; }

        public AzureNoSqlDatabase DbQueue { get; set; }

        public AzureNoSqlDatabase DbChunkQueue { get; set; }
        public AzureNoSqlDatabase DbChunkTable { get; set; }

        public AzureNoSqlDatabase DbGnChunkQueue { get; set; }
        public AzureNoSqlDatabase DbGnLockTable { get; set; }

        public ClientErrorLogger Logger { get; private set; }

        public ISimDataProvider Provider { get; private set; }

        public ISimulationSource Source { get; private set; }

        public SimulationProcessor Processor { get; private set; }

        public ISimNotifier Notifier { get; private set; }

        public SimWorker Worker { get; private set; }

        /// <summary>
        /// Must run after a successful ConnectAsync, because QueueInfo is read without a null
        /// check. The Logger is created first so a failure while setting up the data provider can
        /// be logged before it is rethrown.
        /// </summary>
        public async Task InitializeAsync()
        {
            var loggerFactory = _provider.GetService<ILoggerFactory>();

            //Log file logger.
            Logger = new ClientErrorLogger(this, _logFolder);

            DbQueue = new AzureNoSqlDatabase(
                new AzureCredentials(
                    QueueInfo.Account,
                    QueueInfo.Token,
                    null),
                loggerFactory.CreateLogger<AzureNoSqlDatabase>());

            // The chunk queue and chunk table are created together only when the server sent chunk
            // access. Otherwise both stay null and are passed to SimulationProcessor as null.
            if (ChunkQueueInfo != null)
            {
                DbChunkQueue = new AzureNoSqlDatabase(
                    new AzureCredentials(
                        ChunkQueueInfo.Account,
                        ChunkQueueInfo.Token,
                        null),
                    loggerFactory.CreateLogger<AzureNoSqlDatabase>());

                DbChunkTable = new AzureNoSqlDatabase(
                    new AzureCredentials(
                        ChunkTableInfo.Account,
                        ChunkTableInfo.Token,
                        null),
                    loggerFactory.CreateLogger<AzureNoSqlDatabase>());
            }
            
            // Provider is assigned only after its InitializeAsync completes, so a half-initialized
            // provider is never exposed.
            try
            {
                var provider = new ClientSimDataProvider(this);
                await provider.InitializeAsync();
                Provider = provider;
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync(ex);
                throw;
            }
            
            Processor = new SimulationProcessor(TrOptions, WowOptions, Provider, DbChunkQueue, DbChunkTable);

            // As with the chunk pair, the GloNet queue and lock table exist only when the server
            // granted GloNet access. Otherwise DbGnChunkQueue reaches the GloNet processor as
            // null.
            if (GnChunkQueueInfo != null)
            {
                DbGnChunkQueue = new AzureNoSqlDatabase(
                new AzureCredentials(
                    GnChunkQueueInfo.Account,
                    GnChunkQueueInfo.Token,
                    null),
                loggerFactory.CreateLogger<AzureNoSqlDatabase>());

                DbGnLockTable = new AzureNoSqlDatabase(
                    new AzureCredentials(
                        GnLockTableInfo.Account,
                        GnLockTableInfo.Token,
                        null),
                    loggerFactory.CreateLogger<AzureNoSqlDatabase>());
            }
            var gnProcessor = new GlonetSimulationProcessor(TrOptions, WowOptions, Provider, DbGnChunkQueue);

            Source = new ClientSimulationSource(this);

            Notifier = new WebSimNotifier(WowOptions, HttpSimNotifier, loggerFactory.CreateLogger<WebSimNotifier>());

            // The worker gets every piece built above, plus the factory for the default HttpClient
            // registration.
            Worker = new SimWorker(WowOptions, _provider.GetService<IHttpClientFactory>(), Provider, Source, Processor, gnProcessor, Notifier, loggerFactory.CreateLogger<SimWorker>());
        }

        /// <summary>
        /// Maps a run mode to a thread count and clamps it to between 1 and the processor count.
        /// With 8 processors: Normal gives 4, Max gives 7, Custom 20 is cut to 8, Custom 0 is
        /// raised to 1, and any other mode gives 1. On a single-processor machine, Normal and Max
        /// both compute 0 and end up as 1.
        /// </summary>
        public void SetThreadCount(bool globalNetwork, RunModes runMode, int customThreads)
        {
            int threads = 1;
            switch (runMode)
            {
                default:
                    threads = 1;
                    break;
                case RunModes.Normal:
                    threads = Environment.ProcessorCount / 2;
                    break;
                case RunModes.Max:
                    threads = Environment.ProcessorCount - 1;
                    break;
                case RunModes.Custom:
                    threads = customThreads;
                    break;
            }
            if (threads > Environment.ProcessorCount)
            {
                threads = Environment.ProcessorCount;
            }
            else if (threads < 1)
            {
                threads = 1;
            }
            if (globalNetwork)
            {
                WowOptions.GnSimulationThreads = threads;
            }
            else
            {
                WowOptions.SimulationThreads = threads;
            }
        }

        /// <summary>
        /// Clones the settings under QueueLock, then writes the snapshot to file outside the lock,
        /// so other threads are not blocked on disk I/O.
        /// </summary>
        public void SaveUserSettings(string basePath, bool worker)
        {
            ClientUserSettings settings;
            lock (QueueLock)
            {
                settings = JsonUtility.Clone(UserOptions);
            }

            settings.SaveToFile(basePath, worker);
        }

        /// <summary>
        /// Only GloNet runs are accumulated. For other runs nothing is recorded. Milliseconds are
        /// converted to seconds, so 1500 ms adds 1.5.
        /// </summary>
        public void RecordClientRuntime(int runtimeMs, long count, SubSpecs subspec, string bossName, bool isGloNet)
        {
            lock (QueueLock)
            {
                if (isGloNet)
                {
                    _glonetSec += runtimeMs / 1000d;
                    _glonetIterations += count;
                }
            }
        }

        /// <summary>
        /// Throws on any non-success status. It sends no user query string.
        /// </summary>
        public async Task CheckConnectionAsync()
        {
            using (var response = await HttpSimClient.Client.GetAsync("api/wow/client/ping"))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Returns false on 409 or 400 without changing any state. Other failures throw. On success
        /// it stores the new access info, marks the session connected, and saves the client id the
        /// server returned so later runs reuse it.
        /// </summary>
        public async Task<bool> ConnectAsync(string appBasePath)
        {
            string responseJson;
            // The current client id is posted, or an empty string when there is none yet.
            using (var response = await HttpSimClient.Client.PostAsJsonAsync($"api/wow/client/connect?{UserQuery()}", UserOptions.ClientId ?? ""))
            {
                if (response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.BadRequest)
                {
                    return false;
                }

                response.EnsureSuccessStatusCode();

                responseJson = await response.Content.ReadAsStringAsync();
            }

            var data = JsonUtility.DeserializeObject<ConnectResponse>(responseJson);
            lock (QueueLock)
            {
                QueueInfo = data.QueueInfo;
                ChunkQueueInfo = data.ChunkQueueInfo;
                ChunkTableInfo = data.ChunkTableInfo;
                GnChunkQueueInfo = data.GnChunkQueueInfo;
                GnLockTableInfo = data.GnLockTableInfo;
                _isConnected = true;
            }
            // This is set outside QueueLock. SaveUserSettings then clones it under the lock.
            UserOptions.ClientId = data.ClientId;

            SaveUserSettings(appBasePath, true);

            return true;
        }

        /// <summary>
        /// Pings every 45 seconds until cancelled or disconnected. Any failure other than
        /// cancellation records PING_ERROR_MESSAGE and cancels the shared token source, which stops
        /// everything else using that source.
        /// </summary>
        public async Task KeepAliveAsync(string appBasePath, CancellationTokenSource tokenSource)
        {
            int intervalMs = 45000;
            while (true)
            {
                try
                {
                    await Task.Delay(intervalMs, tokenSource.Token).ConfigureAwait(false);
                    if (tokenSource.IsCancellationRequested || tokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    double gloNetSecRecorded = 0;
                    double gloNetIterationsRecorded = 0;
                    bool refresh = false;
                    ConnectRequest request;
                    lock (QueueLock)
                    {
                        if (!_isConnected)
                        {
                            break;
                        }

                        // Asks for new tokens once the queue token expires within four hours. For
                        // example, with expiry at 14:00 and now 10:30, 14:30 is at or past 14:00,
                        // so refresh is true.
                        refresh = DateTime.UtcNow.AddHours(4) >= QueueInfo.Expiration;

                        request = new ConnectRequest()
                        {
                            ClientId = UserOptions.ClientId,
                            IsGlobalNetwork = UserOptions.GlobalNetworkRunMode != RunModes.None,
                            GlobalNetworkSec = _glonetSec,
                            GlobalNetworkIterations = _glonetIterations
                        };
                        // Snapshot of what this ping reports, subtracted once the ping succeeds.
                        gloNetSecRecorded = _glonetSec;
                        gloNetIterationsRecorded = _glonetIterations;
                    }

                    var requestJson = JsonUtility.SerializeObject(request, false, true, true);
                    
                    string responseJson;
                    // A generator is passed because an HttpRequestMessage cannot be sent twice, so
                    // each retry needs a fresh message.
                    using (var saveResponse = await SendWithRetryAsync(() => {
                            return new HttpRequestMessage(HttpMethod.Post, $"api/wow/client/ping?{UserQuery()}&refresh={refresh}")
                            {
                                Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
                            };
                        }, tokenSource.Token))
                    {
                        // The response is null when retries were cancelled. The using block
                        // accepts null and this check exits before it is read.
                        if (tokenSource.IsCancellationRequested || tokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        saveResponse.EnsureSuccessStatusCode();

                        responseJson = await saveResponse.Content.ReadAsStringAsync();
                    }

                    var response = JsonUtility.DeserializeObject<ConnectResponse>(responseJson);
                    lock (QueueLock)
                    {
                        if (refresh)
                        {
                            //Refresh token.
                            QueueInfo = response.QueueInfo;
                            ChunkQueueInfo = response.ChunkQueueInfo;
                            ChunkTableInfo = response.ChunkTableInfo;
                            GnChunkQueueInfo = response.GnChunkQueueInfo;
                            GnLockTableInfo = response.GnLockTableInfo;

                            // The existing database objects get new credentials in place, so the
                            // processor and worker holding them keep working without being
                            // rebuilt.
                            DbQueue.RefreshCredentials(new AzureCredentials(QueueInfo.Account, QueueInfo.Token, null));
                            if (DbChunkQueue != null && ChunkQueueInfo != null)
                            {
                                DbChunkQueue.RefreshCredentials(new AzureCredentials(ChunkQueueInfo.Account, ChunkQueueInfo.Token, null));
                                DbChunkTable.RefreshCredentials(new AzureCredentials(ChunkTableInfo.Account, ChunkTableInfo.Token, null));
                            }
                            if (DbGnChunkQueue != null && GnChunkQueueInfo != null)
                            {
                                DbGnChunkQueue.RefreshCredentials(new AzureCredentials(GnChunkQueueInfo.Account, GnChunkQueueInfo.Token, null));
                                DbGnLockTable.RefreshCredentials(new AzureCredentials(GnLockTableInfo.Account, GnLockTableInfo.Token, null));
                            }
                        }
                        // For example, 120 s was sent while 30 s more was recorded during the
                        // request: 150 - 120 leaves 30 for the next ping. Math.Max keeps the
                        // counters from going negative.
                        _glonetSec = Math.Max(0, _glonetSec - gloNetSecRecorded);
                        _glonetIterations = Math.Max(0, _glonetIterations - gloNetIterationsRecorded);
                    }

                    // Persists settings after each successful ping, not only at connect.
                    SaveUserSettings(appBasePath, true);

                    if (tokenSource.IsCancellationRequested || tokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (!ex.IsCancellation())
                    {
                        Program.ExitError = PING_ERROR_MESSAGE;
                    }
                    if (tokenSource.IsCancellationRequested || tokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                    tokenSource.Cancel();
                    break;
                }
            }
        }

        /// <summary>
        /// Returns at once on success, or on a 3xx or 4xx status. 5xx statuses and network
        /// exceptions are retried after a random wait. Tracing retries 0 to 3 gives at most four
        /// sends. After the last one, the failing response is returned or the network exception is
        /// rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> msgGenerator, CancellationToken canceller)
        {
            int retries = 0;
            while (true)
            {
                int? retryMs = null;
                HttpResponseMessage response = null;
                try
                {
                    // A fresh message is built for every attempt.
                    response = await HttpSimClient.Client.SendAsync(msgGenerator());

                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }

                    retryMs = ShouldRetry(retries, (int)response.StatusCode);
                    if (retryMs == null)
                    {
                        //Not a retryable error. Or threw too many times.
                        return response;
                    }
                    // Failed responses are disposed before retrying. Only the returned response is
                    // left for the caller to dispose.
                    response.Dispose();

                }
                catch (Exception ex) when (ex.IsNetwork())
                {
                    response?.Dispose();

                    // A network error is treated like a 500, so it is retried under the same
                    // limit.
                    retryMs = ShouldRetry(retries, (int)HttpStatusCode.InternalServerError);
                    if (retryMs == null)
                    {
                        throw;
                    }
                }

                // A cancelled loop returns null. The failed response from this attempt was
                // already disposed.
                if (canceller.IsCancellationRequested)
                {
                    return null;
                }

                //Otherwise wait before retrying.
                retries++;
                // The delay does not take the token, so cancellation is only checked after the
                // next attempt.
                await Task.Delay(retryMs.Value);
            }
        }
        
        /// <summary>
        /// Returns null to stop or a delay in milliseconds to retry. Once currentTry reaches 3 it
        /// always stops, whatever the status.
        /// </summary>
        private int? ShouldRetry(int currentTry, int statusCode)
        {
            //Try 3 times only.
            if (currentTry >= 3)
            {
                return null;
            }

            //200s are not really errors. 400s are not retryable.
            if (statusCode >= 300 && statusCode < 500)
            {
                return null;
            }

            // 500 or network error. Wait random 2.4 - 3.6 seconds.
            return new Random().Next(2400, 3600);
        }

        /// <summary>
        /// Returns quietly when not connected or without a client id. _isConnected is cleared only
        /// when the server accepts the delete, and any exception is swallowed. Clearing the flag
        /// also makes KeepAliveAsync exit on its next pass.
        /// </summary>
        public async Task DisconnectAsync()
        {
            lock (QueueLock)
            {
                if (!_isConnected)
                {
                    return;
                }
            }
            if (string.IsNullOrEmpty(UserOptions.ClientId))
            {
                return;
            }
            try
            {
                //Do not cancel on windows close.
                using (var response = await HttpSimClient.Client.DeleteAsync($"api/wow/client/connect?{UserQuery()}&clienttoken={UserOptions.ClientId}"))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        lock (QueueLock)
                        {
                            _isConnected = false;
                        }
                    }
                }
            }
            catch
            {
                //Not a big deal, logout could fail for network errors or otherwise.
            }
        }

        /// <summary>
        /// The username and token go into the query string of the connect, ping and disconnect
        /// calls.
        /// </summary>
        private string UserQuery()
        {
            return $"username={UserOptions.Username}&token={UserOptions.Token}";
        }

        #endregion

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(disposeManagedResources: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. The provider is disposed only on the
        /// managed path, and with it go the clients it created.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!_disposed)
            {
                if (disposeManagedResources)
                {
                    _provider?.Dispose();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
