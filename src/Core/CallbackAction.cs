/*
 * Wraps a callback as a PlayMaker action so C# code can be inserted into an FSM state and run when
 * that state is entered.
 */
using HutongGames.PlayMaker;

namespace RebalancedCrests.Core;

// FSM action that runs C# code when its state is entered, then finishes.
internal sealed class CallbackAction : FsmStateAction
{
    private readonly System.Action<FsmStateAction> _onEnter;

    internal CallbackAction(Tweak tweak, System.Action<FsmStateAction> onEnter)
    {
        Tweak = tweak;
        _onEnter = onEnter;
    }

    internal Tweak Tweak { get; }

    public override void OnEnter()
    {
        // The action passes itself so the callback can reach its state and FSM; Finish then lets
        // the state carry on.
        _onEnter(this);
        Finish();
    }
}
