// Stands in for the maker's storage side: Azure Storage (Azurite here) reached with the development
// account's published key, which only this server holds. Clients get one SAS per queue or table.
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using TeamRobot.Azure;

namespace GarmetraStandIn
{
    public class Storage
    {
        public const string ACCOUNT = "devstoreaccount1";
        public const string GN_QUEUE = "wowsim-gn-chunk";
        public const string GN_TABLE = "WowGnLock";
        private const string KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        private const string CSV_CONTAINER = "wowsim-csv";

        private readonly CloudQueueClient _queues;
        private readonly CloudTableClient _tables;
        private readonly CloudBlobClient _blobs;
        private readonly TimeSpan _sasLifetime;

        public Storage(TimeSpan sasLifetime)
        {
            var account = new CloudStorageAccount(new StorageCredentials(ACCOUNT, KEY), ACCOUNT, "core.windows.net", true);
            _queues = account.CreateCloudQueueClient();
            _tables = account.CreateCloudTableClient();
            _blobs = account.CreateCloudBlobClient();
            _sasLifetime = sasLifetime;
        }

        public static string RunQueue(string username) => "wowsim-run-" + Clean(username).ToLowerInvariant();

        public static string ChunkQueue(string username) => "wowsim-chunk-" + Clean(username).ToLowerInvariant();

        public static string ChunkTable(string username) => "WowSimChunk" + Clean(username);

        /// <summary>
        /// Queue and table names take letters and digits only (and the queues' own dashes).
        /// </summary>
        private static string Clean(string name) => new string(name.Where(char.IsAsciiLetterOrDigit).ToArray());

        /// <summary>
        /// One SAS for each queue and table a user's client works on, all ending together, whole
        /// seconds (as a SAS carries them). Missing queues and tables are made first.
        /// </summary>
        public async Task<ConnectResponse> CredentialsAsync(string username)
        {
            var expiry = DateTime.UtcNow.Add(_sasLifetime);
            expiry = new DateTime(expiry.Ticks - expiry.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            return new ConnectResponse
            {
                QueueInfo = await QueueSasAsync(RunQueue(username), expiry),
                ChunkQueueInfo = await QueueSasAsync(ChunkQueue(username), expiry),
                ChunkTableInfo = await TableSasAsync(ChunkTable(username), expiry),
                GnChunkQueueInfo = await QueueSasAsync(GN_QUEUE, expiry),
                GnLockTableInfo = await TableSasAsync(GN_TABLE, expiry)
            };
        }

        private async Task<SasInfo> QueueSasAsync(string name, DateTime expiry)
        {
            var queue = _queues.GetQueueReference(name);
            await queue.CreateIfNotExistsAsync();
            var token = queue.GetSharedAccessSignature(new SharedAccessQueuePolicy
            {
                Permissions = SharedAccessQueuePermissions.Read | SharedAccessQueuePermissions.Add
                    | SharedAccessQueuePermissions.Update | SharedAccessQueuePermissions.ProcessMessages,
                SharedAccessExpiryTime = expiry
            });
            return new SasInfo { Account = ACCOUNT, Name = name, Token = token, Expiration = expiry };
        }

        private async Task<SasInfo> TableSasAsync(string name, DateTime expiry)
        {
            var table = _tables.GetTableReference(name);
            await table.CreateIfNotExistsAsync();
            var token = table.GetSharedAccessSignature(new SharedAccessTablePolicy
            {
                Permissions = SharedAccessTablePermissions.Query | SharedAccessTablePermissions.Add
                    | SharedAccessTablePermissions.Update | SharedAccessTablePermissions.Delete,
                SharedAccessExpiryTime = expiry
            });
            return new SasInfo { Account = ACCOUNT, Name = name, Token = token, Expiration = expiry };
        }

        /// <summary>
        /// Plain text; the storage library base64-encodes it, as the client's side expects.
        /// </summary>
        public async Task AddMessageAsync(string queueName, string text)
        {
            var queue = _queues.GetQueueReference(queueName);
            await queue.CreateIfNotExistsAsync();
            await queue.AddMessageAsync(new CloudQueueMessage(text));
        }

        /// <summary>
        /// The rows of a user's chunk table under one partition, each with its RowKey.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ChunkRowsAsync(string username, string partitionKey)
        {
            var rows = new List<Dictionary<string, object>>();
            var table = _tables.GetTableReference(ChunkTable(username));
            if (!await table.ExistsAsync())
            {
                return rows;
            }
            var query = new TableQuery<DynamicTableEntity>()
                .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey));
            TableContinuationToken next = null;
            do
            {
                var segment = await table.ExecuteQuerySegmentedAsync(query, next);
                next = segment.ContinuationToken;
                foreach (var entity in segment.Results)
                {
                    var row = new Dictionary<string, object> { ["RowKey"] = entity.RowKey };
                    foreach (var property in entity.Properties)
                    {
                        row[property.Key] = property.Value.PropertyAsObject;
                    }
                    rows.Add(row);
                }
            }
            while (next != null);
            return rows;
        }

        /// <summary>
        /// A URL that lets the client create and write the report's CSV blob, and nothing else.
        /// </summary>
        public async Task<string> CsvUploadUrlAsync(string reportId)
        {
            var container = _blobs.GetContainerReference(CSV_CONTAINER);
            await container.CreateIfNotExistsAsync();
            return BlobUrl(container.GetBlockBlobReference(reportId + ".csv"), SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write);
        }

        /// <summary>
        /// A read URL for the report's CSV, or null while none was uploaded.
        /// </summary>
        public async Task<string> CsvReadUrlAsync(string reportId)
        {
            var blob = _blobs.GetContainerReference(CSV_CONTAINER).GetBlockBlobReference(reportId + ".csv");
            return await blob.ExistsAsync() ? BlobUrl(blob, SharedAccessBlobPermissions.Read) : null;
        }

        private static string BlobUrl(CloudBlockBlob blob, SharedAccessBlobPermissions permissions)
        {
            return blob.Uri + blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = permissions,
                SharedAccessExpiryTime = DateTime.UtcNow.AddHours(1)
            });
        }
    }
}
