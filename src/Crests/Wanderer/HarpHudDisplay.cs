/*
 * Adds a component to every bind orb HUD frame once it wakes. Each late update, it shows the
 * harp's filling stage as a frozen frame of the Wanderer full-orb clip. The frame is only set when
 * the stage changes and the animator is idle or stopped. When the harp empties, a frozen full clip
 * is switched back to the idle clip.
 */
using HarmonyLib;
using UnityEngine;

namespace RebalancedCrests.Crests.Wanderer;

/// <summary>
/// Shows how far the Critical Strike harp is filled on the Wanderer's bind
/// orb frame, using the frames of its full animation.
/// </summary>
[HarmonyPatch]
internal sealed class HarpHudDisplay : MonoBehaviour
{
    private BindOrbHudFrame _frame;
    /// <summary>
    /// Stage frozen on screen, or -1 when none is shown. Comparing against it avoids restarting the
    /// clip every frame.
    /// </summary>
    private int _shownStage = -1;

    [HarmonyPatch(typeof(BindOrbHudFrame), "Awake")]
    [HarmonyPostfix]
    private static void Attach(BindOrbHudFrame __instance)
    {
        __instance.gameObject.AddComponent<HarpHudDisplay>()._frame = __instance;
    }

    private void LateUpdate()
    {
        CriticalStrikeTweak harp = CriticalStrikeTweak.Instance;
        BindOrbHudFrame frame = _frame;
        tk2dSpriteAnimator animator = frame.animator;
        // Only a frame currently using the Wanderer animation set shows the harp.
        bool wanderer = frame.isActive && ReferenceEquals(frame.currentFrameAnims, frame.wandererFrameAnims);

        // A missing or inactive harp, or a non-Wanderer frame, gives -1.
        int stage = harp is { IsActive: true } && wanderer ? harp.FillingStage : -1;
        tk2dSpriteAnimationClip fullClip = frame.animProxy.GetClip(frame.wandererFullAnim);

        // Another clip has replaced the shown stage.
        if (_shownStage >= 0 && !ReferenceEquals(animator.CurrentClip, fullClip))
        {
            _shownStage = -1;
        }
        if (stage == _shownStage)
        {
            return;
        }

        var idle = frame.animProxy.GetClip(frame.wandererFrameAnims.Idle);
        if (stage >= 0)
        {
            // Leaves any non-idle animation alone. _shownStage is not updated, so the stage is
            // retried on the next frame.
            if (fullClip == null || (animator.Playing && !ReferenceEquals(animator.CurrentClip, idle)))
            {
                return;
            }
            // Playing from the stage frame and stopping at once keeps that fill frame on screen.
            animator.PlayFromFrame(fullClip, stage);
            animator.Stop();
        }
        else if (wanderer && harp is { HarpFull: false } &&
                 ReferenceEquals(animator.CurrentClip, fullClip) && !animator.Playing)
        {
            animator.Play(idle);
        }

        _shownStage = stage;
    }
}
