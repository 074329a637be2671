/*
 * Apply scales the transform of the Reaper config group's charge slash by passing IsEnabled and a
 * target scale to an Override on localScale.
 */
using BepInEx.Configuration;
using RebalancedCrests.Core;
using UnityEngine;

// Making the charge slash's GameObject larger enlarges the Needle Strike.

namespace RebalancedCrests.Crests.Reaper;

internal sealed class NeedleStrikeRangeTweak : Tweak
{
    private readonly ConfigEntry<float> _scale;

    internal NeedleStrikeRangeTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Needle Strike - Bigger",
            "Make the Needle Strike bigger so it reaches further.")
    {
        _scale = config.Bind(Crest.Name, "Needle Strike - Size multiplier", 1.25f,
            new ConfigDescription("Size multiplier of the Needle Strike. Vanilla: 1.", new AcceptableValueRange<float>(1, 2)));
    }

    internal override void Apply(HeroController hero)
    {
        var strike = ReaperCrest.GetConfigGroup(hero).ChargeSlash.transform;

        var scale = Override(strike, "localScale", () => strike.localScale,
                             value => strike.localScale = value);
        // The target multiplies the override's Vanilla value rather than the live localScale. For
        // example, a vanilla (1, 1, 1) with the default 1.25 gives (1.25, 1.25, 1.25).
        scale.Apply(IsEnabled, scale.Vanilla * _scale.Value);
    }
}
