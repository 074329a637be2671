/*
 * Stand-in for PlayMaker, the game's state-machine engine, and for the few of its actions (and the
 * game's own actions) that the plug-in names. A small FSM: it enters its start state, runs each
 * enabled action's OnEnter and, every frame, OnUpdate; an Event takes the active state's (or a
 * global) transition, and FINISHED is sent once every action of a state has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public sealed class PlayMakerFSM : MonoBehaviour
    {
        public string FsmName
        {
            get => Fsm.Name;
            set => Fsm.Name = value;
        }

        public Fsm Fsm { get; } = new();
        public FsmVariables FsmVariables => Fsm.Variables;

        private void Awake() => Fsm.Owner = gameObject;

        private void Start() => Fsm.Start();

        private void Update() => Fsm.Update();
    }

    public sealed class Fsm
    {
        private int _entries;

        public string Name { get; set; } = "FSM";
        public GameObject Owner { get; set; }
        public string StartState { get; set; }
        public FsmState[] States { get; set; } = [];
        public FsmTransition[] GlobalTransitions { get; set; } = [];
        public FsmVariables Variables { get; } = new();
        public FsmState ActiveState { get; private set; }

        /// <summary>Adds a state whose actions run in order; transitions pair an event name with a state.</summary>
        public FsmState AddState(string name, FsmStateAction[] actions, params (string Event, string To)[] transitions)
        {
            var state = new FsmState(this, name)
            {
                Transitions = transitions.Select(t => new FsmTransition(t.Event, t.To)).ToArray(),
            };
            foreach (FsmStateAction action in actions)
            {
                action.Init(state);
            }
            state.Actions = actions;
            States = States.Append(state).ToArray();
            StartState ??= name;
            return state;
        }

        public void Start() => Enter(StartState);

        public void Event(FsmEvent fsmEvent)
        {
            FsmTransition transition = ActiveState?.Transitions.FirstOrDefault(t => t.EventName == fsmEvent.Name)
                ?? GlobalTransitions.FirstOrDefault(t => t.EventName == fsmEvent.Name);
            if (transition != null)
            {
                Enter(transition.ToState);
            }
        }

        public void Update()
        {
            int entry = _entries;
            foreach (FsmStateAction action in Running())
            {
                action.OnUpdate();
                if (entry != _entries)
                {
                    return;
                }
            }
            CheckFinished();
        }

        private void Enter(string name)
        {
            int entry = ++_entries;
            ActiveState = States.First(state => state.Name == name);
            foreach (FsmStateAction action in ActiveState.Actions)
            {
                action.Finished = false;
            }
            // An action is checked as its turn comes, so an earlier action can switch it on or off.
            foreach (FsmStateAction action in ActiveState.Actions.ToList().Where(action => action.Enabled))
            {
                action.OnEnter();
                if (entry != _entries)
                {
                    return;
                }
            }
            CheckFinished();
        }

        private IEnumerable<FsmStateAction> Running() =>
            ActiveState == null ? [] : ActiveState.Actions.Where(a => a.Enabled && !a.Finished).ToList();

        private void CheckFinished()
        {
            if (ActiveState != null && !Running().Any())
            {
                Event(FsmEvent.Finished);
            }
        }
    }

    public sealed class FsmState(Fsm fsm, string name)
    {
        public Fsm Fsm { get; } = fsm;
        public string Name { get; } = name;
        public FsmStateAction[] Actions { get; set; } = [];
        public FsmTransition[] Transitions { get; set; } = [];
    }

    public sealed class FsmTransition(string eventName, string toState)
    {
        public string EventName { get; } = eventName;
        public string ToState { get; } = toState;
    }

    public sealed class FsmEvent
    {
        private static readonly Dictionary<string, FsmEvent> Events = new();

        private FsmEvent(string name)
        {
            Name = name;
        }

        public static FsmEvent Finished => GetFsmEvent("FINISHED");

        public string Name { get; }

        public static FsmEvent GetFsmEvent(string name)
        {
            if (!Events.TryGetValue(name, out FsmEvent fsmEvent))
            {
                Events[name] = fsmEvent = new FsmEvent(name);
            }
            return fsmEvent;
        }
    }

    public abstract class FsmStateAction
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Finished { get; internal set; }
        public FsmState State { get; private set; }
        public Fsm Fsm => State.Fsm;
        public GameObject Owner => Fsm.Owner;

        public void Init(FsmState state)
        {
            State = state;
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public void Finish()
        {
            Finished = true;
        }
    }

    public enum VariableType { Float, Int, Bool, GameObject, Object }

    public abstract class NamedVariable
    {
        public string Name { get; set; }
        public bool UseVariable { get; set; }
        public bool IsNone { get; set; }
        public abstract VariableType VariableType { get; }
        public abstract object RawValue { get; }
    }

    public abstract class NamedVariable<T>(VariableType type) : NamedVariable
    {
        public T Value { get; set; }
        public override VariableType VariableType => type;
        public override object RawValue => Value;
    }

    public sealed class FsmFloat() : NamedVariable<float>(VariableType.Float);
    public sealed class FsmInt() : NamedVariable<int>(VariableType.Int);
    public sealed class FsmBool() : NamedVariable<bool>(VariableType.Bool);
    public sealed class FsmGameObject() : NamedVariable<GameObject>(VariableType.GameObject);
    public sealed class FsmObject() : NamedVariable<UnityEngine.Object>(VariableType.Object);

    public sealed class FsmVariables
    {
        private readonly List<NamedVariable> _variables = new();

        public FsmFloat GetFsmFloat(string name) => Get<FsmFloat>(name);
        public FsmInt GetFsmInt(string name) => Get<FsmInt>(name);
        public FsmBool GetFsmBool(string name) => Get<FsmBool>(name);
        public FsmGameObject GetFsmGameObject(string name) => Get<FsmGameObject>(name);

        public NamedVariable[] GetAllNamedVariablesSorted() => _variables.OrderBy(v => v.Name).ToArray();

        // A name not yet declared is declared on first use, as the FSM's editor would.
        private T Get<T>(string name) where T : NamedVariable, new()
        {
            if (_variables.FirstOrDefault(v => v.Name == name) is not T variable)
            {
                variable = new T { Name = name, UseVariable = true };
                _variables.Add(variable);
            }
            return variable;
        }
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    public sealed class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; }
    }

    public sealed class FsmTemplate : ScriptableObject
    {
        public Fsm fsm = new();
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Sends lessThan when the named PlayerData int is below integer2.</summary>
    public sealed class PlayerdataIntCompare : FsmStateAction
    {
        public string intName;
        public FsmInt integer2;
        public FsmEvent lessThan;

        public override void OnEnter()
        {
            var value = (int)typeof(PlayerData).GetField(intName, BindingFlags.Public | BindingFlags.Instance)!
                .GetValue(PlayerData.instance)!;
            Finish();
            if (value < integer2.Value)
            {
                Fsm.Event(lessThan);
            }
        }
    }

    /// <summary>IsTrue tells whether the tool is equipped on the current crest.</summary>
    public sealed class CheckIfToolEquipped : FsmStateAction
    {
        public string toolName;

        public bool IsTrue { get; private set; }

        public override void OnEnter()
        {
            IsTrue = PlayerData.instance.ToolEquips.GetData(PlayerData.instance.CurrentCrestID).Slots?
                .Any(slot => slot.EquippedTool == toolName) == true;
            Finish();
        }
    }

    /// <summary>
    /// PlayMaker's FloatMultiply also has an everyFrame option that repeats the product on every
    /// update. This stub multiplies once when the state is entered and finishes at once, so a state
    /// that holds it is multiplied exactly once per entry.
    /// </summary>
    public sealed class FloatMultiply : FsmStateAction
    {
        public FsmFloat floatVariable;
        public FsmFloat multiplyBy;

        public override void OnEnter()
        {
            floatVariable.Value *= multiplyBy.Value;
            Finish();
        }
    }

    /// <summary>Sends trueEvent when the crest in Crest is the one equipped.</summary>
    public sealed class CheckIfCrestEquipped : FsmStateAction
    {
        public FsmObject Crest;
        public FsmEvent trueEvent;

        public override void OnEnter()
        {
            Finish();
            if (Crest.Value && Crest.Value.name == PlayerData.instance.CurrentCrestID)
            {
                Fsm.Event(trueEvent);
            }
        }
    }

    /// <summary>
    /// PlayMaker's SetIntValue takes intValue as an FsmInt and has an everyFrame option. Here
    /// intValue is a plain int, written once on entry, and the action then finishes.
    /// </summary>
    public sealed class SetIntValue : FsmStateAction
    {
        public FsmInt intVariable;
        public int intValue;

        public override void OnEnter()
        {
            intVariable.Value = intValue;
            Finish();
        }
    }

    /// <summary>Finishes once time seconds have passed in the state.</summary>
    public sealed class Wait : FsmStateAction
    {
        private float _elapsed;

        public FsmFloat time;

        /// <summary>
        /// PlayMaker's Wait finishes on entry when time is zero or less. Here the check runs only
        /// in OnUpdate. For time 0 the action stays running through Enter's finish check, then
        /// finishes on the next frame's update, so FINISHED comes one frame later than in
        /// PlayMaker.
        /// </summary>
        public override void OnEnter() => _elapsed = 0f;

        public override void OnUpdate()
        {
            if ((_elapsed += Time.deltaTime) >= time.Value)
            {
                Finish();
            }
        }
    }

    /// <summary>Plays the named clip on the owner's sprite animator.</summary>
    public sealed class Tk2dPlayAnimation : FsmStateAction
    {
        public string clipName;

        public override void OnEnter()
        {
            tk2dSpriteAnimator animator = Owner.GetComponent<tk2dSpriteAnimator>();
            animator.Play(animator.GetClipByName(clipName));
            Finish();
        }
    }

    /// <summary>Would tell the game's listeners of the event; nothing listens in the stand-in.</summary>
    public sealed class SendEventToRegister : FsmStateAction
    {
        public string eventName;

        public override void OnEnter() => Finish();
    }

    /// <summary>Would refill the equipped tools; the stand-in has no tool counts to refill.</summary>
    public sealed class TryReplenishTools : FsmStateAction
    {
        public override void OnEnter() => Finish();
    }
}
