/*
 * Harmony patch on HeroController's CanDash, CanDoubleJump and CanFloat that lets these checks
 * pass while an attack is running. The prefix picks the first registered instance reporting
 * IsActive and, if the hero is attacking, clears the attacking flag so the original check runs as
 * if no attack were in progress. The finalizer restores the flag whenever the prefix cleared it.
 * The postfix only writes debug lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Shared;

/// <summary>
/// Lets a crest's Dash, Glide and Double Jump happen during and right after
/// an attack. They are all blocked in the game while the attack's recovery
/// time has not passed.
/// </summary>
[HarmonyPatch]
internal sealed class MovementAfterAttackTweak : Tweak
{
    /// <summary>
    /// One entry is added per constructed tweak, typically one per crest. The static patch methods
    /// act for whichever entry is active.
    /// </summary>
    private static readonly List<MovementAfterAttackTweak> Instances = [];
    /// <summary>
    /// Method name and attack count of the last logged check. A check polled every frame with the
    /// same pair logs only once.
    /// </summary>
    private static (string Method, int AttackCount) _lastLogged;

    internal MovementAfterAttackTweak(ConfigFile config, Crest crest)
        : base(config, crest, "Attacking - Allow dash, glide and double jump",
            "Allow dash, gliding (Drifter's Cloak) and double jump during and right after an attack. " +
            "Vanilla: blocked until the attack's recovery time has passed.")
    {
        Instances.Add(this);
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(HeroController), "CanDash");
        yield return AccessTools.Method(typeof(HeroController), "CanDoubleJump");
        yield return AccessTools.Method(typeof(HeroController), "CanFloat");
    }

    /// <summary>
    /// __state hands the chosen instance to Postfix and Finalizer. It stays null when the hero is
    /// not attacking or no instance is active, and then the flag is left untouched.
    /// </summary>
    private static void Prefix(HeroController __instance, out MovementAfterAttackTweak __state)
    {
        __state = __instance.cState.attacking
            ? Instances.FirstOrDefault(tweak => tweak.IsActive)
            : null;

        // The attacking flag is cleared for the check and restored in the finalizer.
        if (__state != null)
        {
            __instance.cState.attacking = false;
        }
    }

    private static void Postfix(
        HeroController __instance, MovementAfterAttackTweak __state, bool __result, MethodBase __originalMethod)
    {
        // Logging only.
        if (!__instance.cState.attacking && __state == null)
        {
            return;
        }

        (string Method, int AttackCount) key = (__originalMethod.Name, __instance.cState.attackCount);
        if (key == _lastLogged)
        {
            return;
        }
        _lastLogged = key;

        // Picks the instance by equipped crest rather than IsActive, so a disabled tweak still
        // logs the vanilla result.
        MovementAfterAttackTweak log = Instances.FirstOrDefault(t => t.Crest.IsEquipped);
        if (log != null)
        {
            DebugLog.Tweak(log,
                $"{__originalMethod.Name} checked {__instance.attack_time:0.000}s into an attack " +
                $"(vanilla lock: {__instance.Config.AttackRecoveryTime:0.000}s): " +
                $"tweak {(__state != null ? "active" : "inactive")}, result {__result}");
        }
    }

    /// <summary>
    /// Harmony runs the finalizer after the original and the postfix, even when they throw, so the
    /// cleared flag is always restored. Returning the exception unchanged lets it propagate.
    /// </summary>
    private static Exception Finalizer(HeroController __instance, MovementAfterAttackTweak __state, Exception __exception)
    {
        if (__state != null)
        {
            __instance.cState.attacking = true;
        }
        return __exception;
    }
}
