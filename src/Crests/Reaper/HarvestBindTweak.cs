/*
 * Apply injects CallbackActions into the hero's "Bind" PlayMaker FSM. With Up held, the first
 * callback lowers the bind's silk cost. At "Quick Craft?" the _harvesting flag is decided, healing
 * is zeroed and the quick-craft path is forced. Later states restart the Bind Bell, speed up the
 * start clip, disable the crafting event and tool replenishment, and call BindCompleted. Apply
 * returns early when "Can Bind?" already holds one of this tweak's callbacks, so repeat calls add
 * nothing.
 */
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using RebalancedCrests.Core;
using UnityEngine;

// Up + Bind starts Silk Steal without healing, mirroring Architect's Craft Bind.

namespace RebalancedCrests.Crests.Reaper;

internal sealed class HarvestBindTweak : Tweak
{
    /// <summary>
    /// The flag is decided once per bind in "Quick Craft?" and read by every later callback of that
    /// bind.
    /// </summary>
    private bool _harvesting;

    internal HarvestBindTweak(ConfigFile config)
        : base(config, Crest.Reaper, "Bind - Harvest Bind on Up",
            "Up + Bind does a Harvest Bind: a quick bind that starts Silk Steal without healing. " +
            "It works like Architect's Craft Bind. Warding Bell and Injector Band apply. " +
            "Vanilla: Up + Bind is a normal bind.")
    {
        SilkCost = config.Bind(Crest.Name, "Bind - Harvest Bind Silk cost", 4,
            new ConfigDescription("Silk spent on a Harvest Bind. Vanilla bind: 9.", new AcceptableValueRange<int>(0, 9)));
    }

    private ConfigEntry<int> SilkCost { get; }

    internal override void Apply(HeroController hero)
    {
        var fsm = hero.GetFsm("Bind");
        var checkIfBind = fsm.GetState("Can Bind?");
        if (checkIfBind.HasAction<CallbackAction>(x => x.Tweak == this))
            return;

        var fsmVariables = fsm.FsmVariables;
        var checkIfBindBell = fsm.GetState("Bind Bell?").GetAction<CheckIfToolEquipped>();
        var checkIfQuickBind = fsm.GetState("Quick Bind?");
        var checkIfQuickBindToolEquipped = checkIfQuickBind.GetAction<CheckIfToolEquipped>();
        // This is read once at Apply time from the FloatMultiply in "Quick Bind?". The start
        // clip's fps is later divided by it, so a factor of 0.5 would turn 12 fps into 24.
        var quickBindFactor = checkIfQuickBind.GetAction<FloatMultiply>().multiplyBy.Value;

        // The callback is placed ahead of the PlayerdataIntCompare so the lowered "Current Silk
        // Cost" is already set when that compare runs. During cutscenes the normal cost stays.
        checkIfBind.InsertActionBefore(
            checkIfBind.GetAction<PlayerdataIntCompare>(),
            new CallbackAction(this, _ =>
            {
                if (IsActive && hero.inputHandler.inputActions.Up.IsPressed && !ToolItemManager.IsInCutscene)
                    fsmVariables.GetFsmInt("Current Silk Cost").Value = SilkCost.Value;
            }));

        var checkIfQuickCraft = fsm.GetState("Quick Craft?");
        checkIfQuickCraft.InsertActionBefore(
            checkIfQuickCraft.GetAction<CheckIfCrestEquipped>(),
            new CallbackAction(this, action =>
            {
                // The flag is reassigned on every pass, so a non-harvest bind clears the flag left
                // by an earlier harvest.
                _harvesting = IsActive && fsmVariables.GetFsmBool("Was Up Pressed").Value;
                if (_harvesting)
                {
                    fsmVariables.GetFsmInt("Heal Amount").Value = 0;
                    DebugLog.Tweak(this,
                        $"Harvest Bind started, Silk cost {fsmVariables.GetFsmInt("Current Silk Cost").Value}");
                    // TRUE is fired from ahead of the CheckIfCrestEquipped action, which sends a
                    // harvest down the quick-craft path whatever crest is worn.
                    action.Fsm.Event(FsmEvent.GetFsmEvent("TRUE"));
                }
            }));

        fsm.GetState("Quick Craft Start").AddAction(new CallbackAction(this, _ =>
        {
            if (_harvesting && checkIfBindBell.IsTrue)
            {
                var bindBell = fsmVariables.GetFsmGameObject("Bind Bell").Value;
                // Turning the bell off and on runs its disable and enable handlers again,
                // restarting it even if it was still active.
                bindBell.SetActive(false);
                bindBell.SetActive(true);
            }
        }));

        foreach (var name in new[] { "QC Start Ground", "QC Start Air" })
        {
            fsm.GetState(name).AddAction(new CallbackAction(this, action =>
            {
                if (_harvesting && checkIfQuickBindToolEquipped.IsTrue)
                {
                    var anim = action.Owner.GetComponent<tk2dSpriteAnimator>();
                    anim.ClipFps = anim.CurrentClip.fps / quickBindFactor;
                }
            }));
        }

        var craftingStarted = fsm.GetState("Crafting Started");
        var quickCraftingEvent = craftingStarted.GetAction<SendEventToRegister>();
        // The callback is inserted as the first action so Enabled is set before the
        // SendEventToRegister can run. It is set on every pass, so normal quick crafts get the
        // event back.
        craftingStarted.InsertActionBefore(
            craftingStarted.Actions[0],
            new CallbackAction(this, _ => quickCraftingEvent.Enabled = !_harvesting));

        var quickCraftBurst = fsm.GetState("Quick Craft Burst");
        var tryReplenish = quickCraftBurst.GetAction<TryReplenishTools>();
        quickCraftBurst.InsertActionBefore(
            tryReplenish,
            new CallbackAction(this, _ =>
            {
                // BindCompleted starts Silk Steal here without the tool replenish.
                // SilkStealDurationTweak's postfix on BindCompleted applies to this call too.
                tryReplenish.Enabled = !_harvesting;
                if (_harvesting)
                {
                    hero.BindCompleted();
                    DebugLog.Tweak(this, "Harvest Bind completed, Silk Steal started");
                }
            }));
    }
}
