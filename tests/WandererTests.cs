/*
 * Tests the Wanderer rework, in which nail hits fill a harp that a later Needle Strike spends. The
 * harp outlives the hero, so each test first fills and spends it through StartWithEmptyHarp to
 * start from empty. NeedleStrike fires the Nail Arts event and returns the slash the FSM picked.
 * Tests then hit enemies with that slash directly through Hit.
 */
using HutongGames.PlayMaker;
using RebalancedCrests.Core;
using RebalancedCrests.Crests.Wanderer;
using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class WandererTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void NailHitsFillTheHarpAndTheNextSwipeIsCritical()
    {
        var hero = StartWithEmptyHarp();
        var enemy = Enemy();
        // Seven nail hits make the next swipe critical for 28 × 3 = 84 damage; the strike after
        // that, with the harp spent, deals the plain 28.
        NailHits(hero, enemy, 7);

        var swipe = NeedleStrike(hero);
        int hp = enemy.hp;
        Hit(swipe, enemy);
        Assert.Equal(28 * 3, hp - enemy.hp);

        NeedleStrike(hero);
        hp = enemy.hp;
        Hit(swipe, enemy);
        Assert.Equal(28, hp - enemy.hp);
    }

    [Fact]
    public void BindOrbShowsHowFarTheHarpIsFilled()
    {
        var hero = StartWithEmptyHarp();
        var orb = new GameObject("Bind Orb").AddComponent<BindOrbHudFrame>();
        NailHits(hero, Enemy(), 4);

        EngineLoop.RunFrame();
        // After four hits the bind orb shows frame index 1 of the Wanderer Full clip.
        Assert.Equal("Wanderer Full", orb.animator.CurrentClip.name);
        Assert.Equal(1, orb.animator.CurrentFrame);
        Object.Destroy(orb.gameObject);
    }

    [Fact]
    public void HarpNeedleStrikeKeepsTheMultiHitStrikeUntilTheHarpIsFull()
    {
        var hero = StartWithEmptyHarp();
        Game.Setting<CriticalStrikeTweak.WandererMode>("Wanderer", "Rework - Mode").Value =
            CriticalStrikeTweak.WandererMode.HarpNeedleStrike;
        var multiHit = WandererCrest.GetConfigGroup(hero).ChargeSlash;
        var enemy = Enemy();
        int silk = PlayerData.instance.silk;

        // In this mode the first four strikes keep the multi-hit slash, and two hits on each give
        // 4 silk in total.
        for (int strike = 0; strike < 4; strike++)
        {
            Assert.Same(multiHit, NeedleStrike(hero));
            Hit(multiHit, enemy);
            Hit(multiHit, enemy);
        }
        Assert.Equal(silk + 4, PlayerData.instance.silk);

        // The fifth strike, with the harp full, uses the swipe instead, and its two hits add only
        // 1 more silk.
        var swipe = NeedleStrike(hero);
        Assert.NotSame(multiHit, swipe);
        Hit(swipe, enemy);
        Hit(swipe, enemy);
        Assert.Equal(silk + 5, PlayerData.instance.silk);
    }

    [Fact]
    public void SingleSwipeDealsItsDamageAtItsSize()
    {
        var hero = StartWithEmptyHarp();
        // A damage multiplier of 2 on the base 28 takes 56 from the enemy's 100 hp, and size 3
        // scales the swipe on all axes.
        Game.Setting<float>("Wanderer", "Critical Strike - Swipe damage multiplier").Value = 2f;
        Game.Setting<float>("Wanderer", "Critical Strike - Swipe size multiplier").Value = 3f;

        var swipe = NeedleStrike(hero);
        Assert.Equal(Vector3.one * 3f, swipe.transform.localScale);
        var enemy = Enemy();
        Hit(swipe, enemy);
        Assert.Equal(100 - 56, enemy.hp);
    }

    [Fact]
    public void SwipeServesTheHerosOwnChargedClip()
    {
        var hero = StartWithEmptyHarp();
        var animation = hero.GetComponent<HeroAnimationController>();
        var ownClip = animation.animator.GetClipByName("Slash_Charged");
        // The hero's own Slash_Charged clip is served until a strike in HarpNeedleStrike mode,
        // after which GetClip returns a different clip.
        Assert.Same(ownClip, animation.GetClip("Slash_Charged"));

        Game.Setting<CriticalStrikeTweak.WandererMode>("Wanderer", "Rework - Mode").Value =
            CriticalStrikeTweak.WandererMode.HarpNeedleStrike;
        NeedleStrike(hero);
        Assert.NotSame(ownClip, animation.GetClip("Slash_Charged"));
    }

    /// <summary>The harp lives as long as the plug-in: fill it, then spend it on a strike.</summary>
    private HeroController StartWithEmptyHarp()
    {
        var hero = Game.StartHero("Wanderer");
        // 50 hits is well past the seven that fill the harp, and the strike that follows spends
        // it.
        NailHits(hero, Enemy(), 50);
        NeedleStrike(hero);
        return hero;
    }

    private static void NailHits(HeroController hero, HealthManager enemy, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Hit(WandererCrest.GetConfigGroup(hero).NormalSlashObject, enemy);
        }
    }

    /// <summary>Starts a Needle Strike and returns the slash it uses.</summary>
    private static GameObject NeedleStrike(HeroController hero)
    {
        var nailArts = hero.GetFsm("Nail Arts");
        nailArts.Fsm.Event(FsmEvent.GetFsmEvent("NAIL ART"));
        // The slash is read from the FSM's Current Charge Slash variable, so it is whichever slash
        // the current mode chose.
        return nailArts.FsmVariables.GetFsmGameObject("Current Charge Slash").Value;
    }
}
