/*
 * Supplies simulation data to a client by keeping least-recently-used caches of server data and
 * fetching only what those caches lack. CreatePayloadAsync and CheckItemCache sort each needed key
 * into a result payload (cache hits) or a request payload (misses set to null), then post the
 * misses in one request and cache the answers. InitializeAsync must run before any scaling method,
 * since those methods index the downloaded per-item-level table. Report and chunk methods send
 * data over HTTP with user query credentials, or hand chunk work to ServerSimDataProvider when a
 * result is not on the global network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;
using TeamRobot;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Config;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Input;

namespace garmetra
{
    public class ClientSimDataProvider : ISimDataProvider, IRawDataRepository
    {
        private readonly ClientServices _services;
        private readonly MD5             _md5;
        /// <summary>
        /// Rows of raw scale data indexed by item level, filled by InitializeAsync; it stays null
        /// until then, so the scaling methods below fail if called first.
        /// </summary>
        private          double[][]      _rawScaleData;

        /// <summary>
        /// These caches outlive single payload requests and are all keyed by strings, so numeric
        /// ids are stored under their ToString form to match lookups made by CheckCache.
        /// </summary>
        private readonly LruCache<MechanicsCollection> _mechanicsCache   = new LruCache<MechanicsCollection>(50);
        private readonly LruCache<Item>                _itemCache        = new LruCache<Item>(1000);
        private readonly LruCache<ItemMetadata>        _metaCache        = new LruCache<ItemMetadata>(1000);
        private readonly LruCache<ItemSet>             _setCache         = new LruCache<ItemSet>(100);
        private readonly LruCache<Enchant>             _enchantCache     = new LruCache<Enchant>(100);
        private readonly LruCache<SimDataLookup>       _dataLookupCache  = new LruCache<SimDataLookup>(5);
        private readonly LruCache<Spell>               _azeriteSpellCache = new LruCache<Spell>(1000);

        public ClientSimDataProvider(ClientServices services)
        {
            _services = services;
            _md5      = MD5.Create();
        }

        public async Task InitializeAsync()
        {
            // Downloads the whole scale table for the configured simulation version in one call;
            // this is the only request here that carries no user query.
            _rawScaleData = JsonUtility.DeserializeObject<double[][]>
                (await _services.HttpSimClient.Client.GetStringAsync($"api/wow/client/rawscaledata?version={_services.WowOptions.SimVersion}"));
        }

        /// <summary>
        /// Builds a payload from cached data and requests only the missing pieces from the server;
        /// ret gathers results, while requestBody lists the wanted keys with null values and later
        /// holds the server's answer.
        /// </summary>
        public async Task<SimPayload> CreatePayloadAsync(SimRunSetup runSetup)
        {
            var ret         = new SimPayload();
            var profile     = runSetup.Setup.ProfileCollection.ActiveProfile().Character;
            var requestBody = new SimPayload {SubSpec = profile.SubSpec, PlayerLevel = profile.Level};
            // Set true as soon as any lookup misses; the server is contacted only when it is true.
            var get         = false;
            ret.Rotations    = runSetup.Rotations;
            ret.Bosses       = runSetup.Bosses;
            ret.Mechanics    = new Dictionary<string, MechanicsCollection>();
            requestBody.Mechanics = new Dictionary<string, MechanicsCollection>();
            foreach (var version in runSetup.Versions.Values)
            {
                // Mechanics are cached per sub-spec and version, for example sub-spec 3 with
                // version "a" gives key "3_a".
                var cacheKey = $"{profile.SubSpec}_{version.Id}";
                var mech     = _mechanicsCache.Get(cacheKey);
                // A cached entry counts only when its timestamp equals the version's; a missing
                // entry yields a null timestamp, which is a mismatch whenever the version has one.
                if (mech?.Timestamp != version.Timestamp)
                {
                    requestBody.Mechanics[version.Id] = null;
                    get                               = true;
                    continue;
                }
                ret.Mechanics[version.Id] = mech;
            }

            ret.Items              = new Dictionary<string, Item>();
            ret.ItemMetadatas      = new Dictionary<int, ItemMetadata>();
            ret.ItemSets           = new Dictionary<int, ItemSet>();
            ret.Enchants           = new Dictionary<int, Enchant>();
            ret.AzeriteSpells      = new Dictionary<string, Spell>();
            requestBody.Items      = new Dictionary<string, Item>();
            requestBody.ItemMetadatas = new Dictionary<int, ItemMetadata>();
            requestBody.ItemSets      = new Dictionary<int, ItemSet>();
            requestBody.Enchants      = new Dictionary<int, Enchant>();
            requestBody.AzeriteSpells = new Dictionary<string, Spell>();
            // Each equipped item asks for its own data plus its gems and enchant; gem ids that are
            // empty or "0" mean an empty socket and are skipped.
            foreach (var itemKvp in profile.Items)
            {
                get |= CheckItemCache(itemKvp.Value.UniqueId, ret, requestBody);

                if (itemKvp.Value.GemIds != null)
                {
                    for (var i = 0; i < itemKvp.Value.GemIds.Length; i++)
                    {
                        var gemId = itemKvp.Value.GemIds[i];
                        if (!String.IsNullOrEmpty(gemId) && gemId != "0")
                            get |= CheckCache(gemId, _itemCache, ret.Items, requestBody.Items) == null;
                    }
                }

                if (itemKvp.Value.EnchantId.HasValue)
                    get |= CheckCache(itemKvp.Value.EnchantId.Value, _enchantCache, ret.Enchants, requestBody.Enchants) == null;
            }

            // Batch parameters can refer to enchants, items and sets that the active profile does
            // not wear, so those are gathered too; ExtraItemIds is added to the batch item list
            // only inside this branch.
            var batch = runSetup.Setup.BatchParameters;
            if (batch != null)
            {
                foreach (var enchantId in batch.GetReferencedEnchantIds())
                {
                    if (enchantId > 0)
                        get |= CheckCache(enchantId, _enchantCache, ret.Enchants, requestBody.Enchants) == null;
                }
                var uniqueIds = batch.GetReferencedItemUniqueIds();
                uniqueIds.AddRange(runSetup.ExtraItemIds.If());
                foreach (var uniqueId in uniqueIds)
                {
                    if (!String.IsNullOrEmpty(uniqueId) && uniqueId != "0")
                        get |= CheckItemCache(uniqueId, ret, requestBody);
                }
                
                foreach (var setId in SimBatchParameters.GetReferencedItemSetIds(batch, profile.SubSpec))
                {
                    if (setId != 0)
                        get |= CheckCache(setId, _setCache, ret.ItemSets, requestBody.ItemSets) == null;
                }
            }

            ret.DataLookups     = new Dictionary<string, SimDataLookup>();
            requestBody.DataLookups = new Dictionary<string, SimDataLookup>();
            // Data lookups are needed only for rotation parameters that name both a report id and
            // a view id; the cache key joins them with an underscore.
            foreach (var rotationParameter in runSetup.Rotations[runSetup.Setup.Parameters.Rotation].Parameters.If())
            {
                if (rotationParameter.DataLookupReportId != null && rotationParameter.DataLookupViewId != null)
                {
                    var cacheKey = rotationParameter.DataLookupReportId + "_" + rotationParameter.DataLookupViewId;
                    get |= CheckCache(cacheKey, _dataLookupCache, ret.DataLookups, requestBody.DataLookups) == null;
                }
            }

            if (get)
            {
                // The request body has the same shape as the reply, so the server fills the null
                // values and the reply is read back into requestBody.
                var json = JsonUtility.SerializeObject(requestBody);
                using (var response = await _services.HttpSimClient.Client.PostAsync
                    ("api/wow/client/payload?" + UserQuery(), new StringContent(json, Encoding.UTF8, "application/json")))
                {
                    response.EnsureSuccessStatusCode();
                    json     = await response.Content.ReadAsStringAsync();
                }
                requestBody = JsonUtility.DeserializeObject<SimPayload>(json);
                // Entries the server still returns as null are neither cached nor copied, so such
                // keys are simply absent from the returned payload.
                foreach (var mechanicsKvp in requestBody.Mechanics.If().Where(x => x.Value != null))
                {
                    ret.Mechanics[mechanicsKvp.Key] = mechanicsKvp.Value;
                    _mechanicsCache.Add($"{profile.SubSpec}_{mechanicsKvp.Key}", mechanicsKvp.Value);
                }
                foreach (var itemKvp in requestBody.Items.If().Where(x => x.Value != null))
                {
                    ret.Items[itemKvp.Key] = itemKvp.Value;
                    _itemCache.Add(itemKvp.Key, itemKvp.Value);
                }
                foreach (var spellKvp in requestBody.AzeriteSpells.If().Where(x => x.Value != null))
                {
                    ret.AzeriteSpells[spellKvp.Key] = spellKvp.Value;
                    _azeriteSpellCache.Add(spellKvp.Key, spellKvp.Value);
                }
                foreach (var metaKvp in requestBody.ItemMetadatas.If().Where(x => x.Value != null))
                {
                    ret.ItemMetadatas[metaKvp.Key] = metaKvp.Value;
                    _metaCache.Add(metaKvp.Key.ToString(), metaKvp.Value);
                }
                foreach (var setKvp in requestBody.ItemSets.If().Where(x => x.Value != null))
                {
                    ret.ItemSets[setKvp.Key] = setKvp.Value;
                    _setCache.Add(setKvp.Key.ToString(), setKvp.Value);
                }
                foreach (var enchantKvp in requestBody.Enchants.If().Where(x => x.Value != null))
                {
                    ret.Enchants[enchantKvp.Key] = enchantKvp.Value;
                    _enchantCache.Add(enchantKvp.Key.ToString(), enchantKvp.Value);
                }
                foreach (var kvp in requestBody.DataLookups.If().Where(x => x.Value != null))
                {
                    ret.DataLookups[kvp.Key] = kvp.Value;
                    _dataLookupCache.Add(kvp.Key, kvp.Value);
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Returns true when anything this item needs is missing from the caches, despite the
        /// variable name found; the item itself, its set, its metadata and its azerite spells are
        /// each checked and recorded in ret or missing.
        /// </summary>
        private bool CheckItemCache(string uniqueId, SimPayload ret, SimPayload missing)
        {
            bool found = false;
            // Check item.
            var item = CheckCache(uniqueId, _itemCache, ret.Items, missing.Items);
            // The set can only be checked when the item is cached, because the set id comes from
            // the cached item; on a miss the set arrives when the item is refreshed next time.
            if (item == null)
                found = true;
            else if (item.SetId.HasValue)
                found |= CheckCache(item.SetId.Value, _setCache, ret.ItemSets, missing.ItemSets) == null;

            // Check metadata.
            (int itemId, int[] bonusIds, int? itemLevelOverride, int? reforgeOverride, int? statDeltaOverride) = ItemBase.SplitUniqueId(uniqueId);
            found |= CheckCache(itemId, _metaCache, ret.ItemMetadatas, missing.ItemMetadatas) == null;

            // Check azerite power spells.
            if (item != null && item.Azerites != null)
            {
                bool isIlvlBonusId = item.HasIlvlAzeritePower();
                Item azeriteIlvlItem = null;
                // Items that carry an item-level azerite power also need a second item variant,
                // whose unique id BonusIds.SetAzeriteIlvlBonusId builds from this item.
                if (isIlvlBonusId)
                {
                    string azeriteIlvlBonusId = BonusIds.SetAzeriteIlvlBonusId(null, uniqueId, item);
                    azeriteIlvlItem = CheckCache(azeriteIlvlBonusId, _itemCache, ret.Items, missing.Items);
                    if (azeriteIlvlItem == null)
                        found = true;
                }
                // Flattens every azerite tier's spell id lists and skips null lists before
                // checking each spell.
                foreach (var spellId in item.Azerites.SelectMany(x => x.Value).Where(x => x != null).SelectMany(x => x))
                {
                    // Spell data depends on item level, so the key pairs both, for example spell
                    // 100 on a level 385 item gives "100_385"; the spell is checked for the
                    // variant's level as well.
                    var cacheKey = $"{spellId}_{item.ItemLevel}";
                    if (CheckCache(cacheKey, _azeriteSpellCache, ret.AzeriteSpells, missing.AzeriteSpells) == null)
                    {
                        found = true;
                        missing.Items[item.UniqueId] = null; // hack to trigger a refresh for this item
                    }
                    if (isIlvlBonusId && azeriteIlvlItem != null)
                    {
                        cacheKey = $"{spellId}_{azeriteIlvlItem.ItemLevel}";
                        if (CheckCache(cacheKey, _azeriteSpellCache, ret.AzeriteSpells, missing.AzeriteSpells) == null)
                        {
                            found = true;
                            missing.Items[azeriteIlvlItem.UniqueId] = null; // hack to trigger a refresh for this item
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Looks one key up in the cache by its string form and records it either in found with the
        /// cached value or in missing with null; callers compare the return value with null to
        /// detect a miss.
        /// </summary>
        private TValue CheckCache<TKey, TValue>(TKey key, LruCache<TValue> cache, Dictionary<TKey, TValue> found,
            Dictionary<TKey, TValue> missing) where TValue : class
        {
            var existing = cache.Get(key.ToString());
            if (existing == null)
                missing[key] = null;
            else
                found[key] = existing;
            return existing;
        }

        /// <summary>
        /// Sends a raw strategy to the server for transformation; any non-success status becomes a
        /// ChillFormatException without reading the response body.
        /// </summary>
        public async Task<RawGearingStrategy> TransformRawStrategyAsync(RawGearingStrategy raw)
        {
            var json     = JsonUtility.SerializeObject(raw);
            using (var response = await _services.HttpSimClient.Client.PostAsync
                ("api/wow/client/transformstrategy?" + UserQuery(), new StringContent(json, Encoding.UTF8, "application/json")))
            {
                if (!response.IsSuccessStatusCode)
                    throw new ChillFormatException("No solution to the regression could be found.");
                json     = await response.Content.ReadAsStringAsync();
            }
            return JsonUtility.DeserializeObject<RawGearingStrategy>(json);
        }

        public async Task<SimReport> GetReportAsync(string reportId)
        {
            // The report id is placed in the path unescaped, followed by the user query.
            var str = await _services.HttpSimClient.Client.GetStringAsync("api/wow/client/report/" + reportId + "?" + UserQuery());
            return JsonUtility.DeserializeObject<SimReport>(str);
        }

        /// <summary>
        /// Uploads the report as gzip-compressed JSON, declaring both content type and encoding so
        /// the body can be unpacked on receipt.
        /// </summary>
        public async Task UpdateReportAsync(SimReport report)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, "api/wow/client/report?" + UserQuery());
            // The compressed bytes are copied out before the stream is disposed, so the content
            // does not depend on the stream afterwards.
            using (var stream = JsonUtility.SerializeObjectToGzippedStream(report))
            {
                message.Content = new ByteArrayContent(stream.ToArray());
            }
            message.Content.Headers.Add("Content-Type", "application/json");
            message.Content.Headers.Add("Content-Encoding", "gzip");
            using (var response = await _services.HttpSimClient.Client.SendAsync(message))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// First asks the server for a CSV upload target, then uploads the stream straight to that
        /// blob URL; the stream is sent as given, so callers must pass data already gzip-compressed
        /// to match the declared encoding.
        /// </summary>
        public async Task UpdateReportCsvAsync(string id, Stream stream)
        {
            string json;
            using (var response = await _services.HttpSimClient.Client.PostAsync("api/wow/client/report/csv/" + id + "?" + UserQuery(), null))
            {
                response.EnsureSuccessStatusCode();
                json     = await response.Content.ReadAsStringAsync();
            }
            // The reply is JSON whose CsvUrl property holds the full blob address used for the
            // upload.
            var blob       = new CloudBlockBlob(new Uri((string)JObject.Parse(json)["CsvUrl"]));
            blob.Properties.ContentType     = "text/csv";
            blob.Properties.ContentEncoding = "gzip";
            blob.Properties.CacheControl    = $"public, max-age={7776000}";
            await blob.UploadFromStreamAsync(stream);
        }

        /// <summary>
        /// Global-network results are passed through WowSettings.GameText with the client id and
        /// shared MD5 instance, gzipped and posted; other results go to ServerSimDataProvider with
        /// this client's queue and table.
        /// </summary>
        public async Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName)
        {
            if (result.IsGlobalNetwork)
            {
                var message = new HttpRequestMessage(HttpMethod.Post, "api/wow/client/report/chunk/" + _services.UserOptions.ClientId + "?" + UserQuery());
                var json    = new WowSettings().GameText(_services.UserOptions.ClientId, 
                    JsonUtility.SerializeObject(result), _md5);
                using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    using (var compressionStream = new MemoryStream())
                    {
                        // The GZipStream must be disposed before compressionStream.ToArray runs,
                        // because disposing flushes the final compressed block; reading earlier
                        // would give truncated data.
                        using (var gzip = new GZipStream(compressionStream, CompressionMode.Compress)) 
                            memoryStream.CopyTo(gzip);
                        message.Content = new ByteArrayContent(compressionStream.ToArray());
                    }
                }
                message.Content.Headers.Add("Content-Type", "text/plain");
                message.Content.Headers.Add("Content-Encoding", "gzip");
                using (var response = await _services.HttpSimClient.Client.SendAsync(message))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            else
            {
                await ServerSimDataProvider.FinishChunkAsync(result, chunkQueueName, chunkTableName, _services.DbChunkQueue,
                    _services.DbChunkTable);
            }
        }

        /// <summary>
        /// Mirrors FinishChunkAsync but reports a failed chunk; the global-network path sends
        /// DELETE and returns null, while the other path loads the report over HTTP and returns it
        /// after ServerSimDataProvider has processed the error.
        /// </summary>
        public async Task<SimReport> ChunkErrorAsync(SimChunkResult result, string chunkTableName)
        {
            if (result.IsGlobalNetwork)
            {
                var message = new HttpRequestMessage(HttpMethod.Delete, "api/wow/client/report/chunk/" + _services.UserOptions.ClientId + "?" + UserQuery());
                var json    = new WowSettings().GameText(_services.UserOptions.ClientId, 
                    JsonUtility.SerializeObject(result), _md5);
                using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    using (var compressionStream = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(compressionStream, CompressionMode.Compress)) 
                            memoryStream.CopyTo(gzip);
                        message.Content = new ByteArrayContent(compressionStream.ToArray());
                    }
                }
                message.Content.Headers.Add("Content-Type", "text/plain");
                message.Content.Headers.Add("Content-Encoding", "gzip");
                using (var response = await _services.HttpSimClient.Client.SendAsync(message))
                {
                    response.EnsureSuccessStatusCode();
                }
                return null;
            }
            else {
                var report   = await GetReportAsync(result.ReportId);
                // This provider is passed along so the server-side error handling can use its
                // report and data methods.
                await ServerSimDataProvider.ChunkErrorAsync(report, result, chunkTableName, this, _services.DbChunkTable);
                return report;
            }
        }

        /// <summary>
        /// Nothing to do on the client, so an already completed task is returned.
        /// </summary>
        public Task DalekCompletedAsync(string dalekId, string reportId)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Builds the credential query string appended to server requests; a null username or token
        /// becomes an empty value, and both are URI-escaped.
        /// </summary>
        private string UserQuery()
        {
            return "username=" + Uri.EscapeDataString(_services.UserOptions.Username ?? String.Empty)
                + "&token=" + Uri.EscapeDataString(_services.UserOptions.Token ?? String.Empty);
        }

        /// <summary>
        /// Returns a fresh identifier from TrUtil.NewGuid; the exception argument is not read here.
        /// </summary>
        public string LogException(Exception ex)
        {
            return TrUtil.NewGuid();
        }

        /// <summary>
        /// Slot types outside 0 to 4 give a budget of 0 instead of reaching the table; the item
        /// level is not range-checked, so a level beyond the table throws IndexOutOfRangeException.
        /// </summary>
        public int Budget(int ilvl, int gameSlotType)
        {
            if (gameSlotType < 0 || gameSlotType > 4)
                return 0;
            return RawScaleDataConstants.Budget(_rawScaleData[ilvl], gameSlotType);
        }

        public int EffectBudget(int ilvl)
        {
            return RawScaleDataConstants.EffectBudget(_rawScaleData[ilvl]);
        }

        public double ShieldArmor(int ilvl)
        {
            return RawScaleDataConstants.ShieldArmor(_rawScaleData[ilvl]);
        }

        public double ShieldBlockAmount(int ilvl)
        {
            return RawScaleDataConstants.ShieldBlockAmount(_rawScaleData[ilvl]);
        }

        /// <summary>
        /// Armor types outside 0 to 3 give 0; valid types read the row for the given item level.
        /// </summary>
        public double Armor(int ilvl, int armorType)
        {
            if (armorType < 0 || armorType > 3)
                return 0;
            return RawScaleDataConstants.Armor(_rawScaleData[ilvl], armorType);
        }



        public double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster)
        {
            return RawScaleDataConstants.WeaponDps(_rawScaleData[ilvl], subclass, isCaster);
        }

        /// <summary>
        /// Scales the coefficient by the budget of slot type 0 at the given item level.
        /// </summary>
        public double ScaleTrinket(int ilvl, double coefficient)
        {
            return WowConstants.ApplyBudgetMultiplier(coefficient, RawScaleDataConstants.Budget(_rawScaleData[ilvl], 0));
        }

        /// <summary>
        /// Uses the effect budget instead of the slot budget, so the same coefficient can give a
        /// different value than ScaleTrinket.
        /// </summary>
        public double ScaleTrinketEffect(int ilvl, double coefficient)
        {
            return WowConstants.ApplyBudgetMultiplier(coefficient, RawScaleDataConstants.EffectBudget(_rawScaleData[ilvl]));
        }

        /// <summary>
        /// Rating scaling uses the slot type 0 budget together with the slot and item level; Finger
        /// is used when no slot is given.
        /// </summary>
        public double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Finger)
        {
            return WowConstants.ApplyRatingMultiplier(coefficient, RawScaleDataConstants.Budget(_rawScaleData[ilvl], 0), slot, ilvl);
        }

        /// <summary>
        /// The client holds no inverse table, so this call always throws.
        /// </summary>
        public int TrinketBudgetToItemLevel(int budget)
        {
            throw new NotSupportedException("Converting a trinket budget to an item level is not supported on the client.");
        }
    }
}
