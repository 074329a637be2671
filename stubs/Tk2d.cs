/*
 * Stand-in for tk2d, the 2D toolkit whose sprite animator plays the hero's and the HUD's clips.
 * The animator keeps the clip, frame and playing state it is told; frames do not advance by time.
 */
using System.Linq;
using UnityEngine;

public class tk2dSpriteAnimationFrame
{
    public bool triggerEvent;
    public string eventInfo = "";
    public int eventInt;
    public float eventFloat;
}

public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }

    public string name;
    public float fps = 12f;
    public tk2dSpriteAnimationFrame[] frames = [];
    public WrapMode wrapMode;
    public int loopStart;
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = [];

    public tk2dSpriteAnimationClip GetClipByName(string clipName) => clips.FirstOrDefault(c => c.name == clipName);
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
}

public class tk2dSprite : MonoBehaviour
{
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;

    public tk2dSpriteAnimationClip CurrentClip { get; private set; }
    public int CurrentFrame { get; private set; }
    public bool Playing { get; private set; }
    public float ClipFps { get; set; }

    public tk2dSpriteAnimationClip GetClipByName(string clipName) => Library ? Library.GetClipByName(clipName) : null;

    public void Play(tk2dSpriteAnimationClip clip) => PlayFromFrame(clip, 0);

    public void PlayFromFrame(int frame) => PlayFromFrame(CurrentClip, frame);

    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame)
    {
        CurrentClip = clip;
        CurrentFrame = frame;
        ClipFps = clip.fps;
        Playing = true;
    }

    public void Stop() => Playing = false;
}
