using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Plugin = RebalancedCrests.RebalancedCrests;

namespace RebalancedCrests.Tests;

/// <summary>
/// The plug-in as the loader starts it, once per run: Harmony patches the game's types for the
/// whole process. Each test class gets every setting back to its default and a new hero.
/// </summary>
public sealed class TestGame : IDisposable
{
    public TestGame()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "rebalanced-crests-" + Guid.NewGuid());
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public Plugin Plugin { get; }
    public ConfigFile Config => Plugin.Config;
    public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    public ConfigEntry<T> Setting<T>(string section, string key) =>
        Config.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : throw new ArgumentException(key);

    public void ResetSettings()
    {
        foreach (ConfigEntryBase entry in Config.Select(pair => pair.Value))
        {
            entry.BoxedValue = entry.DefaultValue;
        }
    }

    /// <summary>Loads a save with the crest equipped and starts a hero, as the game does.</summary>
    public HeroController StartHero(string crestId) => StartHero(new PlayerData { CurrentCrestID = crestId });

    public HeroController StartHero(PlayerData save)
    {
        if (HeroController.instance)
        {
            UnityEngine.Object.Destroy(HeroController.instance.gameObject);
        }
        PlayerData.instance = save;
        var hero = new GameObject("Hero").AddComponent<HeroController>();
        EngineLoop.RunFrame();
        return hero;
    }

    public void Dispose() => Directory.Delete(Paths.BepInExRootPath, true);
}

[CollectionDefinition(nameof(TestGame))]
public sealed class TestGameCollection : ICollectionFixture<TestGame>;

[Collection(nameof(TestGame))]
public abstract class GameTest
{
    protected GameTest(TestGame game)
    {
        Game = game;
        game.ResetSettings();
    }

    protected TestGame Game { get; }

    protected static HealthManager Enemy() => new GameObject("Enemy").AddComponent<HealthManager>();

    /// <summary>One hit of the slash on the enemy, as its hitbox touching the enemy would deal.</summary>
    protected static void Hit(GameObject slash, HealthManager enemy) =>
        slash.GetComponentsInChildren<DamageEnemies>(true)[0].DoDamage(enemy.gameObject, true);
}
