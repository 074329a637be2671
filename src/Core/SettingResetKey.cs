/*
 * Sits on the plug-in's object. The mod menu screen tells it which setting is selected; pressing
 * its key puts that setting back to its default.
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
        if (Selected != null && Input.GetKeyDown(Key))
        {
            Selected.BoxedValue = Selected.DefaultValue;
        }
    }
}
