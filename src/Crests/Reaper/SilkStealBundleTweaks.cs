/*
 * Two tweaks hold Silk fragment counts and register themselves in ReaperPayoutPatch's static
 * fields, where a Harmony prefix on GetReaperPayout reads them. During Reaper mode and within an
 * enemy hit, a Weak-type hit takes the Needle Strike count first and any other hit takes the fixed
 * count. With neither tweak active, the game's own payout runs. A second prefix on
 * HealthManager.TakeDamage only logs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Reaper;

internal sealed class FixedSilkBundlesTweak : Tweak
{
    internal FixedSilkBundlesTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Silk Steal - Fixed fragments per hit",
            "During Silk Steal, every hit drops the same number of Silk fragments. " +
            "Vanilla: random 1-3 (average 1.8). Enemies that always drop 1 fragment are not changed.")
    {
        Count = config.Bind(Crest.Name, "Silk Steal - Fragments per hit", 2,
            new ConfigDescription("Silk fragments per hit. 3 fragments = 1 Silk.", new AcceptableValueRange<int>(0, 9)));

        // This is a single static slot, so the patch reads the most recently constructed instance.
        ReaperPayoutPatch.Fixed = this;
    }

    internal ConfigEntry<int> Count { get; }
}

// Additional fragments for Needle Strike hits.
internal sealed class NeedleStrikeSilkBundlesTweak : Tweak
{
    internal NeedleStrikeSilkBundlesTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Silk Steal - More Needle Strike fragments",
            "During Silk Steal, Needle Strike hits drop more Silk fragments. Vanilla: same as any other hit.")
    {
        Count = config.Bind(Crest.Name, "Silk Steal - Needle Strike fragments per hit", 6,
            new ConfigDescription("Silk fragments per Needle Strike hit. 3 fragments = 1 Silk.", new AcceptableValueRange<int>(0, 18)));

        ReaperPayoutPatch.NeedleStrike = this;
    }

    internal ConfigEntry<int> Count { get; }
}

[HarmonyPatch]
internal static class ReaperPayoutPatch
{
    internal static FixedSilkBundlesTweak Fixed;
    internal static NeedleStrikeSilkBundlesTweak NeedleStrike;

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.GetReaperPayout))]
    [HarmonyPrefix]
    private static bool OverridePayout(HeroController __instance, ref int __result)
    {
        var hit = EnemyHitContext.Current;
        // Outside an enemy hit or outside Reaper mode, the prefix returns true and the original
        // payout runs unchanged.
        if (hit is null || !__instance.ReaperState.IsInReaperMode)
            return true;

        // This check comes before the fixed count. With both tweaks active and the defaults, a
        // Weak hit gives 6 fragments and any other hit gives 2. With Needle Strike off, a Weak hit
        // falls through to 2.
        if (hit.Value.AttackType == AttackTypes.Weak
            && NeedleStrike is not null && NeedleStrike.IsActive)
        {
            __result = NeedleStrike.Count.Value;
            DebugLog.Tweak(NeedleStrike, $"Silk Steal: Needle Strike hit drops {__result} fragments");
            // Returning false skips GetReaperPayout and leaves __result as the payout.
            return false;
        }

        if (Fixed is not null && Fixed.IsActive)
        {
            __result = Fixed.Count.Value;
            DebugLog.Tweak(Fixed, $"Silk Steal: hit drops {__result} fragments");
            return false;
        }

        return true;
    }

    // Logging an existing decision, not making one: bundle-tier enemies always
    // drop 1 fragment regardless of hit count.
    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage))]
    [HarmonyPrefix]
    private static void LogBundleTier(HealthManager __instance)
    {
        if (Fixed is not null && Fixed.IsActive
            && HeroController.instance.ReaperState.IsInReaperMode
            && __instance.reaperBundles != HealthManager.ReaperBundleTiers.NotDefined)
        {
            DebugLog.Tweak(Fixed, $"Silk Steal: '{__instance.name}' has bundle tier {__instance.reaperBundles}, not changed");
        }
    }
}
