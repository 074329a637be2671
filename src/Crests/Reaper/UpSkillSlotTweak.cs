/*
 * On the "Reaper" crest, Apply makes slot 1 a Skill slot. When the locket swap is on, it also
 * locks slot 1 and unlocks slot 2 in the crest definition. It then brings the saved slot data in
 * line, with slot 1's unlocked flag following slot 2's, and unequips a slot 1 tool that has the
 * wrong type or sits in a locked slot. Harmony patches keep the saved flags in step afterwards:
 * unlocking slot 1 in the inventory marks slot 2 unlocked, and the crest's first unlock marks slot
 * 2 locked.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RebalancedCrests.Core;

// On Reaper crest, tool slot 1 (the red Up slot) holds a skill instead of a
// red tool.

namespace RebalancedCrests.Crests.Reaper;

[HarmonyPatch]
internal sealed class UpSkillSlotTweak : Tweak
{
    private const string CrestId = "Reaper";
    private const int UpSlot = 1;
    private const int DownSlot = 2;

    private static UpSkillSlotTweak _instance;

    internal UpSkillSlotTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Tool slots - Up slot holds a silk skill",
            "Reaper's Up tool slot holds a silk skill instead of a red tool. " +
            "Up + skill uses it. Vanilla: a red tool slot.")
    {
        SwapLocket = config.Bind(Crest.Name, "Tool slots - Swap locket to the Up skill slot", true,
            "The Up silk skill slot needs the Memory Locket and the Down red tool slot is free instead. " +
            "A locket already used on the Down slot unlocks the Up slot. " +
            "Vanilla: the Down slot needs the locket.");
        _instance = this;
    }

    /// <summary>
    /// The locket swap takes effect only while the tweak itself is enabled.
    /// </summary>
    private bool Swaps => IsEnabled && SwapLocket.Value;
    private ConfigEntry<bool> SwapLocket { get; }

    internal override void Apply(HeroController hero)
    {
        var crest = ToolItemManager.GetCrestByName(CrestId);
        if (!crest)
            return;

        var slots = crest.slots;
        Override(crest, "UpSlotType", () => slots[UpSlot].Type,
                 value => slots[UpSlot].Type = value)
            .Apply(IsEnabled, ToolItemType.Skill);

        Override(crest, "UpSlotLocked", () => slots[UpSlot].IsLocked,
                 value => slots[UpSlot].IsLocked = value)
            .Apply(Swaps, true);

        Override(crest, "DownSlotLocked", () => slots[DownSlot].IsLocked,
                 value => slots[DownSlot].IsLocked = value)
            .Apply(Swaps, false);

        // The sync runs before unequipping so the check uses the freshly computed unlock state.
        var unlocked = SyncUpUnlocked();
        UnequipMismatchedTool(slots[UpSlot].Type, unlocked);
    }

    private bool SyncUpUnlocked()
    {
        // With no player data or fewer than three slots, nothing is changed and the slot counts as
        // unlocked.
        var data = PlayerData.instance?.ToolEquips.GetData(CrestId).Slots;
        if (data is not { Count: > DownSlot })
            return true;

        var slot = data[UpSlot];
        // Without the swap the Up slot is simply unlocked. With it, the flag mirrors slot 2, so a
        // locket spent on slot 2, or recorded by RecordLocketUnlock, opens the Up slot.
        slot.IsUnlocked = !Swaps || data[DownSlot].IsUnlocked;
        data[UpSlot] = slot;

        return slot.IsUnlocked;
    }

    private static void SetDownUnlocked(bool value)
    {
        var data = PlayerData.instance.ToolEquips.GetData(CrestId).Slots;
        if (data is not { Count: > DownSlot })
            return;

        var slot = data[DownSlot];
        slot.IsUnlocked = value;
        data[DownSlot] = slot;
    }

    [HarmonyPatch(typeof(InventoryToolCrestSlot), nameof(InventoryToolCrestSlot.SaveData), MethodType.Setter)]
    [HarmonyPostfix]
    private static void RecordLocketUnlock(InventoryToolCrestSlot __instance, ToolCrestsData.SlotData value)
    {
        // This runs after every SaveData write. Only an unlocked Up slot of the Reaper crest
        // records slot 2 as unlocked, and SyncUpUnlocked then reads that back as the Up slot's
        // flag.
        if (_instance.Swaps
            && value.IsUnlocked
            && __instance.SlotIndex == UpSlot
            && __instance.Crest && __instance.Crest.name == CrestId)
        {
            SetDownUnlocked(true);
            DebugLog.Tweak(_instance, "Up skill slot unlocked with a Memory Locket");
        }
    }

    [HarmonyPatch(typeof(ToolCrest), nameof(ToolCrest.Unlock))]
    [HarmonyPrefix]
    private static void BeforeCrestUnlock(ToolCrest __instance, out bool __state)
    {
        // __state carries whether the crest was unlocked before Unlock runs, so the postfix acts
        // only on a first unlock.
        __state = __instance.IsUnlocked;
    }

    [HarmonyPatch(typeof(ToolCrest), nameof(ToolCrest.Unlock))]
    [HarmonyPostfix]
    private static void AfterCrestUnlock(ToolCrest __instance, bool __state)
    {
        if (!__state && _instance.Swaps && __instance.name == CrestId)
            SetDownUnlocked(false);
    }

    private void UnequipMismatchedTool(ToolItemType slotType, bool slotUnlocked)
    {
        var data = PlayerData.instance?.ToolEquips.GetData(CrestId).Slots;
        if (data is not { Count: > UpSlot })
            return;

        var toolName = data[UpSlot].EquippedTool;
        var tool = string.IsNullOrEmpty(toolName) ? null : ToolItemManager.GetToolByName(toolName);
        // Because && binds tighter than ||, this returns when there is no tool, or when the tool
        // has the slot's type and the slot is unlocked.
        if (!tool || tool.Type == slotType && slotUnlocked)
            return;

        // The whole list of equipped names is sent back with only the Up entry cleared.
        var equipped = data.Select(slot => slot.EquippedTool).ToList();
        equipped[UpSlot] = null;
        ToolItemManager.SetEquippedTools(CrestId, equipped);
        ToolItemManager.SendEquippedChangedEvent(false);

        DebugLog.Tweak(this, $"Unequipped {tool.name} from the Up slot");
    }
}
