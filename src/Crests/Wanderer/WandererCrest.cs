/*
 * Returns the hero's config group whose Config is the Wanderer crest's hero config. First throws
 * when no group matches.
 */
using System.Linq;
using UnityEngine;

namespace RebalancedCrests.Crests.Wanderer;

internal static class WandererCrest
{
    internal static HeroController.ConfigGroup GetConfigGroup(HeroController hero)
    {
        HeroControllerConfig config = GlobalSettings.Gameplay.WandererCrest.HeroConfig;
        return hero.configs.First(group => group.Config == config);
    }
}
