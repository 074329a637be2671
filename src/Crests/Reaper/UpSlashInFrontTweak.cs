/*
 * Mirrors the Reaper crest's Up-slash along its vertical axis so the hit lands in front of Hornet
 * rather than behind her.
 */
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Reaper;

// Flips the Up-slash scale vertically, so it strikes in front instead of behind.
internal sealed class UpSlashInFrontTweak : Tweak
{
    internal UpSlashInFrontTweak(BepInEx.Configuration.ConfigFile config) :
        base(config, Crests.Crest.Reaper, "Up-slash - In front of Hornet", "The Up-slash hits in front of Hornet instead of behind her. Vanilla: mostly behind.")
    { }

    internal override void Apply(HeroController hero)
    {
        var upSlash = ReaperCrest.GetConfigGroup(hero).UpSlash;

        var scale = Override<Vector3>(upSlash, "scale", () => upSlash.scale, value => upSlash.scale = value);
        // Only y is negated from the vanilla scale; for example (1, 1.2, 1) becomes (1, -1.2, 1).
        scale.Apply(IsEnabled, Vector3.Scale(scale.Vanilla, new Vector3(1f, -1f, 1f)));
    }
}
