/*
 * Stand-in for the game's data: the player's save (PlayerData), the crests and tools with their
 * slots (ToolItemManager, ToolCrest, ToolItem), the saved equips (ToolCrestsData) and the gameplay
 * settings that name the Reaper and Wanderer crests. The crest and tool lists are plain made-up
 * assets, enough for each crest the plug-in names.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlayerData
{
    public static PlayerData instance;

    public string CurrentCrestID = "Hunter";
    public bool hasChargeSlash = true;
    public int health = 5;
    public int silk;
    public int nailDamage = 10;
    public ToolCrestsData ToolEquips = new();
}

public class ToolCrestsData
{
    private readonly Dictionary<string, Data> _crests = new();

    public Data GetData(string crestId) => _crests.GetValueOrDefault(crestId) ?? new Data();

    public void SetData(string crestId, Data data) => _crests[crestId] = data;

    public class Data
    {
        public bool IsUnlocked;
        public List<SlotData> Slots;
    }

    public struct SlotData
    {
        public bool IsUnlocked;
        public string EquippedTool;
    }
}

public enum ToolItemType { Red, Blue, Yellow, Skill }

public enum AttackToolBinding { Neutral, Up, Down }

public abstract class ToolBase : ScriptableObject
{
}

public class ToolItem : ToolBase
{
    public ToolItemType Type;
}

public class ToolCrest : ToolBase
{
    public SlotInfo[] slots = [];
    public HeroControllerConfig HeroConfig;
    public ToolCrest previousVersion;
    public bool IsHidden;

    public SlotInfo[] Slots => slots;

    public bool IsUnlocked => PlayerData.instance.ToolEquips.GetData(name).IsUnlocked;

    /// <summary>Unlocks the crest with its slots: a slot that needs no locket starts unlocked.</summary>
    public void Unlock()
    {
        PlayerData.instance.ToolEquips.SetData(name, new ToolCrestsData.Data
        {
            IsUnlocked = true,
            Slots = slots.Select(slot => new ToolCrestsData.SlotData { IsUnlocked = !slot.IsLocked }).ToList(),
        });
    }

    public struct SlotInfo
    {
        public ToolItemType Type;
        public bool IsLocked;
        public AttackToolBinding AttackBinding;
        public Vector2 Position;
        public int NavUpIndex, NavDownIndex, NavLeftIndex, NavRightIndex;
        public int NavUpFallbackIndex, NavDownFallbackIndex, NavLeftFallbackIndex, NavRightFallbackIndex;
    }
}

public class ManagerSingleton<T> where T : new()
{
    public static T Instance { get; } = new();
}

public class ToolItemManager : ManagerSingleton<ToolItemManager>
{
    public static bool IsInCutscene;

    public List<ToolItem> toolItems =
    [
        Tool("Red Pin", ToolItemType.Red), Tool("Silk Skill", ToolItemType.Skill),
        Tool("Blue Charm", ToolItemType.Blue), Tool("Yellow Charm", ToolItemType.Yellow),
        Tool("Warding Bell", ToolItemType.Blue), Tool("Injector Band", ToolItemType.Blue),
    ];

    // Neutral, Up, Down, then a yellow slot left and right: the layout every crest here shares.
    private readonly List<ToolCrest> _crests;

    public ToolItemManager()
    {
        HeroControllerConfig hunter = HeroControllerConfig.Create("Hunter");
        _crests =
        [
            Crest("Hunter", hunter), Crest("Hunter_v2", hunter), Crest("Hunter_v3", hunter),
            Crest("Reaper", HeroControllerConfig.Create("Reaper", HeroControllerConfig.DownSlashTypes.Custom), lockedDown: true),
            Crest("Wanderer", HeroControllerConfig.Create("Wanderer")), Crest("Warrior", HeroControllerConfig.Create("Warrior")),
            Crest("Toolmaster", HeroControllerConfig.Create("Toolmaster")), Crest("Witch", HeroControllerConfig.Create("Witch")),
            Crest("Spell", HeroControllerConfig.Create("Spell")),
        ];
    }

    public static IEnumerable<ToolCrest> GetAllCrests() => Instance._crests;

    public static ToolCrest GetCrestByName(string name) => Instance._crests.FirstOrDefault(crest => crest.name == name);

    public static ToolItem GetToolByName(string name) => Instance.toolItems.FirstOrDefault(tool => tool.name == name);

    public static void SetEquippedTools(string crestId, List<string> equipped)
    {
        ToolCrestsData.Data data = PlayerData.instance.ToolEquips.GetData(crestId);
        data.Slots = equipped.Select((tool, i) => new ToolCrestsData.SlotData
        {
            IsUnlocked = data.Slots != null && i < data.Slots.Count && data.Slots[i].IsUnlocked,
            EquippedTool = tool,
        }).ToList();
        PlayerData.instance.ToolEquips.SetData(crestId, data);
    }

    /// <summary>Would tell the inventory screens to redraw; the stand-in has none.</summary>
    public static void SendEquippedChangedEvent(bool force = false)
    {
    }

    private static ToolItem Tool(string name, ToolItemType type) => new() { name = name, Type = type };

    private static ToolCrest Crest(string name, HeroControllerConfig config, bool lockedDown = false)
    {
        ToolCrest.SlotInfo Slot(ToolItemType type, AttackToolBinding binding, float x, float y) => new()
        {
            Type = type, AttackBinding = binding, Position = new Vector2(x, y),
            NavUpIndex = -1, NavDownIndex = -1, NavLeftIndex = -1, NavRightIndex = -1,
            NavUpFallbackIndex = -1, NavDownFallbackIndex = -1, NavLeftFallbackIndex = -1, NavRightFallbackIndex = -1,
        };
        ToolCrest.SlotInfo[] slots =
        [
            Slot(ToolItemType.Red, AttackToolBinding.Neutral, 0f, 0f),
            Slot(ToolItemType.Red, AttackToolBinding.Up, 0f, 1.5f),
            Slot(ToolItemType.Red, AttackToolBinding.Down, 0f, -1.5f),
            Slot(ToolItemType.Yellow, AttackToolBinding.Neutral, -1.5f, 0f),
            Slot(ToolItemType.Yellow, AttackToolBinding.Neutral, 1.5f, 0f),
        ];
        slots[2].IsLocked = lockedDown;
        return new ToolCrest { name = name, HeroConfig = config, slots = slots };
    }
}

namespace GlobalSettings
{
    public class Gameplay : ScriptableObject
    {
        public static ToolCrest ReaperCrest => ToolItemManager.GetCrestByName("Reaper");

        public static ToolCrest WandererCrest => ToolItemManager.GetCrestByName("Wanderer");
    }
}
