// Replaces part of the maker's TeamRobot library (no registry serves it): the scoring core of the
// simulation engine. A plain stand-in: it computes each setup's score from the payload and the raw
// scale data it is given, not the game's real combat simulation.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TeamRobot.Wow.Simulator.Batch;
using TeamRobot.Wow.Simulator.Data;

namespace TeamRobot.Wow.Simulator.Services
{
    /// <summary>
    /// What setups are scored with. Weights is null when the setup has no gearing strategy.
    /// </summary>
    internal class SimContext
    {
        public SimRunSetup RunSetup { get; set; }
        public SimPayload Payload { get; set; }
        public IRawDataRepository Raw { get; set; }
        public double[] Weights { get; set; }
        public string SeedKey { get; set; }

        public Character Character => RunSetup.Setup.ProfileCollection.ActiveProfile().Character;

        public string Boss => RunSetup.Setup.Parameters?.Boss;
    }

    /// <summary>
    /// A setup's score is the weighted sum of its components (stat budget, armor, weapon DPS,
    /// trinket effects, enchants, gems, azerite spells, set bonuses, mechanics, data lookups; each
    /// weight is the strategy's weight of that index, or 1), times the boss Multiplier. Each
    /// iteration draws a fight length within ±5% (seeded by report and setup, so runs repeat) and
    /// the setup's score is the mean over its iterations, to 4 decimals. Setup 0 is the active
    /// profile, setup i + 1 the batch variant i.
    /// </summary>
    internal static class SimEngine
    {
        public const int ITERATIONS_PER_SETUP = 1000;
        private const double FIGHT_SPREAD = 0.05;
        private const int PROGRESS_INTERVAL_MS = 250;
        private static readonly Slots[] ArmorSlots = { Slots.Head, Slots.Shoulder, Slots.Chest, Slots.Waist, Slots.Legs,
            Slots.Feet, Slots.Wrist, Slots.Hands, Slots.Back };

        public static async Task<SimContext> PrepareAsync(ISimDataProvider provider, SimRunSetup runSetup, string seedKey)
        {
            if (runSetup?.Setup?.ProfileCollection == null)
            {
                throw new InvalidOperationException("There is no setup to simulate.");
            }
            var raw = provider as IRawDataRepository ?? throw new InvalidOperationException("The data provider gives no raw scale data.");
            var payload = await provider.CreatePayloadAsync(runSetup);
            double[] weights = null;
            if (runSetup.Setup.GearingStrategy != null)
            {
                weights = (await provider.TransformRawStrategyAsync(runSetup.Setup.GearingStrategy))?.Weights;
            }
            return new SimContext { RunSetup = runSetup, Payload = payload, Raw = raw, Weights = weights, SeedKey = seedKey ?? "" };
        }

        /// <summary>
        /// Scores the setups on up to threads threads, checking the token and the time limit between
        /// setups. progress gets the number of setups done, at most every 250 ms and at the end.
        /// </summary>
        public static (List<double> scores, long iterations) Simulate(SimContext context, IList<int> setups, int threads, int maxIterations,
            Stopwatch watch, long limitMs, Action<int> progress, CancellationToken token)
        {
            var perSetup = maxIterations > 0 ? Math.Max(1, Math.Min(ITERATIONS_PER_SETUP, maxIterations / Math.Max(1, setups.Count))) : ITERATIONS_PER_SETUP;
            var scores = new double[setups.Count];
            var progressLock = new object();
            var done = 0;
            var lastProgressMs = -PROGRESS_INTERVAL_MS;
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = token };
            try
            {
                Parallel.For(0, setups.Count, options, i =>
                {
                    token.ThrowIfCancellationRequested();
                    if (watch.ElapsedMilliseconds > limitMs)
                    {
                        throw new TimeoutException($"The simulation ran past its time limit of {limitMs} ms.");
                    }
                    scores[i] = Iterate(context, setups[i], perSetup);
                    lock (progressLock)
                    {
                        done++;
                        if (done == setups.Count || watch.ElapsedMilliseconds - lastProgressMs >= PROGRESS_INTERVAL_MS)
                        {
                            lastProgressMs = (int)watch.ElapsedMilliseconds;
                            progress(done);
                        }
                    }
                });
            }
            catch (AggregateException ex)
            {
                ExceptionDispatchInfo.Capture(ex.GetFirstReal()).Throw();
            }
            return (scores.ToList(), (long)perSetup * setups.Count);
        }

        /// <summary>
        /// Runs the batch variants a chunk names (all of them when it names none) and fills result.
        /// </summary>
        public static async Task RunChunkAsync(ISimDataProvider provider, SimRunSetup runSetup, SimBatchQueueMessage chunk, SimChunkResult result,
            int threads, int maxIterations, Action<SimStatusMessage> statusMessage, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            var context = await PrepareAsync(provider, runSetup, chunk.ReportId);
            token.ThrowIfCancellationRequested();
            var variantCount = runSetup.Setup.BatchParameters?.Variants?.Count ?? 0;
            var setups = (chunk.VariantIndexes ?? Enumerable.Range(0, variantCount).ToList()).Select(x => x + 1).ToList();
            if (setups.Any(x => x < 1 || x > variantCount))
            {
                throw new InvalidOperationException($"Chunk {chunk.ChunkNumber} names a variant the batch does not have.");
            }
            var (scores, iterations) = Simulate(context, setups, threads, maxIterations, watch, SimulationProcessor.MAX_CHUNK_TIME_MS,
                done => statusMessage(Status(context, "status_" + done, done, chunk.ChunkNumber, result.IsGlobalNetwork)), token);
            var summary = Status(context, $"summary_{setups.Count}_{setups.Count}", setups.Count, chunk.ChunkNumber, result.IsGlobalNetwork);
            summary.TotalMs = iterations > 0 ? (int)Math.Max(1, watch.ElapsedMilliseconds) : 0;
            summary.Iterations = iterations;
            statusMessage(summary);
            result.Scores = scores;
            result.Iterations = iterations;
        }

        public static SimStatusMessage Status(SimContext context, string message, long count, int chunkNumber, bool isGlobalNetwork)
        {
            return new SimStatusMessage
            {
                Message = message,
                Count = count,
                ChunkNumber = chunkNumber,
                IsGlobalNetwork = isGlobalNetwork,
                SubSpec = context.Character.SubSpec,
                Boss = context.Boss
            };
        }

        private static double Iterate(SimContext context, int setupIndex, int iterations)
        {
            var baseScore = Score(context, setupIndex);
            var random = new Random(Seed(context.SeedKey + "_" + setupIndex));
            double total = 0;
            for (var n = 0; n < iterations; n++)
            {
                total += baseScore * (1 + FIGHT_SPREAD * (2 * random.NextDouble() - 1));
            }
            return Math.Round(total / iterations, 4);
        }

        private static double Score(SimContext context, int setupIndex)
        {
            var components = Components(context, Gear(context, setupIndex));
            double sum = 0;
            for (var i = 0; i < components.Length; i++)
            {
                sum += components[i] * (context.Weights != null && i < context.Weights.Length ? context.Weights[i] : 1);
            }
            var boss = context.Boss;
            var bosses = context.Payload.Bosses ?? context.RunSetup.Bosses;
            var multiplier = boss != null && bosses != null && bosses.TryGetValue(boss, out var found) && found != null ? found.Multiplier : 1;
            return sum * multiplier;
        }

        private static Dictionary<Slots, CharacterItem> Gear(SimContext context, int setupIndex)
        {
            var gear = new Dictionary<Slots, CharacterItem>(context.Character.Items ?? new Dictionary<Slots, CharacterItem>());
            if (setupIndex > 0)
            {
                foreach (var swap in context.RunSetup.Setup.BatchParameters.Variants[setupIndex - 1].If())
                {
                    gear[swap.Key] = swap.Value;
                }
            }
            return gear;
        }

        private static double[] Components(SimContext context, Dictionary<Slots, CharacterItem> gear)
        {
            var c = new double[10];
            var payload = context.Payload;
            var raw = context.Raw;
            var subSpec = context.Character.SubSpec;
            var isCaster = subSpec == SubSpecs.MageFire || subSpec == SubSpecs.MageFrost || subSpec == SubSpecs.PriestShadow;
            var armorType = isCaster ? 0 : (subSpec == SubSpecs.HunterMarksmanship ? 2 : (subSpec == SubSpecs.None ? 0 : 3));
            var pieces = new Dictionary<int, int>();
            foreach (var (slot, worn) in gear)
            {
                if (worn == null || IsEmpty(worn.UniqueId))
                {
                    continue;
                }
                var item = RequireItem(payload, worn.UniqueId);
                // An item with the item-level azerite power counts at the level of its raised variant.
                var scaled = item;
                if (item.HasIlvlAzeritePower()
                    && payload.Items.TryGetValue(BonusIds.SetAzeriteIlvlBonusId(null, worn.UniqueId, item), out var raised) && raised != null)
                {
                    scaled = raised;
                }
                var ilvl = scaled.ItemLevel;
                c[0] += raw.Budget(ilvl, scaled.SlotType);
                c[1] += ArmorSlots.Contains(slot) ? raw.Armor(ilvl, slot == Slots.Back ? 0 : armorType) : 0;
                c[2] += slot == Slots.MainHand ? raw.WeaponDps(ilvl, ItemSubclasses.None, isCaster) : 0;
                c[3] += slot == Slots.Trinket ? raw.ScaleTrinketEffect(ilvl, 1) : 0;
                if (worn.EnchantId > 0 && payload.Enchants != null && payload.Enchants.TryGetValue(worn.EnchantId.Value, out var enchant) && enchant != null)
                {
                    c[4] += enchant.Value;
                }
                foreach (var gemId in worn.GemIds.If().Where(x => !IsEmpty(x)))
                {
                    var gem = RequireItem(payload, gemId);
                    c[5] += raw.Budget(gem.ItemLevel, gem.SlotType);
                }
                // Each azerite tier counts its best choice: the sum of that choice's spell values.
                foreach (var tier in item.Azerites.If().Where(x => x.Value != null))
                {
                    c[6] += tier.Value.Where(x => x != null).Select(choice => choice.Sum(spellId => SpellValue(payload, spellId, ilvl))).DefaultIfEmpty(0).Max();
                }
                if (item.SetId.HasValue)
                {
                    pieces[item.SetId.Value] = pieces.GetValueOrDefault(item.SetId.Value) + 1;
                }
            }
            foreach (var (setId, count) in pieces)
            {
                if (payload.ItemSets != null && payload.ItemSets.TryGetValue(setId, out var set) && set != null)
                {
                    c[7] += set.Bonuses.If().Where(x => x.Key <= count).Sum(x => x.Value);
                }
            }
            c[8] = payload.Mechanics.If().Where(x => x.Value?.Values != null).SelectMany(x => x.Value.Values.Values).Sum();
            var rotations = context.RunSetup.Rotations;
            var rotationKey = context.RunSetup.Setup.Parameters?.Rotation;
            if (rotations != null && rotationKey != null && rotations.TryGetValue(rotationKey, out var rotation) && rotation != null)
            {
                foreach (var parameter in rotation.Parameters.If().Where(x => x.DataLookupReportId != null && x.DataLookupViewId != null))
                {
                    var key = parameter.DataLookupReportId + "_" + parameter.DataLookupViewId;
                    if (payload.DataLookups != null && payload.DataLookups.TryGetValue(key, out var lookup))
                    {
                        c[9] += lookup?.Values.If().Sum(x => x.Value) ?? 0;
                    }
                }
            }
            return c;
        }

        private static double SpellValue(SimPayload payload, int spellId, int ilvl)
        {
            return payload.AzeriteSpells != null && payload.AzeriteSpells.TryGetValue($"{spellId}_{ilvl}", out var spell) && spell != null ? spell.Value : 0;
        }

        private static Item RequireItem(SimPayload payload, string uniqueId)
        {
            if (payload.Items == null || !payload.Items.TryGetValue(uniqueId, out var item) || item == null)
            {
                throw new InvalidOperationException($"Item {uniqueId} is not in the payload.");
            }
            return item;
        }

        private static bool IsEmpty(string uniqueId)
        {
            return string.IsNullOrEmpty(uniqueId) || uniqueId == "0";
        }

        /// <summary>
        /// FNV-1a, since string.GetHashCode differs from one process to the next.
        /// </summary>
        private static int Seed(string key)
        {
            unchecked
            {
                var hash = (int)2166136261;
                foreach (var ch in key)
                {
                    hash = (hash ^ ch) * 16777619;
                }
                return hash;
            }
        }
    }
}
