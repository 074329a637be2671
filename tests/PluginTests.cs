using System.Linq;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Plugin;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class PluginTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void AwakeBindsSettingsPatchesAndLogs()
    {
        Assert.True(Game.Setting<bool>("General", "Enabled").Value);
        Assert.Contains("Patched HeroController.TakeDamage", Game.Log);
        Assert.Contains("Patched HeroController.Start", Game.Log);
        Assert.Contains("] loaded", Game.Log);
    }

    [Fact]
    public void MenuHasOneChoicePerSetting()
    {
        var screen = ((IModMenuCustomMenu)Game.Plugin).BuildCustomMenu();

        Assert.Equal(Game.Config.Count(), screen.Elements.OfType<SelectableElement>().Count());
    }
}
