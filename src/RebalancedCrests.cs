/*
 * Sets up the mod on load by binding settings, building the list of tweaks, starting presets and
 * installing every Harmony patch in this assembly. The list holds one movement-after-attack tweak
 * for each crest in Crest.All, plus a fixed set of crest-specific tweaks. Each time the hero
 * starts, and on any setting change, every tweak in the list is applied to the hero in
 * registration order. The same config also feeds the mod menu screen.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;
using RebalancedCrests.Crests;
using RebalancedCrests.Crests.Beast;
using RebalancedCrests.Crests.Hunter;
using RebalancedCrests.Crests.Reaper;
using RebalancedCrests.Crests.Shared;
using RebalancedCrests.Crests.Wanderer;
using RebalancedCrests.Diagnostics;
using Silksong.ModMenu.Plugin;
using Silksong.ModMenu.Screens;
using UnityEngine;

namespace RebalancedCrests;

[BepInPlugin("com.alrovio.rebalancedcrests", "Rebalanced Crests", "2.0.2")]
[BepInDependency("org.silksong-modding.modmenu")]
public class RebalancedCrests : BaseUnityPlugin, IModMenuCustomMenu
{
    /// <summary>
    /// Filled once in Awake and walked in insertion order by ApplyTweaks, so a later tweak acts
    /// after an earlier one on the same hero.
    /// </summary>
    private readonly List<Tweak> _tweaks = [];

    private void Awake()
    {
        Tweak.BindGeneral(Config);
        Presets presets = new(Config);

        foreach (Crest crest in Crest.All)
        {
            _tweaks.Add(new MovementAfterAttackTweak(Config, crest));
        }

        _tweaks.Add(new PogoWindupTweak(Config));
        // The same sprint-slash tweak type is reused for three crests, each with its own duration,
        // integer argument (-1 here, 2 for Wanderer) and list of names to target.
        _tweaks.Add(new SprintSlashWindupTweak(Config, Crest.Hunter, 0.1667f, -1,
            ["Attack Antic"]));
        _tweaks.Add(new NeedleStrikePushbackTweak(Config));
        _tweaks.Add(new FocusLossTweak(Config));

        _tweaks.Add(new UpSlashInFrontTweak(Config));

        _tweaks.Add(new SprintSlashWindupTweak(Config, Crest.Reaper, 0.125f, -1,
            ["Reaper Antic"]));

        _tweaks.Add(new NeedleStrikeRangeTweak(Config));
        _tweaks.Add(new DownSlashTweak(Config));
        _tweaks.Add(new FixedSilkBundlesTweak(Config));
        _tweaks.Add(new NeedleStrikeSilkBundlesTweak(Config));
        _tweaks.Add(new BindEffectDurationTweak(Config));
        _tweaks.Add(new SilkStealDurationTweak(Config));
        _tweaks.Add(new SilkStealTimerTweak(Config));
        _tweaks.Add(new HarvestBindTweak(Config));

        _tweaks.Add(new UpSkillSlotTweak(Config));

        _tweaks.Add(new SprintSlashWindupTweak(Config, Crest.Wanderer, 0.1111f, 2,
            ["Wanderer Nml", "Wanderer Alt"]));

        _tweaks.Add(new CriticalStrikeTweak(Config));
        _tweaks.Add(new SingleSwipeNeedleStrikeTweak(Config));

        _tweaks.Add(new ExtraBlueSlotTweak(Config));

        DebugLog.Init(Config, Logger);
        CrestDump.Init(Config, Logger);

        presets.Start();
        HeroEvents.HeroStarted += ApplyTweaks;

        // A change to any entry reapplies all tweaks. UnsafeInstance may be null, in which case
        // ApplyTweaks returns without doing anything.
        Config.SettingChanged += (_, _) =>
        {
            ApplyTweaks(HeroController.UnsafeInstance);
        };

        Harmony harmony = new(Info.Metadata.GUID);
        // Patches every Harmony-annotated class in the assembly under the plugin GUID, then logs
        // each patched method.
        harmony.PatchAll(typeof(RebalancedCrests).Assembly);
        foreach (System.Reflection.MethodBase patched in harmony.GetPatchedMethods())
        {
            Logger.LogInfo($"Patched {patched.DeclaringType?.Name}.{patched.Name}");
        }

        Logger.LogInfo("loaded");
    }

    public AbstractMenuScreen BuildCustomMenu()
    {
        // Reuses the SettingResetKey component on this object if one exists, so repeated menu
        // builds don't add duplicate components.
        return new ModMenuConfigFactory(
            gameObject.GetComponent<SettingResetKey>() ?? gameObject.AddComponent<SettingResetKey>()
        ).BuildMenu(Info.Metadata.Name, Config);
    }

    private void ApplyTweaks(HeroController hero)
    {
        if (hero == null)
        {
            return;
        }

        foreach (Tweak tweak in _tweaks)
        {
            tweak.Apply(hero);
        }
    }
}
