/*
 * When enabled, Apply points the Reaper config group's down-slash at its "DownSlash New" child,
 * together with that child's NailSlash and DamageEnemies, and sets the Slash down-slash type. It
 * also adds a HeroDownAttack to that child. When disabled, the same overrides get enabled false,
 * and the HeroDownAttack is detached from its events and destroyed. A Harmony prefix on
 * HeroAnimationController.Play swaps the "DownSlash" body clip for "v3 Down Slash" while the tweak
 * is active.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Reaper;

[HarmonyPatch]
internal sealed class DownSlashTweak : Tweak
{
    private const string DownSlashObject = "DownSlash New";
    private const string VanillaBodyClip = "DownSlash";
    private const string ReaperBodyClip = "v3 Down Slash";

    private static DownSlashTweak _instance;

    internal DownSlashTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Down-slash - Instant, keeps control",
            "The Down-slash (pogo) hits instantly and you keep control of Hornet. " +
            "She is no longer pulled diagonally down. It keeps its slow attack speed. " +
            "Vanilla: 0.1667 s windup, ~0.5 s without control.")
    {
        _instance = this;
    }

    internal override void Apply(HeroController hero)
    {
        var group = ReaperCrest.GetConfigGroup(hero);
        var config = group.Config;
        // Find with a plain name searches only direct children. With no match, .gameObject throws,
        // so the active root must have this child.
        var downSlash = group.ActiveRoot.transform.Find(DownSlashObject).gameObject;
        // IsEnabled is read once so that every override and the component step below agree on one
        // state.
        var enabled = IsEnabled;

        Override(config, "downSlashType", () => config.downSlashType,
                 value => config.downSlashType = value)
            .Apply(enabled, HeroControllerConfig.DownSlashTypes.Slash);

        Override(group, "DownSlashObject", () => group.DownSlashObject,
                 value => group.DownSlashObject = value)
            .Apply(enabled, downSlash);

        Override(group, "DownSlash", () => group.DownSlash,
                 value => group.DownSlash = value)
            .Apply(enabled, downSlash.GetComponent<NailSlash>());

        Override(group, "DownSlashDamager", () => group.DownSlashDamager,
                 value => group.DownSlashDamager = value)
            .Apply(enabled, downSlash.GetComponent<DamageEnemies>());

        var attack = downSlash.GetComponent<HeroDownAttack>();
        // The component is added only when missing and removed only when present, so repeated
        // Apply calls keep at most one HeroDownAttack.
        if (enabled && attack == null)
            downSlash.AddComponent<HeroDownAttack>();
        else if (!enabled && attack != null)
            Remove(attack);
    }

    private static void Remove(HeroDownAttack downAttack)
    {
        var attack = downAttack.attack;
        if (attack != null)
        {
            // Handlers are detached first because Destroy takes effect at the end of the frame,
            // and the attack would otherwise still hold delegates to the removed component.
            attack.AttackStarting -= downAttack.OnAttackStarting;
            attack.EndedDamage -= downAttack.OnEndedDamage;
            attack.EnemyDamager.HitResponded -= downAttack.OnHitResponded;
        }

        Object.Destroy(downAttack);
    }

    // HeroAnimationController.Play taking the clip name.
    [HarmonyPatch(typeof(HeroAnimationController), nameof(HeroAnimationController.Play))]
    [HarmonyPrefix]
    private static void UseReaperBodyClip(ref string clipName)
    {
        if (clipName == VanillaBodyClip && _instance is not null && _instance.IsActive)
            clipName = ReaperBodyClip;
    }
}
