/*
 * Writes tweak activity to the BepInEx log, prefixed with the crest name, when a Debug setting is
 * switched on.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RebalancedCrests.Core;

// Default off.
internal static class DebugLog
{
    private static ManualLogSource? _log;
    private static ConfigEntry<bool>? _enabled;

    internal static void Init(ConfigFile config, ManualLogSource log)
    {
        _log = log;
        _enabled = config.Bind("Debug", "Log tweaks", false,
            "Log every time a tweak changes what happens in game (BepInEx/LogOutput.log). For testing.");
    }

    internal static void Tweak(Tweak tweak, string message)
    {
        // Before Init both fields are null and this check fails, so _log is only used after Init
        // has set it.
        if (_enabled != null && _enabled.Value)
        {
            _log!.LogInfo($"[{tweak.Crest.Name}] {message}");
        }
    }
}
