// Replaces part of the maker's TeamRobot library (no registry serves it): reading a raw scale data row
// and applying budget multipliers. The row layout is this stand-in's own, shared with the server stand-in.
using System;

namespace TeamRobot.Wow
{
    public static class RawScaleDataConstants
    {
        /// <summary>
        /// A row holds, by column: 0-4 the stat budget by slot type, 5 the effect budget, 6 shield
        /// armor, 7 shield block, 8-11 armor by armor type, 12-15 weapon DPS (one-handed, two-handed,
        /// caster one-handed, caster two-handed).
        /// </summary>
        public const int COLUMNS = 16;

        public static int Budget(double[] row, int slotType)
        {
            return (int)row[slotType];
        }

        public static int EffectBudget(double[] row)
        {
            return (int)row[5];
        }

        public static double ShieldArmor(double[] row)
        {
            return row[6];
        }

        public static double ShieldBlockAmount(double[] row)
        {
            return row[7];
        }

        public static double Armor(double[] row, int armorType)
        {
            return row[8 + armorType];
        }

        public static double WeaponDps(double[] row, ItemSubclasses subclass, bool isCaster)
        {
            var twoHanded = subclass == ItemSubclasses.TwoHandedSword || subclass == ItemSubclasses.Staff || subclass == ItemSubclasses.Polearm;
            return row[12 + (twoHanded ? 1 : 0) + (isCaster ? 2 : 0)];
        }
    }

    public static class WowConstants
    {
        /// <summary>
        /// Coefficients are given per 1 point of budget, so the value is their product.
        /// </summary>
        public static double ApplyBudgetMultiplier(double coefficient, int budget)
        {
            return coefficient * budget;
        }

        /// <summary>
        /// Ratings are whole points; jewelry carries its rating at full value, other slots at three
        /// quarters of it.
        /// </summary>
        public static double ApplyRatingMultiplier(double coefficient, int budget, Slots slot, int ilvl)
        {
            var multiplier = slot == Slots.Finger || slot == Slots.Neck ? 1.0 : 0.75;
            return Math.Round(ApplyBudgetMultiplier(coefficient, budget) * multiplier);
        }
    }
}
