// Stands in for the maker's game data service: raw scale data by a formula of item level, payload
// entries filled from the small data file data.json, and the gearing strategy regression.
using TeamRobot;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator.Data;

namespace GarmetraStandIn
{
    public class GameData
    {
        public const int MAX_ITEM_LEVEL = 600;

        public class DataFile
        {
            /// <summary>
            /// Items by item id, at their base item level; metadata comes from the same entries.
            /// </summary>
            public Dictionary<int, Item> Items { get; set; } = new();
            public Dictionary<int, ItemSet> ItemSets { get; set; } = new();
            public Dictionary<int, Enchant> Enchants { get; set; } = new();
            public Dictionary<string, MechanicsCollection> Mechanics { get; set; } = new();
            public Dictionary<string, SimDataLookup> DataLookups { get; set; } = new();
            /// <summary>
            /// Spells by id; Value is per point of effect budget, so it grows with item level.
            /// </summary>
            public Dictionary<int, Spell> Spells { get; set; } = new();
        }

        private readonly DataFile _data;

        public GameData(string file)
        {
            _data = JsonUtility.DeserializeObject<DataFile>(File.ReadAllText(file));
        }

        /// <summary>
        /// One row per item level 0..MAX_ITEM_LEVEL in the RawScaleDataConstants layout. Budgets grow
        /// by 0.75 % an item level; slot types 0-4 take shrinking shares of the main budget.
        /// </summary>
        public static double[][] RawScaleData()
        {
            double[] slotShares = { 1.0, 0.75, 0.5625, 0.5, 0.3 };
            double[] armorBases = { 8, 10, 13, 16 };
            double[] dpsBases = { 10, 14, 7, 9.5 };
            var rows = new double[MAX_ITEM_LEVEL + 1][];
            for (var ilvl = 0; ilvl <= MAX_ITEM_LEVEL; ilvl++)
            {
                var growth = Math.Pow(1.0075, ilvl);
                var row = new double[RawScaleDataConstants.COLUMNS];
                for (var i = 0; i < 5; i++)
                {
                    row[i] = Math.Round(20 * growth * slotShares[i]);
                }
                row[5] = EffectBudget(ilvl);
                row[6] = Math.Round(70 * growth);
                row[7] = Math.Round(25 * growth);
                for (var i = 0; i < 4; i++)
                {
                    row[8 + i] = Math.Round(armorBases[i] * growth);
                    row[12 + i] = Math.Round(dpsBases[i] * growth, 2);
                }
                rows[ilvl] = row;
            }
            return rows;
        }

        private static double EffectBudget(int ilvl)
        {
            return Math.Round(30 * Math.Pow(1.0075, Math.Clamp(ilvl, 0, MAX_ITEM_LEVEL)));
        }

        /// <summary>
        /// Answers only the keys asked for (those with a null value); keys the data does not know stay
        /// null. An item's azerite spells come with it, at its item level.
        /// </summary>
        public SimPayload Fill(SimPayload asked)
        {
            var payload = new SimPayload
            {
                SubSpec = asked.SubSpec,
                PlayerLevel = asked.PlayerLevel,
                Mechanics = Fill(asked.Mechanics, x => _data.Mechanics.GetValueOrDefault(x)),
                Items = Fill(asked.Items, ItemFor),
                ItemMetadatas = Fill(asked.ItemMetadatas, x => _data.Items.TryGetValue(x, out var item) ? new ItemMetadata { ItemId = x, Name = item.Name } : null),
                ItemSets = Fill(asked.ItemSets, x => _data.ItemSets.GetValueOrDefault(x)),
                Enchants = Fill(asked.Enchants, x => _data.Enchants.GetValueOrDefault(x)),
                AzeriteSpells = Fill(asked.AzeriteSpells, SpellFor),
                DataLookups = Fill(asked.DataLookups, x => _data.DataLookups.GetValueOrDefault(x))
            };
            foreach (var item in payload.Items.If().Select(x => x.Value).Where(x => x?.Azerites != null))
            {
                foreach (var spellId in item.Azerites.Values.Where(x => x != null).SelectMany(x => x).Where(x => x != null).SelectMany(x => x))
                {
                    payload.AzeriteSpells ??= new Dictionary<string, Spell>();
                    payload.AzeriteSpells[$"{spellId}_{item.ItemLevel}"] = SpellFor($"{spellId}_{item.ItemLevel}");
                }
            }
            return payload;
        }

        private static Dictionary<TKey, TValue> Fill<TKey, TValue>(Dictionary<TKey, TValue> asked, Func<TKey, TValue> find)
        {
            return asked?.Where(x => x.Value == null).ToDictionary(x => x.Key, x => find(x.Key));
        }

        /// <summary>
        /// The item under its unique id: the id's item level when it gives one, else the base level,
        /// and 5 more with the azerite item-level bonus.
        /// </summary>
        private Item ItemFor(string uniqueId)
        {
            (int itemId, int[] bonusIds, int? itemLevel, int? reforge, int? statDelta) parts;
            try
            {
                parts = ItemBase.SplitUniqueId(uniqueId);
            }
            catch (FormatException)
            {
                return null;
            }
            if (!_data.Items.TryGetValue(parts.itemId, out var known))
            {
                return null;
            }
            var item = JsonUtility.Clone(known);
            item.UniqueId = uniqueId;
            item.ItemId = parts.itemId;
            item.ItemLevel = (parts.itemLevel ?? known.ItemLevel) + (parts.bonusIds.Contains(BonusIds.AZERITE_ILVL_BONUS_ID) ? 5 : 0);
            return item;
        }

        /// <summary>
        /// A key is "spellId_itemLevel".
        /// </summary>
        private Spell SpellFor(string key)
        {
            var parts = key.Split('_');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var id) || !int.TryParse(parts[1], out var ilvl)
                || !_data.Spells.TryGetValue(id, out var spell))
            {
                return null;
            }
            return new Spell { Id = id, Value = Math.Round(spell.Value * EffectBudget(ilvl), 2) };
        }

        /// <summary>
        /// Weights w minimising |Xw - y|, from the normal equations (XᵀX)w = Xᵀy by Gauss-Jordan
        /// elimination. Null without samples, with ragged ones, or when XᵀX is singular.
        /// </summary>
        public static double[] LeastSquares(List<double[]> samples, List<double> values)
        {
            var n = samples?.FirstOrDefault()?.Length ?? 0;
            if (n == 0 || values == null || samples.Count != values.Count || samples.Any(x => x?.Length != n))
            {
                return null;
            }
            // The augmented matrix [XᵀX | Xᵀy].
            var a = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, n + 1)
                .Select(j => Enumerable.Range(0, samples.Count).Sum(s => samples[s][i] * (j < n ? samples[s][j] : values[s]))).ToArray()).ToArray();
            var scale = Enumerable.Range(0, n).Max(i => Math.Abs(a[i][i]));
            for (var col = 0; col < n; col++)
            {
                var pivot = Enumerable.Range(col, n - col).MaxBy(r => Math.Abs(a[r][col]));
                if (Math.Abs(a[pivot][col]) <= 1e-10 * scale)
                {
                    return null;
                }
                (a[col], a[pivot]) = (a[pivot], a[col]);
                for (var r = 0; r < n; r++)
                {
                    var factor = r == col ? 0 : a[r][col] / a[col][col];
                    for (var j = col; j <= n; j++)
                    {
                        a[r][j] -= factor * a[col][j];
                    }
                }
            }
            return a.Select((row, i) => row[n] / row[i]).ToArray();
        }
    }
}
