// Replaces part of the maker's TeamRobot library (no registry serves it): the game's enums and item
// data as the simulator carries them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamRobot.Wow
{
    public enum SubSpecs
    {
        None = 0,
        WarriorArms = 1,
        WarriorFury = 2,
        MageFire = 3,
        MageFrost = 4,
        PriestShadow = 5,
        HunterMarksmanship = 6,
    }

    public enum Slots
    {
        Head = 0,
        Neck = 1,
        Shoulder = 2,
        Chest = 3,
        Waist = 4,
        Legs = 5,
        Feet = 6,
        Wrist = 7,
        Hands = 8,
        Finger = 9,
        Trinket = 10,
        Back = 11,
        MainHand = 12,
        OffHand = 13,
    }

    public enum ItemSubclasses
    {
        None = 0,
        OneHandedSword = 1,
        TwoHandedSword = 2,
        Dagger = 3,
        Staff = 4,
        Polearm = 5,
        Wand = 6,
        Shield = 7,
    }

    public class ItemBase
    {
        public string UniqueId { get; set; }
        public int ItemId { get; set; }

        /// <summary>
        /// A unique id is "itemId:bonusId/bonusId:itemLevel:reforge:statDelta"; every part after the
        /// item id may be left off or empty.
        /// </summary>
        public static (int itemId, int[] bonusIds, int? itemLevelOverride, int? reforgeOverride, int? statDeltaOverride) SplitUniqueId(string uniqueId)
        {
            var parts = uniqueId.Split(':');
            int? Part(int i) => parts.Length > i && parts[i].Length > 0 ? int.Parse(parts[i]) : (int?)null;
            var bonusIds = parts.Length > 1 && parts[1].Length > 0 ? parts[1].Split('/').Select(int.Parse).ToArray() : new int[0];
            return (int.Parse(parts[0]), bonusIds, Part(2), Part(3), Part(4));
        }
    }

    public class Item : ItemBase
    {
        public string Name { get; set; }
        public int ItemLevel { get; set; }
        public Slots Slot { get; set; }
        public int SlotType { get; set; }
        public int? SetId { get; set; }
        /// <summary>
        /// Azerite powers by tier: each tier's choices, each a list of spell ids.
        /// </summary>
        public Dictionary<int, List<int[]>> Azerites { get; set; }

        public bool HasIlvlAzeritePower()
        {
            return Azerites != null && Azerites.Values.Where(x => x != null).SelectMany(x => x).Where(x => x != null)
                .Any(x => x.Contains(BonusIds.AZERITE_ILVL_SPELL_ID));
        }
    }

    public static class BonusIds
    {
        /// <summary>
        /// The azerite power that raises its item's level, and the bonus id of that raised variant.
        /// </summary>
        public const int AZERITE_ILVL_SPELL_ID = 900001;
        public const int AZERITE_ILVL_BONUS_ID = 9001;

        /// <summary>
        /// The unique id of the item-level variant: the item's bonus ids (or bonusIds when given,
        /// '/'-separated) with the azerite item-level bonus added.
        /// </summary>
        public static string SetAzeriteIlvlBonusId(string bonusIds, string uniqueId, Item item)
        {
            var parts = uniqueId.Split(':').ToList();
            while (parts.Count < 2)
            {
                parts.Add("");
            }
            var ids = (bonusIds ?? parts[1]).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!ids.Contains(AZERITE_ILVL_BONUS_ID.ToString()))
            {
                ids.Add(AZERITE_ILVL_BONUS_ID.ToString());
            }
            parts[1] = string.Join("/", ids);
            return string.Join(":", parts);
        }
    }

    public class ItemMetadata
    {
        public int ItemId { get; set; }
        public string Name { get; set; }
    }

    public class ItemSet
    {
        public int Id { get; set; }
        public List<int> ItemIds { get; set; }
        /// <summary>
        /// Bonus score by the number of pieces worn.
        /// </summary>
        public Dictionary<int, double> Bonuses { get; set; }
    }

    public class Enchant
    {
        public int Id { get; set; }
        public double Value { get; set; }
    }

    public class Spell
    {
        public int Id { get; set; }
        public double Value { get; set; }
    }
}
