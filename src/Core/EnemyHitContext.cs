/*
 * Exposes the HitInstance of the enemy TakeDamage call now running, so other code can inspect that
 * hit from inside it.
 */
using System;
using HarmonyLib;

namespace RebalancedCrests.Core;

// The hitInstance of the HealthManager.TakeDamage call in progress.
[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage))]
internal static class EnemyHitContext
{
    internal static HitInstance? Current { get; private set; }

    /// <summary>
    /// The previous value travels in __state and the finalizer restores it even when TakeDamage
    /// throws.
    /// </summary>
    private static void Prefix(HitInstance hitInstance, out HitInstance? __state)
    {
        __state = Current;
        Current = hitInstance;
    }

    private static Exception? Finalizer(HitInstance? __state, Exception? __exception)
    {
        Current = __state; // Restore the previous hit context (nested damage)
        return __exception; // Pass the original exception, if exists.
    }
}
