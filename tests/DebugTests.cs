using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class DebugTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void LogTweaksWritesTweakActivityToTheLog()
    {
        Game.Setting<bool>("Debug", "Log tweaks").Value = true;
        Game.StartHero("Reaper").BindCompleted();

        Assert.Contains("[Reaper] Silk Steal lasts 10 s", Game.Log);
    }

    [Fact]
    public void DumpCrestDataWritesTheDumpFolder()
    {
        Game.Setting<bool>("Debug", "Dump crest data").Value = true;
        Game.StartHero("Reaper");
        EngineLoop.RunFrames(200);

        string dump = Path.Combine(Paths.BepInExRootPath, "RebalancedCrests-dump");
        Assert.Contains("== Crest Reaper", File.ReadAllText(Path.Combine(dump, "crests.txt")));
        Assert.Contains("Crest data dumped to", Game.Log);
        Assert.DoesNotContain("failed", Game.Log);
    }
}
