/*
 * Replaces the Wanderer's multi-hit Needle Strike with a single large swipe, built once as a copy
 * of a normal nail slash. FSM callbacks in the "Nail Arts" machine decide per strike whether the
 * swipe is used. In CriticalStrike mode the swipe is always used; in HarpNeedleStrike mode it is
 * used only when the harp is full. The callbacks also make the swipe the current charge slash and
 * start it. Harmony patches scale the swipe's damage, ration Silk from multi-hit and swipe hits,
 * add harp strings for multi-hit strikes and serve the charged clip directly while the swipe is
 * used.
 */
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Wanderer;

/// <summary>
/// The single swipe Needle Strike, shared by the two Wanderer reworks.
/// </summary>
[HarmonyPatch]
internal sealed class SingleSwipeNeedleStrikeTweak : Tweak
{
    // Animation of the charged slash.
    private const string ChargedClip = "Slash_Charged";

    // Nail damage multiplier of the swipe.
    private const float NeedleStrikeDamage = 2.8f;

    private static SingleSwipeNeedleStrikeTweak _instance;

    /// <summary>
    /// Holder object for the swipe copy. The slash object is its child, which IsSwipeHit relies on.
    /// </summary>
    private GameObject _swipe;
    private NailSlash _swipeSlash;
    /// <summary>
    /// The Wanderer config group's charge slash, compared against hit sources to recognise
    /// multi-hit Needle Strike hits.
    /// </summary>
    private GameObject _flurry;
    /// <summary>
    /// Decision made in "Get Charge Slash" for the current strike. Several patches read it until
    /// the next strike replaces it.
    /// </summary>
    private bool _useSwipe;
    /// <summary>
    /// Counts this strike's multi-hit hits that reach SilkGain. Reset in "Wanderer Attack".
    /// </summary>
    private int _flurryHits;
    private bool _flurryCharged;
    /// <summary>
    /// Limits swipe Silk to one hit per swipe. Cleared in "Do Slash".
    /// </summary>
    private bool _swipeSilkGiven;

    internal SingleSwipeNeedleStrikeTweak(ConfigFile config) : base(Crest.Wanderer)
    {
        CriticalStrikeDamage = BindDamage(config, "Critical Strike");
        CriticalStrikeSize = BindSize(config, "Critical Strike");
        HarpDamage = BindDamage(config, "Harp Needle Strike");
        HarpSize = BindSize(config, "Harp Needle Strike");

        FlurrySilkEvery = config.Bind(Crest.Name, "Harp Needle Strike - Silk every Nth hit", 2,
            new ConfigDescription(
                "Every Nth hit of the multi-hit Needle Strike gives Silk (1 = every hit). Vanilla: only the first hit per enemy.",
                new AcceptableValueRange<int>(1, 5)));

        FlurryHarpStrings = config.Bind(Crest.Name, "Harp Needle Strike - Harp charge per strike", 2,
            new ConfigDescription("Harp strings added by a multi-hit Needle Strike that hits an enemy.",
                new AcceptableValueRange<int>(0, 50)));

        SwipeGivesSilk = config.Bind(Crest.Name, "Harp Needle Strike - Swipe gives 1 Silk", true,
            "The full-harp swipe gives 1 Silk when it hits. Off: it gives none.");

        _instance = this;
    }

    private ConfigEntry<float> CriticalStrikeDamage { get; }
    private ConfigEntry<float> CriticalStrikeSize { get; }
    private ConfigEntry<float> HarpDamage { get; }
    private ConfigEntry<float> HarpSize { get; }
    private ConfigEntry<int> FlurrySilkEvery { get; }
    private ConfigEntry<int> FlurryHarpStrings { get; }
    private ConfigEntry<bool> SwipeGivesSilk { get; }

    private static CriticalStrikeTweak Harp => CriticalStrikeTweak.Instance;

    /// <summary>
    /// Follows the harp tweak's enabled state, so both reworks switch on and off together.
    /// </summary>
    protected override bool IsOwnEnabled => Harp.IsEnabled;

    /// <summary>
    /// Each mode has its own damage and size settings.
    /// </summary>
    private float DamageMultiplier => (Harp.IsHarpNeedleStrike ? HarpDamage : CriticalStrikeDamage).Value;
    private float SizeMultiplier => (Harp.IsHarpNeedleStrike ? HarpSize : CriticalStrikeSize).Value;

    private static ConfigEntry<float> BindDamage(ConfigFile config, string mode)
    {
        return config.Bind(Crest.Wanderer.Name, $"{mode} - Swipe damage multiplier", 1f,
            new ConfigDescription("Damage multiplier of the single swipe. 1 = same damage as Hunter's Needle Strike.",
                new AcceptableValueRange<float>(0.5f, 3f)));
    }

    private static ConfigEntry<float> BindSize(ConfigFile config, string mode)
    {
        return config.Bind(Crest.Wanderer.Name, $"{mode} - Swipe size multiplier", 1.5f,
            new ConfigDescription("Size of the single swipe compared to Hunter's normal slash.",
                new AcceptableValueRange<float>(1f, 3f)));
    }

    internal override void Apply(HeroController hero)
    {
        // Unity's null check also recreates the swipe if the object was destroyed.
        if (!_swipe)
        {
            CreateSwipe(hero);
        }
        // Refreshed on every Apply, before the guard below.
        _flurry = WandererCrest.GetConfigGroup(hero).ChargeSlash;

        // While the swipe is used, the Wanderer crest check in Antic Type is
        // switched off.
        PlayMakerFSM nail = hero.GetFsm("Nail Arts");
        FsmState antic = nail.GetState("Antic Type");
        // The Antic Type callback marks that all callbacks were added, so later Apply calls add
        // none again.
        if (antic.HasAction<CallbackAction>(action => action.Tweak == this))
        {
            return;
        }
        var wandererCheck = antic.GetAction<CheckIfCrestEquipped>(check =>
            check.Crest.Value == GlobalSettings.Gameplay.WandererCrest);
        // Inserted before the first action so the crest check is switched before it runs. The
        // check stays enabled unless the last decision chose the swipe.
        antic.InsertActionBefore(antic.Actions[0], new CallbackAction(this,
            _ => { wandererCheck.Enabled = !_useSwipe; }));

        FsmGameObject currentChargeSlash = nail.FsmVariables.GetFsmGameObject("Current Charge Slash");

        // Decides whether this Needle Strike is the swipe and makes it the
        // current charge slash.
        nail.GetState("Get Charge Slash").AddAction(new CallbackAction(this,
            _ =>
            {
                // Example: in HarpNeedleStrike mode with 5 of 7 strings, the multi-hit strike is
                // kept. At 7 of 7, the swipe is used.
                _useSwipe = IsActive && (!Harp.IsHarpNeedleStrike || Harp.HarpFull);
                if (_useSwipe)
                {
                    // The scale is set on every strike, so size setting changes apply on the next
                    // swipe.
                    _swipe.transform.localScale = Vector3.one * SizeMultiplier;
                    currentChargeSlash.Value = _swipe;
                    DebugLog.Tweak(this, "Needle Strike: single swipe");
                }
            }));

        // Starts the swipe.
        nail.GetState("Do Slash").AddAction(new CallbackAction(this,
            _ =>
            {
                // Also checks the current slash, so the swipe is only started when it really is
                // the charge slash.
                if (_useSwipe && currentChargeSlash.Value == _swipe)
                {
                    _swipeSilkGiven = false;
                    _swipeSlash.StartSlash();
                }
            }));

        // Resets the per-strike tracking of the multi-hit Needle Strike.
        nail.GetState("Wanderer Attack").AddAction(new CallbackAction(this,
            _ =>
            {
                _flurryHits = 0;
                _flurryCharged = false;
            }));
    }

    // A copy of the first config's normal slash, without its recoil, used as
    // the single swipe.
    private void CreateSwipe(HeroController hero)
    {
        GameObject template = hero.configs[0].NormalSlashObject;
        _swipe = new GameObject("Wanderer Swipe");
        _swipe.SetActive(false);
        // Mounted beside the template's parent, at that parent's local position, so the swipe sits
        // where the normal slash's container is.
        _swipe.transform.SetParent(template.transform.parent.parent, worldPositionStays: false);
        _swipe.transform.localPosition = template.transform.parent.localPosition;

        // Instantiated under the inactive holder. The holder stays inactive until the FSM uses it
        // as the charge slash.
        GameObject slashObject = Object.Instantiate(template, _swipe.transform, false);
        slashObject.name = template.name;
        slashObject.SetActive(true);

        // DestroyImmediate removes the recoil components right away, before the NailSlash is
        // configured below.
        foreach (var recoil in slashObject.GetComponents<NailSlashRecoil>())
        {
            Object.DestroyImmediate(recoil);
        }

        _swipeSlash = slashObject.GetComponent<NailSlash>();
        _swipeSlash.dontAddRecoiler = true;
        _swipeSlash.setSlashComponent = false;

        DamageEnemies damage = slashObject.GetComponent<DamageEnemies>();
        damage.attackType = AttackTypes.Nail;
        // Base Needle Strike multiplier. ScaleDamage multiplies the resulting damage again by the
        // configured swipe multiplier.
        damage.nailDamageMultiplier = NeedleStrikeDamage;

        // Marks the swipe as a Needle Strike.
        HeroExtraNailSlash extra = _swipe.AddComponent<HeroExtraNailSlash>();
        // Empty tint arrays, so the component has nothing to tint on the swipe.
        extra.tintSprites = new SpriteRenderer[0];
        extra.tintTk2dSprites = new tk2dSprite[0];
    }

    private bool IsSwipeHit(HitInstance hit) =>
        _swipe && hit.Source && hit.Source.transform.IsChildOf(_swipe.transform);

    /// <summary>
    /// False while the swipe is in use, so hits are never counted for both kinds.
    /// </summary>
    private bool IsFlurryHit(HitInstance hit) =>
        !_useSwipe && _flurry && hit.Source == _flurry;

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.SilkGain), new[] { typeof(HitInstance) })]
    [HarmonyPrefix]
    private static void HarpNeedleStrikeSilk(ref HitInstance hitInstance)
    {
        // Only acts in HarpNeedleStrike mode. Other hits keep their Silk setting.
        SingleSwipeNeedleStrikeTweak tweak = _instance;
        if (!Harp.IsHarpNeedleStrike)
        {
            return;
        }

        bool giveSilk;
        if (tweak.IsFlurryHit(hitInstance))
        {
            // Post-increment counts from zero. With every 2nd hit, hits 0 and 2 give Silk and hits
            // 1 and 3 give soul only.
            giveSilk = tweak._flurryHits++ % tweak.FlurrySilkEvery.Value == 0;
        }
        else if (tweak.IsSwipeHit(hitInstance))
        {
            // Only the first swipe hit that reaches here gives Silk, and none when the setting is
            // off.
            giveSilk = tweak.SwipeGivesSilk.Value && !tweak._swipeSilkGiven;
            tweak._swipeSilkGiven |= giveSilk;
        }
        else
        {
            return;
        }

        hitInstance.SilkGeneration = giveSilk
            ? HitSilkGeneration.Hitbox
            : HitSilkGeneration.SoulPointsOnly;
    }

    [HarmonyPatch(typeof(HeroController), "NailHitEnemy")]
    [HarmonyPostfix]
    private static void FlurryChargesHarp(HealthManager enemyHealth, HitInstance hitInstance)
    {
        SingleSwipeNeedleStrikeTweak tweak = _instance;
        // Adds the configured strings once per strike, on its first hit on an enemy that gives
        // Silk.
        if (Harp.IsHarpNeedleStrike && !tweak._flurryCharged && !enemyHealth.DoNotGiveSilk && tweak.IsFlurryHit(hitInstance))
        {
            tweak._flurryCharged = true;
            Harp.AddStrings(tweak.FlurryHarpStrings.Value);
        }
    }

    // While the swipe is used, the charged slash clip is taken straight from the animator.
    [HarmonyPatch(typeof(HeroAnimationController), nameof(HeroAnimationController.GetClip))]
    [HarmonyPrefix]
    private static bool BaseChargedClip(
        HeroAnimationController __instance, string clipName, ref tk2dSpriteAnimationClip __result)
    {
        // Returning true runs the original GetClip for every other clip and whenever the swipe is
        // not in use.
        if (clipName != ChargedClip || !_instance.IsActive || !_instance._useSwipe)
        {
            return true;
        }
        __result = __instance.animator.GetClipByName(clipName);
        return false;
    }

    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage))]
    [HarmonyPrefix]
    private static void ScaleDamage(ref HitInstance hitInstance)
    {
        if (_instance.IsActive && _instance.IsSwipeHit(hitInstance))
        {
            // Example: 20 damage with a multiplier of 1.2 becomes 24, rounded to the nearest
            // integer.
            hitInstance.DamageDealt = Mathf.RoundToInt(hitInstance.DamageDealt * _instance.DamageMultiplier);
        }
    }
}
