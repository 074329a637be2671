/*
 * Redraws the upgraded Hunter crest's focus orb when the meter drops but does not reach zero,
 * which is the case the early returns below leave out. A prefix on the routine's MoveNext reads
 * the routine's locals through Traverse and compares the hero's current meter hits with the
 * routine's previousHits. When the meter is lower, it sets the main bar or the extra bar directly.
 * It replays the idle or full animation if a fullness threshold was crossed. It then writes
 * previousHits, wasFull and wasFullExtra back, so the routine's tracked state matches what was
 * just drawn.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RebalancedCrests.Crests.Hunter;

// Keeps the focus orb of BindOrbHudFrame.HunterCrestUpgradedRoutine in step when the meter is
// lowered without being reset. Reads and writes the routine's locals (maxHits, extraMaxHits,
// fullAnimA, idleAnim, bar, extraBar) and its hoisted locals (previousHits, wasFull, wasFullExtra).
[HarmonyPatch]
internal static class FocusHudPatch
{
    private static MethodBase TargetMethod() =>
        AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(BindOrbHudFrame), "HunterCrestUpgradedRoutine"));

    private static void Prefix(object __instance)
    {
        var routine = Traverse.Create(__instance);
        var previousHits = Hoisted(routine, "previousHits");

        var hero = HeroController.instance; // paused, HeroController.Update does not run.
        // A missing previousHits field makes Hoisted return a Traverse over null, so FieldExists
        // is false and the patch does nothing.
        if (!previousHits.FieldExists() || hero == null || hero.IsPaused())
        {
            return;
        }
        var currentHits = hero.HunterUpgState.CurrentMeterHits; // may have updated this frame if tweaked

        // Nothing tracked yet, meter reset, or meter not lowered: the routine handles it.
        int previousHitsCount = previousHits.GetValue<int>();
        if (previousHitsCount < 0 || currentHits == 0 || currentHits >= previousHitsCount)
        {
            return;
        }

        var orb = routine.Field("<>4__this").GetValue<BindOrbHudFrame>();
        int maxHits = routine.Field("maxHits").GetValue<int>();
        int extraMaxHits = routine.Field("extraMaxHits").GetValue<int>();
        var bar = routine.Field("bar").GetValue<UiProgressBar>();
        var extraBar = routine.Field("extraBar").GetValue<UiProgressBar>();
        var wasFull = Hoisted(routine, "wasFull");
        var wasFullExtra = Hoisted(routine, "wasFullExtra");

        // Example: maxHits 10, extraMaxHits 5 and currentHits 12 give isFull true, hitsInMask 2
        // and isFullExtra false, so the extra bar is set to 0.4; currentHits 7 instead sets the
        // main bar to 0.7.
        bool isFull = currentHits >= maxHits;
        int hitsInMask = currentHits - maxHits;
        bool isFullExtra = extraMaxHits > 0 && hitsInMask >= extraMaxHits;

        if (!isFull)
        {
            // Dropping from full to below maxHits replays the idle animation, empties the extra
            // bar and shows the main bar again.
            if (wasFull.GetValue<bool>())
            {
                orb.PlayFrameAnim(routine.Field("idleAnim").GetValue<string>());
                if (extraBar != null)
                {
                    extraBar.SetValueInstant(0f);
                }
                bar.gameObject.SetActive(true);
            }
            bar.SetValueInstant((float)currentHits / maxHits);
        }
        else if (!isFullExtra && extraBar != null)
        {
            // Dropping out of a full extra bar replays fullAnimA before the extra bar shows its
            // partial fill.
            if (wasFullExtra.GetValue<bool>())
            {
                orb.PlayFrameAnim(routine.Field("fullAnimA").GetValue<string>());
            }
            extraBar.gameObject.SetActive(true);
            extraBar.SetValueInstant((float)hitsInMask / extraMaxHits);
        }

        // Stored after drawing so the routine's next pass compares against the lowered value.
        previousHits.SetValue(currentHits);
        wasFull.SetValue(isFull);
        wasFullExtra.SetValue(isFullExtra);
    }

    private static Traverse Hoisted(Traverse routine, string local)
    {
        // Matches any field whose name begins with '<' + local + '>'; when none exists, a Traverse
        // over null is returned instead.
        var name = routine.Fields().FirstOrDefault(field => field.StartsWith("<" + local + ">"));
        if (name != null)
        {
            return routine.Field(name);
        }
        return Traverse.Create(null);
    }
}
