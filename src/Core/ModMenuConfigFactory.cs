/*
 * Builds the mod menu screen from the ConfigFile: one choice per setting, by section in bind order.
 * Bools choose on or off, enums their names, ints with a range step by one and floats with a range
 * on FloatStepChoiceModel's grid. Each choice starts at its setting's value, writes the setting when
 * moved and follows it when it changes elsewhere; selecting one points the reset key at it.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Models;
using Silksong.ModMenu.Screens;

namespace RebalancedCrests.Core;

internal sealed class ModMenuConfigFactory(SettingResetKey resetKey)
{
    private const int MaxFloatSteps = 20;

    internal AbstractMenuScreen BuildMenu(string title, ConfigFile config)
    {
        var screen = new SimpleMenuScreen(title);
        foreach (var section in config.Select(pair => pair.Value).GroupBy(entry => entry.Definition.Section))
        {
            screen.Add(new TextLabel(section.Key));
            foreach (ConfigEntryBase entry in section)
            {
                MenuElement? element = entry switch
                {
                    ConfigEntry<bool> => Choice(config, entry, new ListChoiceModel<bool>([false, true], on => on ? "On" : "Off")),
                    { SettingType.IsEnum: true } => Choice(config, entry,
                        new ListChoiceModel<object>(Enum.GetValues(entry.SettingType).Cast<object>().ToList())),
                    { Description.AcceptableValues: AcceptableValueRange<int> range } =>
                        Choice(config, entry, new IntChoiceModel(range.MinValue, range.MaxValue)),
                    { Description.AcceptableValues: AcceptableValueRange<float> range } =>
                        Choice(config, entry, new FloatStepChoiceModel(range.MinValue, range.MaxValue, MaxFloatSteps)),
                    _ => null,
                };
                if (element != null)
                {
                    screen.Add(element);
                }
            }
        }
        return screen;
    }

    private ChoiceElement<T> Choice<T>(ConfigFile config, ConfigEntryBase entry, IChoiceModel<T> model)
    {
        model.SetValue((T)entry.BoxedValue);
        model.OnValueChanged += value => entry.BoxedValue = value!;
        config.SettingChanged += (_, e) =>
        {
            if (e.ChangedSetting == entry)
            {
                model.SetValue((T)entry.BoxedValue);
            }
        };
        var element = new ChoiceElement<T>(entry.Definition.Key, model, entry.Description.Description);
        element.OnSelected += () => resetKey.Selected = entry;
        return element;
    }
}
