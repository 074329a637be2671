/*
 * Stops the Needle Strike from pushing Hornet back by overriding chargeSlashRecoils on the Hunter
 * config with false.
 */
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Hunter;

// Turns off chargeSlashRecoils, so Hornet is not pushed backwards during the Needle Strike.
internal sealed class NeedleStrikePushbackTweak : Tweak
{
    internal NeedleStrikePushbackTweak(BepInEx.Configuration.ConfigFile config) :
        base(config, Crests.Crest.Hunter, "Needle Strike - No pushback", "Hornet is no longer pushed backwards during the Needle Strike. Vanilla: pushed back.")
    { }

    internal override void Apply(HeroController hero)
    {
        var config = HunterCrest.GetConfig(hero);

        // The getter and setter lambdas let Override read and write the field on this particular
        // config object.
        var pushback = Override(config, "chargeSlashRecoils",
            () => config.chargeSlashRecoils,
            value => config.chargeSlashRecoils = value);
        pushback.Apply(IsEnabled, false);
    }
}
