/*
 * Gives the Hunter tweaks one place to fetch the hero config they override.
 */
using RebalancedCrests.Core;

namespace RebalancedCrests.Crests.Hunter;

// Hunter crest's hero config: the first entry of HeroController.configs.
internal static class HunterCrest
{
    internal static HeroControllerConfig GetConfig(HeroController hero) => hero.configs[0].Config;
}
