/*
 * Looks up PlayMaker FSMs, states and actions and edits a state's action list. Every lookup
 * returns the first match by name or predicate and throws InvalidOperationException with a
 * descriptive message when nothing matches. The edit helpers initialise the new action for its
 * state, then replace the state's Actions array with a new array that contains it.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace RebalancedCrests.Core;

// FSM state manipulation helpers
internal static class FsmExtensions
{
    // FSM component by name; throws if missing.
    internal static PlayMakerFSM GetFsm(this Component owner, string fsmName) =>
        owner.GetComponents<PlayMakerFSM>().FirstOrDefault(fsm => fsm.FsmName == fsmName)
        ?? throw new InvalidOperationException($"'{owner.name}' has no FSM '{fsmName}'");

    // The state's action of type T for which the predicate (if any) holds.
    internal static T GetAction<T>(this FsmState state, Func<T, bool>? predicate = null) where T : FsmStateAction
    {
        // Without a predicate, the first action of type T is returned.
        var action = state.Actions.OfType<T>().FirstOrDefault(predicate ?? (_ => true));
        if (action == null)
        {
            throw new InvalidOperationException($"State '{state.Name}' has no matching {typeof(T).Name}");
        }
        return action;
    }

    internal static FsmState GetState(this PlayMakerFSM fsm, string stateName) =>
        fsm.Fsm.States.FirstOrDefault(state => state.Name == stateName)
        ?? throw new InvalidOperationException($"FSM '{fsm.FsmName}' has no state '{stateName}'");

    /// <summary>
    /// Unlike GetAction, this returns false instead of throwing when nothing matches.
    /// </summary>
    internal static bool HasAction<T>(this FsmState state, Func<T, bool> predicate) where T : FsmStateAction =>
        state.Actions.OfType<T>().Any(predicate);

    // Initialises the action for the state and appends it.
    internal static void AddAction(this FsmState state, FsmStateAction action)
    {
        // Init binds the action to the state before it joins the array.
        action.Init(state);
        state.Actions = state.Actions.Append(action).ToArray();
    }

    internal static void InsertActionBefore(this FsmState state, FsmStateAction before, FsmStateAction action)
    {
        var actions = state.Actions.ToList();
        int index = actions.IndexOf(before);
        if (index < 0)
        {
            throw new InvalidOperationException($"State '{state.Name}' does not contain {before.GetType().Name}");
        }
        action.Init(state);
        // The new action takes before's index, so before and every later action shift one place
        // back.
        actions.Insert(index, action);
        state.Actions = actions.ToArray();
    }
}
