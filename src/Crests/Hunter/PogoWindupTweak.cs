/*
 * Overrides the Hunter config's downspikeAnticTime with a windup chosen by the user, so the
 * Down-slash can hit sooner than vanilla.
 */
using RebalancedCrests.Core;
using Silksong.ModMenu.Elements;

namespace RebalancedCrests.Crests.Hunter;

// Down-slash will now have a configurable delay before it hits. Vanilla is 0.1 seconds.
internal sealed class PogoWindupTweak : Tweak
{
    /// <summary>
    /// A setting separate from the on/off switch; it holds the windup written when the tweak
    /// applies.
    /// </summary>
    private readonly BepInEx.Configuration.ConfigEntry<float> _windupSeconds;

    internal PogoWindupTweak(BepInEx.Configuration.ConfigFile config) :
        base(config, Crests.Crest.Hunter, "Down-slash - Shorter windup", "Change the windup of the Down-slash (pogo) before it can hit. Vanilla: 0.1 seconds.")
    {
        // Defaults to 0 and accepts 0 to 0.5 seconds, so the maximum is five times the vanilla
        // 0.1.
        _windupSeconds = config.Bind(Crest.Name, "Down-slash - Windup seconds", 0f,
            new BepInEx.Configuration.ConfigDescription("Windup of the Down-slash in seconds. 0 = it hits the moment you press attack.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.5f)));
    }

    internal override void Apply(HeroController hero)
    {
        var config = HunterCrest.GetConfig(hero);

        var windup = Override(config, "downspikeAnticTime",
            () => config.downspikeAnticTime,
            value => config.downspikeAnticTime = value);
        // The setting is read each time Apply runs, so a changed value reaches the game only on
        // the next Apply.
        windup.Apply(IsEnabled, _windupSeconds.Value);
    }
}
