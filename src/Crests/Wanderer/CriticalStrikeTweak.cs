/*
 * Reworks the Wanderer crest's critical hits around a "harp" counter. Qualifying nail hits add
 * strings up to a configured limit. Each time a Needle Strike enters its FSM states, a full harp
 * is emptied and marks that strike as critical. The TakeDamage prefix then flags the strike's hits
 * as critical. The IsWandererLucky getter is patched so random critical rolls during DoDamage are
 * suppressed and otherwise report the harp state. The mode setting picks which fill limit applies.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Wanderer;

/// <summary>
/// Reworks how the Wanderer's critical hits and Needle Strike work. Two modes:
///
///   CriticalStrike: nail hits fill the harp, and once it is full the next
///   Needle Strike is a single swipe that deals critical damage.
///
///   HarpNeedleStrike: the multi-hit Needle Strike is used until the harp is
///   full. Nail hits and Needle Strikes fill it, and once it is full the next
///   Needle Strike is the critical swipe.
/// </summary>
[HarmonyPatch]
internal sealed class CriticalStrikeTweak : Tweak
{
    internal enum WandererMode
    {
        Vanilla,
        CriticalStrike,
        HarpNeedleStrike,
    }

    /// <summary>
    /// Set by the most recent constructor. The static Harmony patches and other tweaks reach the
    /// harp through it.
    /// </summary>
    private static CriticalStrikeTweak _instance;
    /// <summary>
    /// True only while DamageEnemies.DoDamage runs, so Lucky can tell the damage roll apart from
    /// other luck checks.
    /// </summary>
    private static bool _inCritRoll;

    private int _strings;
    /// <summary>
    /// Set when a strike starts and kept until the next one, so every hit of a critical strike is
    /// flagged.
    /// </summary>
    private bool _criticalNeedleStrike;

    internal CriticalStrikeTweak(ConfigFile config) : base(Crest.Wanderer)
    {
        Mode = config.Bind(Crest.Name, "Rework - Mode", WandererMode.CriticalStrike,
            "Which Wanderer rework is used. " +
            "Vanilla: random critical hits (2 % chance per nail hit while at 9 or more Silk) and the multi-hit Needle Strike. " +
            "CriticalStrike: Needle Strike is a single powerful swipe. Nail hits fill the harp and a full harp makes the next " +
            "swipe a critical hit (3× damage). Uses the 'Critical Strike - ...' settings. " +
            "HarpNeedleStrike: the multi-hit Needle Strike is used until the harp is full. Nail hits and Needle Strikes fill the " +
            "harp, and a full harp turns the next Needle Strike into the critical swipe. Uses the 'Harp Needle Strike - ...' settings.");

        CriticalStrikeHitsToFill = config.Bind(Crest.Name, "Critical Strike - Hits to fill harp", 7,
            new ConfigDescription("Nail hits on enemies needed to fill the harp.",
                new AcceptableValueRange<int>(1, 50)));

        HarpNeedleStrikeHitsToFill = config.Bind(Crest.Name, "Harp Needle Strike - Hits to fill harp", 7,
            new ConfigDescription("Harp strings needed to fill the harp. Each nail hit on an enemy adds one.",
                new AcceptableValueRange<int>(1, 50)));

        _instance = this;
    }

    internal ConfigEntry<WandererMode> Mode { get; }

    private ConfigEntry<int> CriticalStrikeHitsToFill { get; }

    private ConfigEntry<int> HarpNeedleStrikeHitsToFill { get; }

    private ConfigEntry<int> HitsToFill =>
        Mode.Value == WandererMode.HarpNeedleStrike ? HarpNeedleStrikeHitsToFill : CriticalStrikeHitsToFill;

    protected override bool IsOwnEnabled => Mode.Value != WandererMode.Vanilla;

    internal bool IsHarpNeedleStrike => IsActive && Mode.Value == WandererMode.HarpNeedleStrike;

    internal static CriticalStrikeTweak Instance => _instance;

    /// <summary>
    /// Also true when strings exceed the limit, which can happen if the configured limit is lowered
    /// while strings are stored.
    /// </summary>
    internal bool HarpFull => _strings >= HitsToFill.Value;

    // The harp art orb's fill frames, so a UI tweak can show the progress.
    internal int FillingStage
    {
        // Example with a limit of 7: 3 strings give 3*2/7 = 0, and 4 to 6 strings give 1. An empty
        // or full harp gives -1, which means no fill frame.
        get
        {
            if (_strings == 0 || HarpFull)
            {
                return -1;
            }
            return _strings * 2 / HitsToFill.Value;
        }
    }

    internal override void Apply(HeroController hero)
    {
        // Each Needle Strike passes through these states; the callback is added only once.
        foreach (string name in new[] { "Wanderer Attack", "Do Slash" })
        {
            FsmState state = hero.GetFsm("Nail Arts").GetState(name);
            if (!state.HasAction<CallbackAction>(action => action.Tweak == this))
            {
                state.AddAction(new CallbackAction(this, _ => OnNeedleStrike()));
            }
        }
    }

    /// <summary>
    /// A full harp is emptied as the strike is marked. Otherwise the flag is cleared, so the
    /// previous strike's critical state never carries over.
    /// </summary>
    private void OnNeedleStrike()
    {
        _criticalNeedleStrike = IsActive && HarpFull;
        if (_criticalNeedleStrike)
        {
            _strings = 0;
            DebugLog.Tweak(this, "Critical Strike: Needle Strike is critical");
        }
    }

    internal void AddStrings(int count)
    {
        // Clamped to the limit. Example: 6 strings plus 2 with a limit of 7 gives 7.
        _strings = Mathf.Min(_strings + count, HitsToFill.Value);
        DebugLog.Tweak(this, $"Critical Strike harp {_strings}/{HitsToFill.Value}");
    }

    // Hits from a Needle Strike slash.
    private static bool IsNeedleStrike(HitInstance hit) =>
        hit.Source && hit.Source.GetComponentInParent<HeroExtraNailSlash>();

    // Each nail hit on an enemy that can give Silk adds a harp string.
    [HarmonyPatch(typeof(HeroController), "NailHitEnemy")]
    [HarmonyPostfix]
    private static void CountHit(HeroController __instance, HealthManager enemyHealth, HitInstance hitInstance)
    {
        CriticalStrikeTweak tweak = _instance;
        // No string is added without the charge slash ability, while maggoted, for rage hits,
        // soul-only hits, enemies that give no Silk, Needle Strike hits or once the harp is full.
        if (!tweak.IsActive || !PlayerData.instance.hasChargeSlash || __instance.cState.isMaggoted ||
            hitInstance.RageHit || hitInstance.SilkGeneration == HitSilkGeneration.SoulPointsOnly ||
            enemyHealth.DoNotGiveSilk || IsNeedleStrike(hitInstance) || tweak.HarpFull)
        {
            return;
        }

        tweak._strings++;
        DebugLog.Tweak(tweak, $"Critical Strike harp {tweak._strings}/{tweak.HitsToFill.Value}");
    }

    // While DoDamage runs, the luck roll is kept from giving random critical hits.
    [HarmonyPatch(typeof(DamageEnemies), "DoDamage", typeof(GameObject), typeof(bool))]
    [HarmonyPrefix]
    private static void EnterCritRoll()
    {
        _inCritRoll = true;
    }

    [HarmonyPatch(typeof(DamageEnemies), "DoDamage", typeof(GameObject), typeof(bool))]
    [HarmonyFinalizer]
    private static Exception LeaveCritRoll(Exception __exception)
    {
        // The finalizer clears the flag even if DoDamage throws, so later luck checks are not left
        // suppressed.
        _inCritRoll = false;
        return __exception;
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.IsWandererLucky), MethodType.Getter)]
    [HarmonyPostfix]
    private static void Lucky(ref bool __result)
    {
        if (_instance.IsActive)
        {
            // While active, the vanilla roll is replaced entirely: false inside DoDamage and equal
            // to HarpFull outside it.
            __result = !_inCritRoll && _instance.HarpFull;
        }
    }

    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage))]
    [HarmonyPrefix]
    private static void CriticalNeedleStrike(ref HitInstance hitInstance)
    {
        // Only hits from a Needle Strike slash are flagged. Nail hits stay normal even while the
        // strike is marked critical.
        if (_instance._criticalNeedleStrike && _instance.IsActive && IsNeedleStrike(hitInstance))
        {
            hitInstance.CriticalHit = true;
        }
    }
}
