/*
 * A Harmony transpiler reroutes the one ResetReaperCrestState call inside
 * HeroController.TakeDamage to OnHeroDamaged, which still performs the reset unless this tweak is
 * active. The patch stays in the method either way. The constructor stores the instance in a
 * static field so that the static redirect can read IsActive at run time.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Reaper;

[HarmonyPatch]
internal sealed class BindEffectDurationTweak : Tweak
{
    private static BindEffectDurationTweak _instance;

    internal BindEffectDurationTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Silk Steal - Kept on damage",
            "Taking damage no longer ends Silk Steal (Reaper's bind effect). It always lasts its full duration. " +
            "Vanilla: taking damage ends it.")
    {
        _instance = this;
    }

    // HeroController.TakeDamage calling ResetReaperCrestState.
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeDamage))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> KeepOnDamage(IEnumerable<CodeInstruction> instructions)
    {
        var reset = AccessTools.Method(typeof(HeroController), nameof(HeroController.ResetReaperCrestState));
        var replacement = AccessTools.Method(typeof(BindEffectDurationTweak), nameof(OnHeroDamaged));

        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(reset))
            {
                // The static replacement takes the HeroController that the instance call had on
                // the stack as its only argument, so a plain call leaves the stack unchanged.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }

            yield return instruction;
        }

        // This runs after the last instruction is yielded. Zero or several matches throw rather
        // than patch an unexpected method body.
        if (replaced != 1)
            throw new InvalidOperationException($"Expected one Silk Steal reset in TakeDamage, found {replaced}");
    }

    private static void OnHeroDamaged(HeroController hero)
    {
        // Keep Silk Steal on damage only while the tweak is on.
        if (_instance is null || !_instance.IsActive)
            hero.ResetReaperCrestState();
    }
}
