using System.Linq;

// The config group whose hero configuration is the Reaper crest's.

namespace RebalancedCrests.Crests.Reaper;

internal static class ReaperCrest
{
    internal static HeroController.ConfigGroup GetConfigGroup(HeroController hero)
    {
        var config = GlobalSettings.Gameplay.ReaperCrest.HeroConfig;
        return hero.configs.First(group => group.Config == config);
    }
}
