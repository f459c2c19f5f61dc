/*
 * Reads the host's plugin config into a rule set, clamping the counts as it goes. The set travels
 * through a ZPackage field by field in one fixed order, and its nested SeasonMechanics writes and
 * reads last. SameAs compares two sets field by field.
 */
using System;

namespace ValheimSeasons
{
    // Tudo que o host decide e o server manda pro cliente na entrada.
    internal class SeasonRules
    {
        public int DaysPerSeason = 10;
        public bool WinterCold = true, Weather = true, Effects = true;
        public float[] Grow = new float[] { 0.8f, 1f, 1.25f, 3f };
        public bool FreezeWater = true;
        public int TransitionDays = 3;
        public int TransitionSteps = 6;
        public int GrassStep = 3, BushStep = 6;
        public bool SwapAtNight = true;
        public SeasonMechanics Mech = new SeasonMechanics();

        /// <summary>
        /// Clamps what config could set out of range. DaysPerSeason and the three step/transition
        /// counts are kept at least 1, but TransitionDays may be 0. A configured 0 days per season
        /// becomes 1. Grow values are taken as given.
        /// </summary>
        internal static SeasonRules FromConfig() => new SeasonRules
        {
            Mech = SeasonMechanics.FromConfig(),
            DaysPerSeason = Math.Max(1, Plugin.DaysPerSeason.Value),
            WinterCold = Plugin.WinterCold.Value,
            Weather = Plugin.SeasonalWeather.Value,
            Effects = Plugin.SeasonalEffects.Value,
            Grow = new[] { Plugin.GrowSpring.Value, Plugin.GrowSummer.Value, Plugin.GrowFall.Value, Plugin.GrowWinter.Value },
            FreezeWater = Plugin.FreezeWater.Value,
            TransitionDays = Math.Max(0, Plugin.TransitionDays.Value),
            TransitionSteps = Math.Max(1, Plugin.TransitionSteps.Value),
            GrassStep = Math.Max(1, Plugin.GrassStep.Value),
            BushStep = Math.Max(1, Plugin.BushStep.Value),
            SwapAtNight = Plugin.SwapAtNight.Value
        };

        internal void Write(ZPackage p)
        {
            // The order here must match Read exactly, because the package carries no field names;
            // a swapped pair would shift every later value.
            p.Write(DaysPerSeason); p.Write(WinterCold); p.Write(Weather); p.Write(Effects);
            // Always four floats, in the spring, summer, fall, winter order that FromConfig
            // builds.
            for (int i = 0; i < 4; i++) p.Write(Grow[i]);
            p.Write(FreezeWater); p.Write(TransitionDays);
            p.Write(TransitionSteps); p.Write(GrassStep); p.Write(BushStep); p.Write(SwapAtNight);
            Mech.Write(p);
        }

        internal static SeasonRules Read(ZPackage p)
        {
            var r = new SeasonRules
            {
                DaysPerSeason = p.ReadInt(), WinterCold = p.ReadBool(), Weather = p.ReadBool(),
                Effects = p.ReadBool()
            };
            // Fills the default four-slot array in place, in the same order Write used.
            for (int i = 0; i < 4; i++) r.Grow[i] = p.ReadSingle();
            r.FreezeWater = p.ReadBool(); r.TransitionDays = p.ReadInt();
            r.TransitionSteps = p.ReadInt(); r.GrassStep = p.ReadInt(); r.BushStep = p.ReadInt(); r.SwapAtNight = p.ReadBool();
            r.Mech = SeasonMechanics.Read(p);
            return r;
        }

        internal bool SameAs(SeasonRules o)
        {
            // A null argument counts as different.
            if (o == null || o.DaysPerSeason != DaysPerSeason || o.WinterCold != WinterCold
                || o.Weather != Weather || o.Effects != Effects || o.FreezeWater != FreezeWater
                || o.TransitionDays != TransitionDays || o.TransitionSteps != TransitionSteps
                || o.GrassStep != GrassStep || o.BushStep != BushStep || o.SwapAtNight != SwapAtNight) return false;
            // Growth rates are compared exactly, so any float difference makes the sets unequal.
            for (int i = 0; i < 4; i++) if (o.Grow[i] != Grow[i]) return false;
            return Mech.SameAs(o.Mech);
        }
    }
}
