/*
 * Base of every tweak: binds the tweak's on/off setting under its crest's section, tells whether
 * the tweak is enabled (the General switch and its own setting) and active (enabled with its crest
 * equipped), and overrides game values so that a switched-off tweak puts back the vanilla value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RebalancedCrests.Crests;

namespace RebalancedCrests.Core;

internal abstract class Tweak
{
    /// <summary>
    /// Vanilla values by owner and name, taken the first time each is overridden, so re-applying
    /// never takes an overridden value for vanilla.
    /// </summary>
    private static readonly Dictionary<(object Owner, string Name), object?> Vanillas = new();
    private static ConfigEntry<bool>? _general;

    private readonly ConfigEntry<bool>? _enabled;

    protected Tweak(ConfigFile config, Crest crest, string name, string description) : this(crest)
    {
        _enabled = config.Bind(crest.Name, name, true, description);
        Switches.Add(_enabled);
    }

    protected Tweak(Crest crest)
    {
        Crest = crest;
    }

    /// <summary>Every tweak's on/off setting, for the Vanilla preset.</summary>
    internal static List<ConfigEntry<bool>> Switches { get; } = [];

    internal Crest Crest { get; }

    protected virtual bool IsOwnEnabled => _enabled?.Value ?? true;

    internal bool IsEnabled => (_general?.Value ?? true) && IsOwnEnabled;

    internal bool IsActive => IsEnabled && Crest.IsEquipped;

    internal static void BindGeneral(ConfigFile config)
    {
        _general = config.Bind("General", "Enabled", true,
            "Switch every tweak on or off. Off: the game plays as vanilla.");
    }

    internal virtual void Apply(HeroController hero)
    {
    }

    protected OverriddenValue<T> Override<T>(object owner, string name, Func<T> get, Action<T> set)
    {
        if (!Vanillas.TryGetValue((owner, name), out object? vanilla))
        {
            Vanillas[(owner, name)] = vanilla = get();
        }
        return new OverriddenValue<T>((T)vanilla!, set);
    }

    internal sealed class OverriddenValue<T>(T vanilla, Action<T> set)
    {
        internal T Vanilla { get; } = vanilla;

        /// <summary>Sets the value while enabled and puts back Vanilla while not.</summary>
        internal void Apply(bool enabled, T value) => set(enabled ? value : Vanilla);
    }
}
