/*
 * Sits on the plug-in's object. The mod menu screen tells it which setting is selected; pressing
 * its key in the game's menus (no hero, or the hero paused) puts that setting back to its default.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RebalancedCrests.Core;

internal sealed class SettingResetKey : MonoBehaviour
{
    private const KeyCode Key = KeyCode.Backspace;

    internal ConfigEntryBase? Selected { get; set; }

    private void Update()
    {
        // The selection outlives the menu, so in play (hero not paused) the key is left to the game.
        var hero = HeroController.UnsafeInstance;
        if (Selected != null && Input.GetKeyDown(Key) && (hero == null || hero.IsPaused()))
        {
            Selected.BoxedValue = Selected.DefaultValue;
        }
    }
}
