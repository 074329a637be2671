/*
 * Lets other code set up each HeroController once its Start has finished, by raising HeroStarted
 * from a Harmony postfix.
 */
using System;
using HarmonyLib;

namespace RebalancedCrests.Core;

// Raised after HeroController.Start (postfix).
[HarmonyPatch]
internal static class HeroEvents
{
    internal static event Action<HeroController>? HeroStarted;

    [HarmonyPatch(typeof(HeroController), "Start")]
    [HarmonyPostfix]
    private static void AfterHeroStart(HeroController __instance) => HeroStarted?.Invoke(__instance);
}
