/*
 * Defines the fixed set of crests, each with a display name and one or more game crest IDs.
 * IsEquipped compares the player's current crest ID against those IDs, so Hunter counts as
 * equipped under any of its three IDs.
 */
using System.Collections.Generic;
using System.Linq;

namespace RebalancedCrests.Crests;

internal sealed class Crest
{
    internal static readonly Crest Hunter = new Crest("Hunter", "Hunter", "Hunter_v2", "Hunter_v3");
    internal static readonly Crest Reaper = new Crest("Reaper", "Reaper");
    internal static readonly Crest Wanderer = new Crest("Wanderer", "Wanderer");
    internal static readonly Crest Beast = new Crest("Beast", "Warrior");
    internal static readonly Crest Architect = new Crest("Architect", "Toolmaster");
    internal static readonly Crest Witch = new Crest("Witch", "Witch");
    internal static readonly Crest Shaman = new Crest("Shaman", "Spell");

    internal static readonly IReadOnlyList<Crest> All =
    [
        Hunter, Reaper, Wanderer, Beast, Architect, Witch, Shaman,
    ];

    private readonly string[] _ids;

    private Crest(string name, params string[] ids)
    {
        Name = name;
        _ids = ids;
    }

    internal string Name { get; }

    /// <summary>
    /// False while no PlayerData instance exists. Otherwise true when the current crest ID matches
    /// any ID of this crest.
    /// </summary>
    internal bool IsEquipped =>
        PlayerData.instance != null && _ids.Contains(PlayerData.instance.CurrentCrestID);
}
