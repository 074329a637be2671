/*
 * Exercises each Reaper crest tweak by starting a hero with the crest, checking the tweaked
 * behavior, then turning that tweak's setting off and checking the game's own behavior returns.
 * Slash objects come from ReaperCrest.GetConfigGroup on the started hero, and settings changed
 * mid-test take effect on the live objects without a restart. Silk Steal tests enter the mode with
 * BindCompleted and advance time with EngineLoop frames.
 */
using System.Linq;
using HutongGames.PlayMaker;
using RebalancedCrests.Core;
using RebalancedCrests.Crests.Reaper;
using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class ReaperTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void UpSlashHitsInFront()
    {
        var upSlash = ReaperCrest.GetConfigGroup(Game.StartHero("Reaper")).UpSlash;
        upSlash.StartSlash();
        // A negative Y scale flips the up-slash so it hits in front; with the setting off the
        // scale is back to a positive 1.2.
        Assert.Equal(new Vector3(1f, -1.2f, 1f), upSlash.transform.localScale);

        Game.Setting<bool>("Reaper", "Up-slash - In front of Hornet").Value = false;
        upSlash.StartSlash();
        Assert.Equal(new Vector3(1f, 1.2f, 1f), upSlash.transform.localScale);
    }

    [Fact]
    public void NeedleStrikeIsBigger()
    {
        var strike = ReaperCrest.GetConfigGroup(Game.StartHero("Reaper")).ChargeSlash.transform;
        // The default multiplier 1.25 scales all three axes, and changing the setting rescales the
        // live transform at once.
        Assert.Equal(Vector3.one * 1.25f, strike.localScale);

        Game.Setting<float>("Reaper", "Needle Strike - Size multiplier").Value = 2f;
        Assert.Equal(Vector3.one * 2f, strike.localScale);
    }

    [Fact]
    public void DownSlashIsInstantAndKeepsControl()
    {
        var hero = Game.StartHero("Reaper");
        var group = ReaperCrest.GetConfigGroup(hero);
        var reaperDownSlash = group.DownSlashObject;
        // With the tweak on, the down-slash object is swapped for "DownSlash New" and the type is
        // Slash. StartSlash then sets attacking and EndDamage clears it, and the DownSlash
        // animation plays the "v3 Down Slash" clip.
        Assert.Equal("DownSlash New", reaperDownSlash.name);
        Assert.Equal(HeroControllerConfig.DownSlashTypes.Slash, group.Config.downSlashType);
        group.DownSlash.StartSlash();
        Assert.True(hero.cState.attacking);
        group.DownSlash.EndDamage();
        Assert.False(hero.cState.attacking);
        hero.GetComponent<HeroAnimationController>().Play("DownSlash");
        Assert.Equal("v3 Down Slash", hero.GetComponent<tk2dSpriteAnimator>().CurrentClip.name);

        Game.Setting<bool>("Reaper", "Down-slash - Instant, keeps control").Value = false;
        Assert.Equal("DownSlash", group.DownSlashObject.name);
        Assert.Equal(HeroControllerConfig.DownSlashTypes.Custom, group.Config.downSlashType);
        // Turning it off restores the original object and the Custom type, and leaves no
        // HeroDownAttack component on the swapped object.
        Assert.False(reaperDownSlash.GetComponent<HeroDownAttack>());
    }

    [Fact]
    public void SilkStealDropsFixedFragmentsPerHitAndMoreForNeedleStrike()
    {
        var hero = Game.StartHero("Reaper");
        var group = ReaperCrest.GetConfigGroup(hero);
        var enemy = Enemy();
        // BindCompleted puts the hero in Silk Steal, which these drops need.
        hero.BindCompleted();

        Hit(group.NormalSlashObject, enemy);
        // Counts add up on one enemy: a normal hit drops 2 bundles, then the Needle Strike adds 6,
        // for 8.
        Assert.Equal(2, enemy.reaperBundlesDropped);
        Hit(group.ChargeSlash, enemy);
        Assert.Equal(8, enemy.reaperBundlesDropped);
    }

    [Fact]
    public void SilkStealIsKeptOnDamage()
    {
        var hero = Game.StartHero("Reaper");
        hero.BindCompleted();
        hero.TakeDamage(1);
        // The first hit keeps reaper mode; after the setting is turned off, the second hit ends
        // it.
        Assert.True(hero.ReaperState.IsInReaperMode);

        Game.Setting<bool>("Reaper", "Silk Steal - Kept on damage").Value = false;
        hero.TakeDamage(1);
        Assert.False(hero.ReaperState.IsInReaperMode);
    }

    [Fact]
    public void SilkStealLastsTheSetDuration()
    {
        var hero = Game.StartHero("Reaper");
        Game.Setting<float>("Reaper", "Silk Steal - Duration seconds").Value = 1f;
        hero.BindCompleted();

        // With the duration set to 1 second, the mode is still on after 55 frames and off after
        // 65.
        EngineLoop.RunFrames(55);
        Assert.True(hero.ReaperState.IsInReaperMode);
        EngineLoop.RunFrames(10);
        Assert.False(hero.ReaperState.IsInReaperMode);
    }

    [Fact]
    public void SilkStealGlowBlinksBeforeItEnds()
    {
        var hero = Game.StartHero("Reaper");
        var glow = hero.reaperModeEffect.GetComponent<SpriteRenderer>();
        hero.BindCompleted();

        // With the default duration the glow is solid at 410 frames, drops below half alpha at
        // some point in the next 30 frames, and is back at full alpha 200 frames later.
        EngineLoop.RunFrames(410);
        Assert.Equal(1f, glow.color.a);
        var alphas = Enumerable.Range(0, 30).Select(_ =>
        {
            EngineLoop.RunFrame();
            return glow.color.a;
        }).ToList();
        Assert.Contains(alphas, alpha => alpha < 0.5f);
        EngineLoop.RunFrames(200);
        Assert.Equal(1f, glow.color.a);
    }

    [Fact]
    public void UpAndBindIsAHarvestBindThatStartsSilkStealWithoutHealing()
    {
        var hero = Game.StartHero(new PlayerData { CurrentCrestID = "Reaper", silk = 5 });
        ToolItemManager.SetEquippedTools("Reaper", [null, null, null, "Injector Band"]);
        var bind = hero.GetFsm("Bind");
        hero.inputHandler.inputActions.Up.IsPressed = true;

        // With Up held, BIND starts reaper mode with Heal Amount 0, takes silk from 5 to 1, and
        // plays Quick Craft at twice the clip's fps.
        bind.Fsm.Event(FsmEvent.GetFsmEvent("BIND"));
        Assert.True(hero.ReaperState.IsInReaperMode);
        Assert.Equal(0, bind.FsmVariables.GetFsmInt("Heal Amount").Value);
        Assert.Equal(1, PlayerData.instance.silk);
        var animator = hero.GetComponent<tk2dSpriteAnimator>();
        Assert.Equal(("Quick Craft", 2 * animator.CurrentClip.fps), (animator.CurrentClip.name, animator.ClipFps));

        // Reaper state is reset so the second bind starts outside the mode; with the setting off
        // that bind does not start Silk Steal and the FSM ends in Idle.
        hero.ResetReaperCrestState();
        Game.Setting<bool>("Reaper", "Bind - Harvest Bind on Up").Value = false;
        bind.Fsm.Event(FsmEvent.GetFsmEvent("BIND"));
        Assert.False(hero.ReaperState.IsInReaperMode);
        Assert.Equal("Idle", bind.Fsm.ActiveState.Name);
    }

    [Fact]
    public void UpSlotHoldsASilkSkillAndTakesTheLocket()
    {
        var save = new PlayerData { CurrentCrestID = "Reaper" };
        Game.StartHero(save);
        var crest = ToolItemManager.GetCrestByName("Reaper");
        // The up slot (index 1) becomes a locked Skill slot, while slot 2 starts unlocked.
        Assert.Equal(ToolItemType.Skill, crest.slots[1].Type);
        Assert.True(crest.slots[1].IsLocked);
        Assert.False(crest.slots[2].IsLocked);

        // After Unlock, slot 2 is still locked in the save. Giving slot 1 unlocked save data
        // through an inventory slot is what unlocks slot 2 in the save.
        crest.Unlock();
        Assert.False(save.ToolEquips.GetData("Reaper").Slots[2].IsUnlocked);
        var upSlot = new GameObject("Up Slot").AddComponent<InventoryToolCrestSlot>();
        upSlot.Crest = crest;
        upSlot.SlotIndex = 1;
        upSlot.SaveData = new ToolCrestsData.SlotData { IsUnlocked = true, EquippedTool = "Red Pin" };
        Assert.True(save.ToolEquips.GetData("Reaper").Slots[2].IsUnlocked);

        // Starting the hero again clears the tool that was put into the up slot.
        Game.StartHero(save);
        Assert.Null(save.ToolEquips.GetData("Reaper").Slots[1].EquippedTool);
    }
}
