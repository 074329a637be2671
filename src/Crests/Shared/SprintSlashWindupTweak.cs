/*
 * Shortens the Run-slash windup by adding a timing action to each named antic state of the hero's
 * sprint FSM. The action counts time from when the state is entered. Once the configured windup
 * has passed, it fires FINISHED to move the FSM on and jumps the sprite animation forward to the
 * strike frame. When the tweak is inactive, the action finishes at once and the vanilla timing
 * applies.
 */
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Crests.Shared;

/// <summary>
/// Changes how long the Run-slash winds up before its hit counts.
/// </summary>
internal sealed class SprintSlashWindupTweak : Tweak
{
    private readonly string[] _anticStates;
    /// <summary>
    /// Frame index the animation is skipped to. A negative value turns the skip off.
    /// </summary>
    private readonly int _strikeFrame;

    internal SprintSlashWindupTweak(ConfigFile config, Crest crest, float vanillaSeconds, int strikeFrame,
        params string[] anticStates)
        : base(config, crest, "Run-slash - Shorter windup",
            $"Change the windup of the Run-slash before it can hit. Vanilla: {vanillaSeconds:0.####} seconds.")
    {
        _anticStates = anticStates;
        _strikeFrame = strikeFrame;

        // The range caps the setting at the vanilla windup. The default of 0 ends the windup in
        // OnEnter itself.
        WindupSeconds = config.Bind(crest.Name, "Run-slash - Windup seconds", 0f,
            new ConfigDescription("Windup of the Run-slash in seconds. 0 = it hits the moment you press attack. " +
                $"Values of {vanillaSeconds:0.####} or more behave like vanilla.",
                new AcceptableValueRange<float>(0f, vanillaSeconds)));
    }

    private ConfigEntry<float> WindupSeconds { get; }

    internal override void Apply(HeroController hero)
    {
        foreach (string name in _anticStates)
        {
            FsmState state = hero.sprintFSM.GetState(name);
            // Apply can run more than once on the same hero. Matching on this tweak keeps one
            // action per state instead of stacking copies.
            if (!state.HasAction<WindupAction>(action => action.Tweak == this))
            {
                state.AddAction(new WindupAction(this));
            }
        }
    }

    private sealed class WindupAction : FsmStateAction
    {
        private float _elapsed;

        internal WindupAction(SprintSlashWindupTweak tweak)
        {
            Tweak = tweak;
        }

        internal SprintSlashWindupTweak Tweak { get; }

        /// <summary>
        /// Finish only ends this action. Any vanilla actions in the state keep running with their
        /// own timing.
        /// </summary>
        public override void OnEnter()
        {
            if (!Tweak.IsActive)
            {
                Finish();
                return;
            }

            _elapsed = 0;
            CheckWindup();
        }

        /// <summary>
        /// Example: with a windup of 0.1 s and frames of 0.016 s, elapsed reaches 0.112 on the
        /// seventh update, and the windup ends then.
        /// </summary>
        public override void OnUpdate()
        {
            _elapsed += Time.deltaTime;
            CheckWindup();
        }

        private void CheckWindup()
        {
            if (_elapsed < Tweak.WindupSeconds.Value)
            {
                return;
            }

            // The state name is read before the event, only for the log line.
            string state = State.Name;
            Fsm.Event(FsmEvent.Finished);

            // Skip the animation ahead to the strike frame.
            if (Tweak._strikeFrame >= 0)
            {
                tk2dSpriteAnimator animator = Owner.GetComponent<tk2dSpriteAnimator>();
                // The skip only goes forward, and only when the current clip has that many frames.
                if (animator.CurrentClip != null &&
                    animator.CurrentClip.frames.Length > Tweak._strikeFrame &&
                    animator.CurrentFrame < Tweak._strikeFrame)
                {
                    animator.PlayFromFrame(Tweak._strikeFrame);
                }
            }

            DebugLog.Tweak(Tweak, $"Sprint slash windup ended after {_elapsed:0.000}s in state '{state}'");
        }
    }
}
