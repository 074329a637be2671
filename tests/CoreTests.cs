using System;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using RebalancedCrests.Core;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class CoreTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void FloatChoiceStepsOnItsGridAndSnapsOffGridValues()
    {
        var model = new FloatStepChoiceModel(0f, 0.5f, 10);

        model.SetValue(0.12f);
        Assert.True(model.MoveLeft());
        Assert.Equal(0.1f, model.GetValue());
        model.SetValue(0.12f);
        Assert.True(model.MoveRight());
        Assert.Equal(0.15f, model.GetValue());

        Assert.False(model.SetValue(0.6f));
        model.SetValue(0.5f);
        Assert.False(model.MoveRight());
        Assert.Equal("0.5", model.DisplayString().ToString());
    }

    [Fact]
    public void FloatChoiceSplitsARangeEvenlyWhenNoStepFits()
    {
        var model = new FloatStepChoiceModel(0f, 1000f, 10);

        model.MoveRight();
        Assert.Equal(100f, model.GetValue());
    }

    [Fact]
    public void FsmLookupsThrowWhenNothingMatches()
    {
        var hero = Game.StartHero("Hunter");
        var bind = hero.GetFsm("Bind");
        var state = bind.GetState("Idle");

        Assert.Contains("has no FSM 'Missing'", Assert.Throws<InvalidOperationException>(() => hero.GetFsm("Missing")).Message);
        Assert.Contains("has no state 'Missing'", Assert.Throws<InvalidOperationException>(() => bind.GetState("Missing")).Message);
        Assert.Throws<InvalidOperationException>(() => state.GetAction<FloatMultiply>());
        Assert.Throws<InvalidOperationException>(() => state.InsertActionBefore(new FloatMultiply(), new FloatMultiply()));
        Assert.False(state.HasAction<FsmStateAction>(_ => true));
    }
}
