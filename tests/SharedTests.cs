/*
 * Covers tweaks shared across crests: Witch's movement while attacking, Hunter's run-slash windup
 * timing, and Wanderer's run-slash starting at its strike frame. Attack sends ATTACK straight to
 * the sprint FSM, so the run-slash states are driven without input.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class SharedTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void DashGlideAndDoubleJumpWorkDuringAnAttackWhileTheCrestSwitchIsOn()
    {
        var hero = Game.StartHero("Witch");
        hero.cState.attacking = true;

        // attacking stays true, so these moves are allowed during the attack rather than by ending
        // it.
        Assert.True(hero.CanDash() && hero.CanDoubleJump() && hero.CanFloat());
        Assert.True(hero.cState.attacking);

        Game.Setting<bool>("Witch", "Attacking - Allow dash, glide and double jump").Value = false;
        Assert.False(hero.CanDash() || hero.CanDoubleJump() || hero.CanFloat());
    }

    [Fact]
    public void RunSlashWindsUpForTheSetTime()
    {
        var hero = Game.StartHero("Hunter");
        Game.Setting<float>("Hunter", "Run-slash - Windup seconds").Value = 0.05f;

        Attack(hero);
        // With a 0.05 second windup, the FSM is still in Attack Antic after 2 frames and in Attack
        // after 4.
        EngineLoop.RunFrames(2);
        Assert.Equal("Attack Antic", hero.sprintFSM.Fsm.ActiveState.Name);
        EngineLoop.RunFrames(2);
        Assert.Equal("Attack", hero.sprintFSM.Fsm.ActiveState.Name);
    }

    [Fact]
    public void WandererRunSlashHitsAtOnceFromItsStrikeFrame()
    {
        var hero = Game.StartHero("Wanderer");
        var animator = hero.GetComponent<tk2dSpriteAnimator>();

        Attack(hero);
        Assert.Equal("Attack", hero.sprintFSM.Fsm.ActiveState.Name);
        // The shorter windup goes straight to the Attack state at animation frame 2; with it off
        // the state is Wanderer Nml at frame 0.
        Assert.Equal(2, animator.CurrentFrame);

        Game.Setting<bool>("Wanderer", "Run-slash - Shorter windup").Value = false;
        EngineLoop.RunFrames(20);
        Attack(hero);
        Assert.Equal("Wanderer Nml", hero.sprintFSM.Fsm.ActiveState.Name);
        Assert.Equal(0, animator.CurrentFrame);
    }

    private static void Attack(HeroController hero) => hero.sprintFSM.Fsm.Event(FsmEvent.GetFsmEvent("ATTACK"));
}
