// Replaces part of the maker's TeamRobot library (no registry serves it): what a simulation run is
// asked to do, as the website submits it.
using System;
using System.Collections.Generic;
using System.Linq;
using TeamRobot.Wow.Simulator.Config;
using TeamRobot.Wow.Simulator.Input;

namespace TeamRobot.Wow.Simulator
{
    public class SimRunSetup
    {
        public SimSetup Setup { get; set; }
        public Dictionary<string, Rotation> Rotations { get; set; }
        public Dictionary<string, Boss> Bosses { get; set; }
        /// <summary>
        /// The data versions the run needs mechanics for, by name.
        /// </summary>
        public Dictionary<string, SimDataVersion> Versions { get; set; }
        public List<string> ExtraItemIds { get; set; }
    }

    public class SimSetup
    {
        public ProfileCollection ProfileCollection { get; set; }
        public SimBatchParameters BatchParameters { get; set; }
        public SimParameters Parameters { get; set; }
        public RawGearingStrategy GearingStrategy { get; set; }
    }

    public class SimParameters
    {
        /// <summary>
        /// The key of the active rotation in SimRunSetup.Rotations.
        /// </summary>
        public string Rotation { get; set; }
        public string Boss { get; set; }
    }

    public class ProfileCollection
    {
        public List<Profile> Profiles { get; set; }
        public int ActiveIndex { get; set; }

        public Profile ActiveProfile()
        {
            return Profiles[ActiveIndex];
        }
    }

    public class Profile
    {
        public Character Character { get; set; }
    }

    public class Character
    {
        public SubSpecs SubSpec { get; set; }
        public int Level { get; set; }
        public Dictionary<Slots, CharacterItem> Items { get; set; }
    }

    public class CharacterItem
    {
        public string UniqueId { get; set; }
        public string[] GemIds { get; set; }
        public int? EnchantId { get; set; }
    }

    public class SimDataVersion
    {
        public string Id { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}

namespace TeamRobot.Wow.Simulator.Config
{
    public class Rotation
    {
        public string Name { get; set; }
        public List<RotationParameter> Parameters { get; set; }
    }

    public class RotationParameter
    {
        public string Name { get; set; }
        public string DataLookupReportId { get; set; }
        public string DataLookupViewId { get; set; }
    }

    public class Boss
    {
        public string Name { get; set; }
        /// <summary>
        /// How much of a setup's score counts against this boss.
        /// </summary>
        public double Multiplier { get; set; } = 1;
    }
}

namespace TeamRobot.Wow.Simulator.Input
{
    /// <summary>
    /// A batch run: each variant swaps items into the profile, by slot.
    /// </summary>
    public class SimBatchParameters
    {
        public List<Dictionary<Slots, CharacterItem>> Variants { get; set; }
        /// <summary>
        /// Item sets the batch compares, by the spec they are for.
        /// </summary>
        public Dictionary<SubSpecs, List<int>> SetIds { get; set; }

        public IEnumerable<int> GetReferencedEnchantIds()
        {
            return Variants.If().SelectMany(x => x.Values).Where(x => x.EnchantId.HasValue).Select(x => x.EnchantId.Value).Distinct();
        }

        public List<string> GetReferencedItemUniqueIds()
        {
            return Variants.If().SelectMany(x => x.Values).Select(x => x.UniqueId).Distinct().ToList();
        }

        public static IEnumerable<int> GetReferencedItemSetIds(SimBatchParameters batch, SubSpecs subSpec)
        {
            return batch.SetIds != null && batch.SetIds.TryGetValue(subSpec, out var ids) ? ids : Enumerable.Empty<int>();
        }
    }

    /// <summary>
    /// Sampled setups (stat vectors) with their measured values. Transformed, Weights holds the
    /// least-squares fit of Values on Samples.
    /// </summary>
    public class RawGearingStrategy
    {
        public List<double[]> Samples { get; set; }
        public List<double> Values { get; set; }
        public double[] Weights { get; set; }
    }
}
