using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class HunterTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void DownSlashWindupSwitchedOffIsVanilla()
    {
        var config = Game.StartHero("Hunter").configs[0].Config;
        Game.Setting<float>("Hunter", "Down-slash - Windup seconds").Value = 0.25f;
        Assert.Equal(0.25f, config.downspikeAnticTime);

        Game.Setting<bool>("Hunter", "Down-slash - Shorter windup").Value = false;
        Assert.Equal(0.1f, config.downspikeAnticTime);
        Assert.False(config.chargeSlashRecoils);
    }

    [Fact]
    public void NeedleStrikeHasNoPushback()
    {
        var config = Game.StartHero("Hunter").configs[0].Config;
        Assert.False(config.chargeSlashRecoils);

        Game.Setting<bool>("Hunter", "Needle Strike - No pushback").Value = false;
        Assert.True(config.chargeSlashRecoils);
    }

    [Fact]
    public void DamageCostsOnlyTheFocusLostPerHit()
    {
        var hero = Game.StartHero("Hunter_v3");
        Hits(hero, 10);

        hero.TakeDamage(1);
        Assert.Equal(4, hero.HunterUpgState.CurrentMeterHits);
        hero.DoSpecialDamage(1);
        Assert.Equal(0, hero.HunterUpgState.CurrentMeterHits);

        Hits(hero, 3);
        Game.Setting<bool>("Hunter", "Focus - Keep some on hit").Value = false;
        hero.TakeDamage(1);
        Assert.Equal(0, hero.HunterUpgState.CurrentMeterHits);
    }

    [Fact]
    public void FocusOrbIsRedrawnWhenTheMeterDrops()
    {
        var hero = Game.StartHero("Hunter_v3");
        var orb = new GameObject("Bind Orb").AddComponent<BindOrbHudFrame>();
        Hits(hero, 12);
        EngineLoop.RunFrame();
        Assert.Equal(0.4f, orb.extraBar.Value);

        hero.TakeDamage(1);
        EngineLoop.RunFrame();
        Assert.Equal(0.6f, orb.bar.Value);
        Assert.Equal(0f, orb.extraBar.Value);
        Assert.Equal("Idle", orb.animator.CurrentClip.name);
        Object.Destroy(orb.gameObject);
    }

    private static void Hits(HeroController hero, int count)
    {
        var enemy = Enemy();
        for (int i = 0; i < count; i++)
        {
            Hit(hero.configs[0].NormalSlashObject, enemy);
        }
    }
}
