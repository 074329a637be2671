/*
 * SilkStealTimerTweak holds the blink settings and a static Instance, and its Apply adds one
 * SilkStealBlinkDisplay to the hero. Each LateUpdate the display reads those settings. In the last
 * BlinkSeconds of Reaper mode it scales the alpha of every sprite under the reaper mode effect by
 * a cosine wave. At all other times it restores the alphas it recorded and then forgets them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Reaper;

internal sealed class SilkStealTimerTweak : Tweak
{
    internal const float MinAlpha = 0.1f;

    internal SilkStealTimerTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Silk Steal - Blink on Hornet before ending",
            "The glow around Hornet fades in and out during the last seconds of Silk Steal. " +
            "Vanilla: the glow stays until Silk Steal ends.")
    {
        BlinkSeconds = config.Bind(Crest.Name, "Silk Steal - Blink seconds", 3f,
            new ConfigDescription("How many seconds before Silk Steal ends the glow starts blinking.", new AcceptableValueRange<float>(0.5f, 10)));

        BlinkInterval = config.Bind(Crest.Name, "Silk Steal - Blink speed", 0.15f,
            new ConfigDescription("Seconds the glow takes to fade out, and then in, per blink. Lower is faster.", new AcceptableValueRange<float>(0.05f, 1)));

        Instance = this;
    }

    internal static SilkStealTimerTweak Instance { get; private set; }

    internal ConfigEntry<float> BlinkSeconds { get; }
    internal ConfigEntry<float> BlinkInterval { get; }

    internal override void Apply(HeroController hero)
    {
        if (!hero.GetComponent<SilkStealBlinkDisplay>())
            hero.gameObject.AddComponent<SilkStealBlinkDisplay>();
    }
}

internal sealed class SilkStealBlinkDisplay : MonoBehaviour
{
    /// <summary>
    /// This holds the alpha each sprite had when first seen in a blink window, so the wave scales
    /// that value and never an already dimmed one.
    /// </summary>
    private readonly Dictionary<SpriteRenderer, float> _baseAlpha = new();

    private HeroController _hero;

    private void Awake()
    {
        _hero = GetComponent<HeroController>();
    }

    private void LateUpdate()
    {
        var tweak = SilkStealTimerTweak.Instance;
        var effect = _hero.reaperModeEffect;
        var state = _hero.reaperState;
        if (tweak is null || !tweak.IsActive || !effect
            || !state.IsInReaperMode || state.ReaperModeDurationLeft > tweak.BlinkSeconds.Value)
        {
            // Restore runs on every frame outside the window, including when the tweak is turned
            // off mid-blink.
            Restore();
            return;
        }

        // With a 0.15 s interval, 3.0 s left gives a phase of 20π and full alpha, while 2.85 s
        // gives 19π and the 0.1 minimum. Each fade therefore takes one interval.
        var phase = state.ReaperModeDurationLeft / tweak.BlinkInterval.Value * Mathf.PI;
        var blink = Mathf.Lerp(SilkStealTimerTweak.MinAlpha, 1, 0.5f + 0.5f * Mathf.Cos(phase));

        foreach (var sprite in effect.GetComponentsInChildren<SpriteRenderer>())
        {
            if (!_baseAlpha.TryGetValue(sprite, out var baseAlpha))
            {
                baseAlpha = sprite.color.a;
                _baseAlpha[sprite] = baseAlpha;
            }

            var color = sprite.color;
            color.a = baseAlpha * blink;
            sprite.color = color;
        }
    }

    private void Restore()
    {
        if (_baseAlpha.Count == 0)
            return;

        foreach (var (sprite, baseAlpha) in _baseAlpha)
        {
            // Renderers destroyed since they were recorded are skipped.
            if (!sprite)
                continue;

            var color = sprite.color;
            color.a = baseAlpha;
            sprite.color = color;
        }

        // The record is cleared so the next window stores fresh alphas.
        _baseAlpha.Clear();
    }
}
