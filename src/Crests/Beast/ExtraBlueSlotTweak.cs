/*
 * Gives the Beast crest, internally named Warrior, a blue tool slot, placed as the settings
 * choose. One option turns the left yellow slot blue. The other appends a new slot above the Up
 * slot and links navigation to it. After overriding the crest's slots, Apply clears saved equips
 * whose tool no longer matches its slot.
 */
using System.Linq;
using BepInEx.Configuration;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Beast;

internal sealed class ExtraBlueSlotTweak : Tweak
{
    internal enum SlotPlacement
    {
        ReplaceYellowSlot, // Convert the left yellow slot to blue
        AboveUpSlot        // Add new, unlocked slot above the Up tool slot
    }

    // Internal name of the Beast crest
    private const string CrestId = "Warrior";
    /// <summary>
    /// Indices into the vanilla slots array; the layout builders rely on Up, Neutral and the left
    /// yellow slot sitting at these positions.
    /// </summary>
    private const int UpSlot = 1;
    private const int NeutralSlot = 0;
    private const int LeftYellowSlot = 3;

    internal ExtraBlueSlotTweak(BepInEx.Configuration.ConfigFile config) :
        base(config, Crests.Crest.Beast, "Tool slots - Extra blue slot", "Gives the Beast crest a blue tool slot (see 'Tool slots - Extra blue slot placement'). Vanilla: no blue slot.")
    {
        Placement = config.Bind(Crest.Name, "Tool slots - Extra blue slot placement", SlotPlacement.ReplaceYellowSlot,
            "ReplaceYellowSlot: the left yellow slot becomes blue (it still has to be unlocked). AboveUpSlot: a new, unlocked slot above the Up tool slot.");
    }

    private ConfigEntry<SlotPlacement> Placement { get; }

    internal override void Apply(HeroController hero)
    {
        var crest = ToolItemManager.GetCrestByName(CrestId);
        // Unity's object check is false for a null or destroyed crest, so nothing is overridden.
        if (!crest)
        {
            return; // Beast crest not loaded.
        }

        var slots = Override(crest, "slots", () => crest.slots, value => crest.slots = value);
        slots.Apply(IsEnabled, Placement.Value == SlotPlacement.AboveUpSlot ? WithExtraSlot(slots.Vanilla) : WithYellowReplaced(slots.Vanilla));

        // Runs after every Apply, enabled or not, checking saved equips against the slots the
        // crest now has.
        UnequipMismatchedTools(crest.slots);
    }

    private static ToolCrest.SlotInfo[] WithYellowReplaced(ToolCrest.SlotInfo[] vanilla)
    {
        var result = vanilla.ToArray();
        result[LeftYellowSlot].Type = ToolItemType.Blue;
        return result;
    }

    // New unlocked slot above the up slot, and Up connects to it.
    private static ToolCrest.SlotInfo[] WithExtraSlot(ToolCrest.SlotInfo[] vanilla)
    {
        var result = vanilla.ToArray();
        var up = result[UpSlot];
        int extra = result.Length;
        // Example: Neutral at y 0 and Up at y 1.5 put the new slot at y 3.
        float rowSpacing = up.Position.y - result[NeutralSlot].Position.y;
        var slot = new ToolCrest.SlotInfo
        {
            Position = new Vector2(up.Position.x, up.Position.y + rowSpacing),
            Type = ToolItemType.Blue,
            AttackBinding = AttackToolBinding.Down,
            NavUpIndex = -1, NavDownIndex = UpSlot,
            NavLeftIndex = up.NavLeftIndex, NavRightIndex = up.NavRightIndex,
            NavUpFallbackIndex = -1, NavDownFallbackIndex = -1, NavLeftFallbackIndex = -1, NavRightFallbackIndex = -1
        };
        // extra is the old length, which is the index the appended slot takes.
        result[UpSlot].NavUpIndex = extra;
        return result.Append(slot).ToArray();
    }

    // Remove mismatching tools (blue tool in yellow slot) from savegame. Making the transition graceful.
    private void UnequipMismatchedTools(ToolCrest.SlotInfo[] slots)
    {
        var saved = PlayerData.instance?.ToolEquips.GetData(CrestId)?.Slots;
        if (saved == null)
        {
            return;
        }
        var equipped = saved.Select(slot => slot.EquippedTool).ToList();

        bool changed = false;
        for (int i = 0; i < equipped.Count; i++)
        {
            if (string.IsNullOrEmpty(equipped[i]))
            {
                continue;
            }
            var tool = ToolItemManager.GetToolByName(equipped[i]);
            // A tool is cleared when its name resolves to nothing, its index is at or past
            // slots.Length, or its type differs from the slot's.
            if (tool == null || i >= slots.Length || tool.Type != slots[i].Type)
            {
                DebugLog.Tweak(this, $"Unequipped {equipped[i]} from slot {i}");
                equipped[i] = null;
                changed = true;
            }
        }

        if (changed)
        {
            // The whole list, with cleared entries as null, is written back before the change
            // event is sent.
            ToolItemManager.SetEquippedTools(CrestId, equipped);
            ToolItemManager.SendEquippedChangedEvent();
        }
    }
}
