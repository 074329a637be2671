using System.Linq;
using RebalancedCrests.Crests.Beast;
using Xunit;

namespace RebalancedCrests.Tests;

public sealed class BeastTests(TestGame game) : GameTest(game)
{
    [Fact]
    public void BeastGetsABlueSlotInEitherPlacementAndMismatchedToolsAreUnequipped()
    {
        var save = PlayerData.instance = new PlayerData { CurrentCrestID = "Warrior" };
        ToolItemManager.SetEquippedTools("Warrior", ["Red Pin", null, null, "Yellow Charm", "Yellow Charm"]);
        Game.StartHero(save);
        var crest = ToolItemManager.GetCrestByName("Warrior");
        Assert.Equal(ToolItemType.Blue, crest.slots[3].Type);
        Assert.Equal(["Red Pin", null, null, null, "Yellow Charm"],
            save.ToolEquips.GetData("Warrior").Slots.Select(slot => slot.EquippedTool));

        Game.Setting<ExtraBlueSlotTweak.SlotPlacement>("Beast", "Tool slots - Extra blue slot placement").Value =
            ExtraBlueSlotTweak.SlotPlacement.AboveUpSlot;
        Assert.Equal(ToolItemType.Yellow, crest.slots[3].Type);
        Assert.Equal((ToolItemType.Blue, 0f, 3f), (crest.slots[5].Type, crest.slots[5].Position.x, crest.slots[5].Position.y));
        Assert.Equal(5, crest.slots[1].NavUpIndex);
    }
}
