/*
 * Replaces the full focus reset on damage with a fixed deduction. A transpiler rewrites the single
 * ResetHunterUpgCrestState call in both HeroController.TakeDamage and DoSpecialDamage into a call
 * to OnHeroDamaged. That method subtracts the configured amount when the tweak is enabled and
 * otherwise does the original reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Hunter;

// Taking damage removes only part of the upgraded Hunter crest's focus ("Focus - Lost per hit").
[HarmonyPatch]
internal sealed class FocusLossTweak : Tweak
{
    /// <summary>
    /// Set by the constructor; while it is null, OnHeroDamaged falls back to the vanilla reset.
    /// </summary>
    private static FocusLossTweak? _instance;

    internal FocusLossTweak(BepInEx.Configuration.ConfigFile config) :
        base(config, Crests.Crest.Hunter, "Focus - Keep some on hit", "Lose only some focus when taking damage with the upgraded Hunter crest. Vanilla: all focus is lost.")
    {
        // Accepts 0 to 18; 0 means a hit costs no focus.
        Amount = config.Bind(Crest.Name, "Focus - Lost per hit", 6,
            new BepInEx.Configuration.ConfigDescription("Focus lost per hit taken, regardless of masks lost or double damage.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 18)));
        _instance = this;
    }

    internal BepInEx.Configuration.ConfigEntry<int> Amount { get; }

    // Both HeroController.TakeDamage and DoSpecialDamage reset the Hunter crest meter.
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(HeroController), "TakeDamage");
        yield return AccessTools.Method(typeof(HeroController), "DoSpecialDamage");
    }

    // Their call to ResetHunterUpgCrestState goes to OnHeroDamaged instead. Throws unless found exactly once.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var reset = AccessTools.Method(typeof(HeroController), "ResetHunterUpgCrestState");
        var replacement = AccessTools.Method(typeof(FocusLossTweak), nameof(OnHeroDamaged));
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(reset))
            {
                // The hero reference already on the stack for the instance call becomes the
                // argument of the static OnHeroDamaged, so a plain call can take its place.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            yield return instruction;
        }
        // Checked only after every instruction has been yielded, so the exception surfaces once
        // Harmony has enumerated the whole method.
        if (replaced != 1)
        {
            throw new InvalidOperationException($"Expected one focus reset in {original.Name}, found {replaced}");
        }
    }

    private static void OnHeroDamaged(HeroController hero)
    {
        if (_instance == null || !_instance.IsEnabled)
        {
            hero.ResetHunterUpgCrestState();
            return;
        }
        // Example: 10 hits minus 6 leaves 4; a second hit clamps 4 minus 6 to 0.
        hero.hunterUpgState.CurrentMeterHits = Math.Max(0, hero.hunterUpgState.CurrentMeterHits - _instance.Amount.Value);
    }
}
