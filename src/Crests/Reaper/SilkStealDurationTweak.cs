/*
 * A Harmony postfix on BindCompleted sets the Reaper mode time left to the configured seconds when
 * the tweak is active and the bind left the hero in Reaper mode. As a postfix it writes after
 * BindCompleted's own code, so its value is the one kept. Harvest Bind's call to BindCompleted
 * gets the same duration.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Reaper;

[HarmonyPatch]
internal sealed class SilkStealDurationTweak : Tweak
{
    private static SilkStealDurationTweak _instance;

    internal SilkStealDurationTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Silk Steal - Custom duration",
            "Silk Steal lasts 'Silk Steal - Duration seconds'. Vanilla: 10 seconds.")
    {
        Seconds = config.Bind(Crest.Name, "Silk Steal - Duration seconds", 10f,
            new ConfigDescription("How long Silk Steal lasts. Vanilla: 10 seconds.", new AcceptableValueRange<float>(1, 30)));

        _instance = this;
    }

    private ConfigEntry<float> Seconds { get; }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.BindCompleted))]
    [HarmonyPostfix]
    private static void SetDuration(HeroController __instance)
    {
        if (_instance.IsActive && __instance.reaperState.IsInReaperMode)
        {
            __instance.reaperState.ReaperModeDurationLeft = _instance.Seconds.Value;
            DebugLog.Tweak(_instance, $"Silk Steal lasts {_instance.Seconds.Value} s");
        }
    }
}
