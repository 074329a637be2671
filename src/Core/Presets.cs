/*
 * The General "Preset" setting. Recommended puts every setting outside General and Debug back to
 * its default; Vanilla switches every tweak off and the Wanderer rework to Vanilla, leaving other
 * values; a setting changed by hand sets the preset back to Custom.
 */
using BepInEx.Configuration;
using RebalancedCrests.Crests;
using RebalancedCrests.Crests.Wanderer;

namespace RebalancedCrests.Core;

internal sealed class Presets
{
    internal enum Preset
    {
        Custom,
        Recommended,
        Vanilla,
    }

    private readonly ConfigFile _config;
    private readonly ConfigEntry<Preset> _preset;
    /// <summary>True while a preset writes its settings, so those writes don't count as by hand.</summary>
    private bool _applying;

    internal Presets(ConfigFile config)
    {
        _config = config;
        _preset = config.Bind("General", "Preset", Preset.Custom,
            "Recommended: every setting back to its default. Vanilla: every tweak off. " +
            "Custom: changing any setting by hand switches to this.");
    }

    internal void Start()
    {
        _config.SettingChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object? sender, SettingChangedEventArgs e)
    {
        if (_applying)
        {
            return;
        }
        _applying = true;
        try
        {
            if (e.ChangedSetting != _preset)
            {
                _preset.Value = Preset.Custom;
            }
            else if (_preset.Value == Preset.Recommended)
            {
                foreach (var (definition, entry) in _config)
                {
                    if (definition.Section is not ("General" or "Debug"))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                    }
                }
            }
            else if (_preset.Value == Preset.Vanilla)
            {
                foreach (ConfigEntry<bool> entry in Tweak.Switches)
                {
                    if (entry.ConfigFile == _config)
                    {
                        entry.Value = false;
                    }
                }
                if (_config.TryGetEntry(Crest.Wanderer.Name, "Rework - Mode", out ConfigEntry<CriticalStrikeTweak.WandererMode> mode))
                {
                    mode.Value = CriticalStrikeTweak.WandererMode.Vanilla;
                }
            }
        }
        finally
        {
            _applying = false;
        }
    }
}
