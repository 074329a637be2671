/*
 * Checks the plug-in's wiring from the outside. It confirms that loading binds settings and logs
 * its patches, and that crest tweaks reach a started hero's config and are reverted when the
 * General switch goes off. It also checks that the custom mod menu offers one selectable element
 * per setting, that the menu writes its settings, and that presets drive the others. Every test
 * reads and writes settings through Game.Setting, so section and key strings must match the config
 * exactly. GameTest resets all settings to their defaults before each test.
 */
using System.Linq;
using RebalancedCrests.Core;
using RebalancedCrests.Crests.Wanderer;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Plugin;
using Silksong.ModMenu.Screens;
using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class PluginTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void AwakeBindsSettingsPatchesAndLogs()
    {
        Assert.True(Game.Setting<bool>("General", "Enabled").Value);
        // The log is read from LogOutput.log under the temporary root TestGame sets, so these
        // asserts rely on the exact log text.
        Assert.Contains("Patched HeroController.TakeDamage", Game.Log);
        Assert.Contains("Patched HeroController.Start", Game.Log);
        Assert.Contains("] loaded", Game.Log);
    }

    [Fact]
    public void TweaksApplyOnHeroStartAndSettingChangeAndTheGeneralSwitchTurnsAllOff()
    {
        // The config is kept as a reference, so later asserts see tweaks applied after the hero
        // started without restarting it.
        var config = Game.StartHero("Hunter").configs[0].Config;
        Assert.Equal(0f, config.downspikeAnticTime);
        Assert.False(config.chargeSlashRecoils);

        Game.Setting<float>("Hunter", "Down-slash - Windup seconds").Value = 0.3f;
        Assert.Equal(0.3f, config.downspikeAnticTime);

        var general = Game.Setting<bool>("General", "Enabled");
        general.Value = false;
        // With General off the game's values come back (0.1 windup, recoils on) even though the
        // Hunter setting still holds 0.3; turning General on reapplies 0.3.
        Assert.Equal(0.1f, config.downspikeAnticTime);
        Assert.True(config.chargeSlashRecoils);

        general.Value = true;
        Assert.Equal(0.3f, config.downspikeAnticTime);
    }

    [Fact]
    public void MenuHasOneChoicePerSetting()
    {
        var screen = ((IModMenuCustomMenu)Game.Plugin).BuildCustomMenu();

        // The counts must match, so a setting with no menu choice, or an extra selectable element,
        // fails here.
        Assert.Equal(Game.Config.Count(), screen.Elements.OfType<SelectableElement>().Count());
    }

    [Fact]
    public void MenuChoicesWriteTheirSettingAndTheResetKeyRestoresTheSelectedOne()
    {
        var screen = ((IModMenuCustomMenu)Game.Plugin).BuildCustomMenu();
        var windup = Choice<float>(screen, "Down-slash - Windup seconds");
        var focus = Choice<int>(screen, "Focus - Lost per hit");

        // From the defaults, MoveRight takes the windup from 0 to 0.05 and MoveLeft takes focus
        // from 6 to 5, and each move writes through to its setting at once.
        windup.Model.MoveRight();
        focus.Model.MoveLeft();
        Assert.Equal(0.05f, Game.Setting<float>("Hunter", "Down-slash - Windup seconds").Value);
        Assert.Equal(5, Game.Setting<int>("Hunter", "Focus - Lost per hit").Value);

        // With a hero running at time scale 1 the Backspace press leaves focus at 5. At time scale
        // 0 it restores the selected choice's default 6 and updates the choice model, while the
        // unselected windup keeps 0.05.
        focus.Select();
        Game.StartHero("Hunter");
        Input.PressKey(KeyCode.Backspace);
        EngineLoop.RunFrame();
        Assert.Equal(5, Game.Setting<int>("Hunter", "Focus - Lost per hit").Value);

        Time.timeScale = 0f;
        Input.PressKey(KeyCode.Backspace);
        EngineLoop.RunFrame();
        // Time scale is put back before the asserts, so a failing assert cannot leave later tests
        // paused.
        Time.timeScale = 1f;
        Assert.Equal(6, Game.Setting<int>("Hunter", "Focus - Lost per hit").Value);
        Assert.Equal(6, focus.Model.GetValue());
        Assert.Equal(0.05f, windup.Model.GetValue());
    }

    [Fact]
    public void PresetsSetTheirValuesAndAChangeByHandGoesBackToCustom()
    {
        var preset = Game.Setting<Presets.Preset>("General", "Preset");
        var windupOn = Game.Setting<bool>("Hunter", "Down-slash - Shorter windup");
        var windup = Game.Setting<float>("Hunter", "Down-slash - Windup seconds");
        var mode = Game.Setting<CriticalStrikeTweak.WandererMode>("Wanderer", "Rework - Mode");
        var log = Game.Setting<bool>("Debug", "Log tweaks");
        // These are set by hand first, so the presets can be seen to leave them. Vanilla keeps
        // windup seconds at 0.3, and Recommended sets windup to 0 but leaves the Debug log switch
        // on.
        windup.Value = 0.3f;
        log.Value = true;

        preset.Value = Presets.Preset.Vanilla;
        Assert.False(windupOn.Value);
        Assert.False(Game.Setting<bool>("Witch", "Attacking - Allow dash, glide and double jump").Value);
        Assert.Equal(CriticalStrikeTweak.WandererMode.Vanilla, mode.Value);
        Assert.Equal(0.3f, windup.Value);

        preset.Value = Presets.Preset.Recommended;
        Assert.True(windupOn.Value);
        Assert.Equal(0f, windup.Value);
        Assert.Equal(CriticalStrikeTweak.WandererMode.CriticalStrike, mode.Value);
        Assert.True(log.Value);

        // Any hand edit after a preset flips the preset setting to Custom.
        windup.Value = 0.2f;
        Assert.Equal(Presets.Preset.Custom, preset.Value);
    }

    /// <summary>
    /// Finds a menu choice by its label, which is the setting key; Single throws if no choice has
    /// that label or more than one does.
    /// </summary>
    private static ChoiceElement<T> Choice<T>(AbstractMenuScreen screen, string key) =>
        screen.Elements.OfType<ChoiceElement<T>>().Single(element => element.Label.ToString() == key);
}
