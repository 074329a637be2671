/*
 * Stand-in for the parts of the Unity engine that the crest dump only reads: renderers, colliders,
 * physics, the animation system and the engine's settings. Plain values, no simulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new(1f, 1f, 1f);
    }

    public class Sprite : Object
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
    }

    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new();

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
    }

    public class PolygonCollider2D : Collider2D
    {
        public int pathCount => 1;
        public Vector2[] points { get; set; } = [];
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new(1f, 1f);
        public float edgeRadius { get; set; }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
    }

    public enum CapsuleDirection2D { Vertical, Horizontal }

    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = [];
    }

    public class PhysicsMaterial2D : Object
    {
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezeRotation = 4 }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
    }

    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum WrapMode { Default, Once, Loop, PingPong, ClampForever }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = [];
    }

    /// <summary>A clip whose curves set the local position of named children over time.</summary>
    public class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = [];
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public Dictionary<string, AnimationCurve> positionX { get; } = new();

        public void SampleAnimation(GameObject target, float time)
        {
            foreach (var (path, curve) in positionX)
            {
                Transform t = path == "" ? target.transform : target.transform.Find(path);
                t.localPosition = new Vector3(curve.Evaluate(time), t.localPosition.y, t.localPosition.z);
            }
        }
    }

    public sealed class AnimationEvent
    {
        public float time;
        public string functionName;
        public float floatParameter;
        public int intParameter;
        public string stringParameter;
        public Object objectReferenceParameter;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = outTangent = 0f;
        }
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; set; }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        // Linear between keys, held flat outside them.
        public float Evaluate(float time)
        {
            Keyframe before = keys.LastOrDefault(k => k.time <= time, keys[0]);
            Keyframe after = keys.FirstOrDefault(k => k.time >= time, keys[^1]);
            return after.time <= before.time
                ? before.value
                : Mathf.Lerp(before.value, after.value, (time - before.time) / (after.time - before.time));
        }
    }

    public static class LayerMask
    {
        public static string LayerToName(int layer) => layer switch
        {
            0 => "Default",
            1 => "TransparentFX",
            2 => "Ignore Raycast",
            4 => "Water",
            5 => "UI",
            _ => "",
        };
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public struct Resolution
    {
        public int width, height;

        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        public static Resolution currentResolution => new() { width = 1920, height = 1080 };
    }

    public enum SimulationMode2D { FixedUpdate, Update, Script }

    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new(0f, -9.81f);
        public static int velocityIterations { get; set; } = 8;
        public static int positionIterations { get; set; } = 3;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode2D simulationMode { get; set; }
    }

    public static class Resources
    {
        /// <summary>Every live behaviour of that type; loaded assets are not tracked here.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            EngineLoop.Behaviours.Where(type.IsInstanceOfType).ToArray<Object>();
    }
}
