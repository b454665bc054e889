// Replaces part of the maker's TeamRobot library (no registry serves it): reports, payloads, chunk
// results and the data-provider and storage interfaces the simulator works through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TeamRobot.Wow.Simulator.Config;
using TeamRobot.Wow.Simulator.Input;

namespace TeamRobot.Wow.Simulator.Data
{
    public enum SimRunStatuses
    {
        Queued = 0,
        Running = 1,
        Success = 2,
        Error = 3,
        Cancelled = 4,
    }

    public enum SimRunErrorTypes
    {
        None = 0,
        Unexpected = 1,
        CancelledFromUpdate = 2,
        ChunkFailed = 3,
    }

    public class SimReport
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public int SimVersion { get; set; }
        public SimRunStatuses Status { get; set; }
        public SimRunErrorTypes ErrorType { get; set; }
        public string ErrorId { get; set; }
        public string ErrorMessage { get; set; }
        public SimRunSetup Setup { get; set; }
        /// <summary>
        /// The score of each setup: the profile first, then each batch variant.
        /// </summary>
        public List<double> Scores { get; set; }
        public long Iterations { get; set; }
        public int ChunkCount { get; set; }

        public void SetErrorState(SimRunErrorTypes type, string errorId, string message)
        {
            Status = type == SimRunErrorTypes.CancelledFromUpdate ? SimRunStatuses.Cancelled : SimRunStatuses.Error;
            ErrorType = type;
            ErrorId = errorId;
            ErrorMessage = message;
        }
    }

    public class SimStatusMessage
    {
        public string Message { get; set; }
        public long Count { get; set; }
        public int ChunkNumber { get; set; }
        public bool IsGlobalNetwork { get; set; }
        public int TotalMs { get; set; }
        public long Iterations { get; set; }
        public SubSpecs SubSpec { get; set; }
        public string Boss { get; set; }
    }

    public class MechanicsCollection
    {
        public DateTime? Timestamp { get; set; }
        public Dictionary<string, double> Values { get; set; }
    }

    public class SimDataLookup
    {
        public string ReportId { get; set; }
        public string ViewId { get; set; }
        public Dictionary<string, double> Values { get; set; }
    }

    /// <summary>
    /// Everything a run needs from the server's data. As a request, a key with a null value asks
    /// for that entry.
    /// </summary>
    public class SimPayload
    {
        public SubSpecs SubSpec { get; set; }
        public int PlayerLevel { get; set; }
        public Dictionary<string, Rotation> Rotations { get; set; }
        public Dictionary<string, Boss> Bosses { get; set; }
        public Dictionary<string, MechanicsCollection> Mechanics { get; set; }
        public Dictionary<string, Item> Items { get; set; }
        public Dictionary<int, ItemMetadata> ItemMetadatas { get; set; }
        public Dictionary<int, ItemSet> ItemSets { get; set; }
        public Dictionary<int, Enchant> Enchants { get; set; }
        public Dictionary<string, Spell> AzeriteSpells { get; set; }
        public Dictionary<string, SimDataLookup> DataLookups { get; set; }
    }

    public class SimChunkResult
    {
        public string ReportId { get; set; }
        public int ChunkNumber { get; set; }
        public bool IsGlobalNetwork { get; set; }
        public List<double> Scores { get; set; }
        public long Iterations { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface ISimDataProvider
    {
        Task<SimPayload> CreatePayloadAsync(SimRunSetup runSetup);
        Task<RawGearingStrategy> TransformRawStrategyAsync(RawGearingStrategy raw);
        Task<SimReport> GetReportAsync(string reportId);
        Task UpdateReportAsync(SimReport report);
        Task UpdateReportCsvAsync(string id, Stream stream);
        Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName);
        Task<SimReport> ChunkErrorAsync(SimChunkResult result, string chunkTableName);
        Task DalekCompletedAsync(string dalekId, string reportId);
        string LogException(Exception ex);
    }

    public interface IRawDataRepository
    {
        int Budget(int ilvl, int gameSlotType);
        int EffectBudget(int ilvl);
        double ShieldArmor(int ilvl);
        double ShieldBlockAmount(int ilvl);
        double Armor(int ilvl, int armorType);
        double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster);
        double ScaleTrinket(int ilvl, double coefficient);
        double ScaleTrinketEffect(int ilvl, double coefficient);
        double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Finger);
        int TrinketBudgetToItemLevel(int budget);
    }

    public interface IWowSimQueueDatabase
    {
        Task<TrQueueMessage> GetQueueMessageAsync(string queueName, TimeSpan visibilityTimeout, int timeoutMs);
        Task AddQueueMessageAsync(string queueName, string text);
        Task DeleteQueueMessageAsync(string queueName, TrQueueMessage message);
        Task UpdateMessageVisibilityAsync(string queueName, TrQueueMessage message, TimeSpan visibilityTimeout);
    }

    public interface IWowSimChunkQueueDatabase : IWowSimQueueDatabase
    {
    }

    public interface IWowSimChunkTableDatabase
    {
        Task InsertOrReplaceEntityAsync(string tableName, string partitionKey, string rowKey, IDictionary<string, string> properties);
        Task<IDictionary<string, string>> GetEntityAsync(string tableName, string partitionKey, string rowKey);
    }

    public interface IWowSimGlobalNetworkDatabase : IWowSimQueueDatabase, IWowSimChunkTableDatabase
    {
    }

    /// <summary>
    /// What the server does with a chunk's outcome, here run by the client itself against the chunk
    /// queue and table it was given.
    /// </summary>
    public static class ServerSimDataProvider
    {
        /// <summary>
        /// Records a finished chunk as its row in the chunk table (partition: report id, row: chunk
        /// number), where the website collects a batch's chunks. The queue is not needed here.
        /// </summary>
        public static Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName,
            IWowSimChunkQueueDatabase chunkQueueDb, IWowSimChunkTableDatabase chunkTableDb)
        {
            if (chunkTableDb == null || string.IsNullOrEmpty(chunkTableName))
            {
                throw new InvalidOperationException("There is no chunk table to record the chunk in.");
            }
            return chunkTableDb.InsertOrReplaceEntityAsync(chunkTableName, result.ReportId, ChunkRowKey(result.ChunkNumber), new Dictionary<string, string>
            {
                { "Status", "Done" },
                { "Result", JsonUtility.SerializeObject(result) }
            });
        }

        /// <summary>
        /// A failed chunk fails its whole report: the report goes into its error state and the
        /// chunk's row says why.
        /// </summary>
        public static async Task ChunkErrorAsync(SimReport report, SimChunkResult result, string chunkTableName,
            ISimDataProvider provider, IWowSimChunkTableDatabase chunkTableDb)
        {
            var message = result.ErrorMessage ?? $"Chunk {result.ChunkNumber} failed.";
            if (report != null)
            {
                report.SetErrorState(SimRunErrorTypes.ChunkFailed, provider?.LogException(new InvalidOperationException(message)) ?? TrUtil.NewGuid(), message);
                if (provider != null)
                {
                    await provider.UpdateReportAsync(report);
                }
            }
            if (chunkTableDb != null && !string.IsNullOrEmpty(chunkTableName))
            {
                await chunkTableDb.InsertOrReplaceEntityAsync(chunkTableName, result.ReportId, ChunkRowKey(result.ChunkNumber), new Dictionary<string, string>
                {
                    { "Status", "Error" },
                    { "ErrorMessage", message },
                    { "Result", JsonUtility.SerializeObject(result) }
                });
            }
        }

        /// <summary>
        /// Zero-padded, so that the rows of a report sort by chunk number.
        /// </summary>
        private static string ChunkRowKey(int chunkNumber)
        {
            return chunkNumber.ToString("D6");
        }
    }
}

namespace TeamRobot.Wow.Simulator.Batch
{
    /// <summary>
    /// One chunk of a batch run as it travels on a chunk queue: gzipped JSON in base64. A Global
    /// Network chunk carries its setup, since the client running it cannot read the report.
    /// </summary>
    public class SimBatchQueueMessage
    {
        public string ReportId { get; set; }
        public int ChunkNumber { get; set; }
        public bool IsGlobalNetwork { get; set; }
        public SimRunSetup Setup { get; set; }
        /// <summary>
        /// Indexes into the setup's batch variants that this chunk runs.
        /// </summary>
        public List<int> VariantIndexes { get; set; }

        public string Compress()
        {
            using (var stream = JsonUtility.SerializeObjectToGzippedStream(this))
            {
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static SimBatchQueueMessage Decompress(string text)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(text)))
            using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                return JsonUtility.DeserializeObject<SimBatchQueueMessage>(reader.ReadToEnd());
            }
        }
    }
}
