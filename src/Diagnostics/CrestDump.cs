/*
 * On the first HeroStarted event after Init, and only while the config switch is on, waits three
 * seconds of real time, recreates a dump folder and writes a series of text files about crests,
 * hero configs, hierarchies, settings, FSMs, animation libraries and animator timelines. Each file
 * comes from one dump method run through Step, which logs a failure and lets the next step go on.
 * The steps share static collections: Format hands every Unity object it prints to Track, which
 * queues it in Pending, and hierarchy walks gather FSMs, Animators and component types. Later
 * steps read what earlier steps gathered, so the order of the Step calls matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HutongGames.PlayMaker;
using RebalancedCrests.Core;
using UnityEngine;

namespace RebalancedCrests.Diagnostics
{
    /// <summary>
    /// Diagnostic tool: writes everything relevant about the crests, their heroconfigs, the
    /// config overrides and move attachments, and the FSMs they reference, to a folder inside
    /// BepInEx once a save is loaded.
    /// </summary>
    internal static class CrestDump
    {
        /// <summary>
        /// DeclaredOnly makes each type in the chain report only its own fields, because
        /// AppendFields walks the base types itself; without it, inherited fields would be listed
        /// once per level.
        /// </summary>
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// DeclaredOnly is added where this is used, in AppendStatics, so each type shows only the
        /// statics it declares itself.
        /// </summary>
        private const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Upper bound on Tracked. Once it is reached, Track queues nothing more, but Format still
        /// prints such objects by name or path.
        /// </summary>
        private const int MaxReferencedObjects = 2000;
        /// <summary>
        /// Transform budget given to AppendHierarchy for each referenced GameObject, so a large
        /// external object cannot flood referenced-objects.txt.
        /// </summary>
        private const int MaxReferencedTransforms = 200;
        /// <summary>
        /// Limits how deep Format goes into nested HutongGames values, which also stops cycles
        /// between such values.
        /// </summary>
        private const int MaxFormatDepth = 4;
        /// <summary>
        /// Animator clips are sampled at 60 steps per second; a 0.5 s clip gives roughly 31
        /// samples, the last clamped to the clip length.
        /// </summary>
        private const float SampleStep = 1f / 60f;

        // Asset types that are not followed when they turn up in dumped fields
        private static readonly HashSet<string> IgnoredAssetTypes = new ()
        {
            "VibrationDataAsset", "PS5VibrationData", "GamepadVibration", "RandomAudioClipTable",
            "MusicCue", "AchievementsList", "Quest", "QuestBoardList", "QuestTargetPlayerDataBools",
            "ShopItemList", "CollectableItemBasic", "CollectableItemMementoList"
        };

        /// <summary>
        /// Every object ever queued, used to skip duplicates. It is never cleared, and _dumped
        /// stops a second run from starting.
        /// </summary>
        private static readonly HashSet<UnityEngine.Object> Tracked = new ();
        /// <summary>
        /// Objects waiting to be written to referenced-objects.txt. Writing one formats its fields,
        /// which can call Track and queue more, so referenced objects are followed breadth-first.
        /// </summary>
        private static readonly Queue<UnityEngine.Object> Pending = new ();
        /// <summary>
        /// tk2d animation libraries gathered by Track and DumpClips, all written together by
        /// DumpLibraries.
        /// </summary>
        private static readonly HashSet<tk2dSpriteAnimation> Libraries = new ();
        /// <summary>
        /// Filled by AppendComponent and read by DumpAnimatorTimelines, so it only holds animators
        /// met in hierarchies dumped earlier.
        /// </summary>
        private static readonly HashSet<Animator> Animators = new ();
        /// <summary>
        /// Component types seen by AppendHierarchy; DumpStatics lists their static fields.
        /// </summary>
        private static readonly HashSet<Type> ComponentTypes = new ();
        /// <summary>
        /// FSMs to write; DumpFsms keeps working until every one gathered here, including ones
        /// added while it runs, has a file.
        /// </summary>
        private static readonly HashSet<PlayMakerFSM> Fsms = new ();

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Set before the coroutine starts, so the dump is attempted at most once per run even if
        /// it later fails or the coroutine is stopped.
        /// </summary>
        private static bool _dumped;
        /// <summary>
        /// Track leaves out objects under this transform because hero-hierarchy.txt already covers
        /// them. It is assigned before any step that can call Track.
        /// </summary>
        private static Transform _heroRoot;

        private static string DumpDir => Path.Combine(Paths.BepInExRootPath, "RebalancedCrests-dump");

        /// <summary>
        /// Must run before the HeroStarted event fires. The config value is read on each event, so
        /// turning it on takes effect at the next hero start if no dump has run yet.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Debug", "Dump crest data", false,
                "Write crest and FSM data to a dump folder when a save is loaded. The folder is BepInEx/RebalancedCrests-dump.");
            HeroEvents.HeroStarted += OnHeroStarted;
        }

        private static void OnHeroStarted(HeroController hero)
        {
            if (!_enabled.Value || _dumped)
            {
                return;
            }

            // Marked first, so a second HeroStarted during the three-second wait does not start a
            // second coroutine.
            _dumped = true;
            // The coroutine runs on the hero's component. If the hero is destroyed or deactivated
            // during the wait, Unity stops it, and with _dumped already true no dump happens.
            hero.StartCoroutine(DumpDelayed(hero));
        }

        private static IEnumerator DumpDelayed(HeroController hero)
        {
            // Real-time wait, unaffected by Time.timeScale, so the scene has time to settle before
            // anything is read.
            yield return new WaitForSecondsRealtime(3f);

            _heroRoot = hero.transform;

            // A recursive delete removes files from an earlier run. Otherwise WriteFsmFile would
            // number new FSM files around stale ones.
            if (Directory.Exists(DumpDir))
            {
                Directory.Delete(DumpDir, true);
            }

            Directory.CreateDirectory(DumpDir);

            // These steps run before referenced-objects.txt because their printed fields queue
            // referenced objects in Pending, and their hierarchy walks gather FSMs, Animators and
            // component types.
            Step("crests.txt", DumpCrests);
            Step("hero-configs.txt", () => DumpHeroConfigs(hero));
            Step("hero-hierarchy.txt", () => DumpHierarchy(hero.transform));
            Step("hero-controller.txt", () => DumpHeroController(hero));
            Step("input-handler.txt", DumpInputHandler);
            Step("global-settings.txt", DumpGlobalSettings);
            Step("tools.txt", DumpTools);
            Step("engine-settings.txt", DumpEngineSettings);

            // Includes FSMs on inactive children, which AppendHierarchy in the hero-hierarchy step
            // already added. The set ignores duplicates.
            foreach (var fsm in hero.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                Fsms.Add(fsm);
            }

            // Drains Pending. DumpFsms may append further batches to this same file, so it has to
            // come after the first write.
            Step("referenced-objects.txt", DumpReferencedObjects);
            Step("fsm-files", DumpFsms);
            // Statics, libraries and timelines come last because they read ComponentTypes,
            // Libraries and Animators, and every earlier step can add to these.
            Step("statics.txt", DumpStatics);
            Step("animations-tk2d.txt", DumpLibraries);
            Step("animator-timelines.txt", DumpAnimatorTimelines);

            _log.LogInfo("Crest data dumped to " + DumpDir);
        }

        /// <summary>
        /// Runs one dump and writes its text. A null result means the step wrote its own files, as
        /// DumpFsms does. On an exception, that step's text is lost and only a log line remains.
        /// </summary>
        private static void Step(string name, Func<string> dump)
        {
            try
            {
                var text = dump();
                if (text != null)
                {
                    File.WriteAllText(Path.Combine(DumpDir, name), text);
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"Crest dump step {name} failed: {ex}");
            }
        }

        private static string DumpCrests()
        {
            var sb = new StringBuilder();

            foreach (var crest in ToolItemManager.GetAllCrests())
            {
                sb.AppendLine($"== Crest {crest.name} (hidden={crest.IsHidden}, previous={Name(crest.previousVersion)}) ==");

                for (int i = 0; i < crest.Slots.Length; i++)
                {
                    var slot = crest.Slots[i];
                    sb.AppendLine($"  slot[{i}] type={slot.Type} locked={slot.IsLocked} binding={slot.AttackBinding} pos={slot.Position} nav(u/d/l/r)={slot.NavUpIndex}/{slot.NavDownIndex}/{slot.NavLeftIndex}/{slot.NavRightIndex}");
                }

                sb.AppendLine("  fields:");
                // With the default stop type, every field declared between the crest's runtime
                // type and ScriptableObject is listed.
                AppendFields(sb, crest, "    ");

                var config = crest.HeroConfig;
                sb.AppendLine($"  heroConfig={Name(config)} ({config?.GetType().Name}, instanceId={config?.GetInstanceID()})");

                if (config != null)
                {
                    AppendFields(sb, config, "    ");
                    // DumpClips also adds the library to Libraries, so the same clips appear again
                    // in animations-tk2d.txt.
                    sb.Append(DumpClips(config.heroAnimOverrideLib, "    "));
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string DumpHeroConfigs(HeroController hero)
        {
            var sb = new StringBuilder();
            AppendConfigGroups(sb, "configs", hero.configs);
            AppendConfigGroups(sb, "specialConfigs", hero.specialConfigs);
            return sb.ToString();
        }

        private static void AppendConfigGroups(StringBuilder sb, string label, HeroController.ConfigGroup[] groups)
        {
            // A missing array writes nothing for that label.
            if (groups == null)
            {
                return;
            }

            for (int i = 0; i < groups.Length; i++)
            {
                var group = groups[i];
                sb.AppendLine($"== {label}[{i}] config={Name(group.Config)} (instanceId={group.Config?.GetInstanceID()}) activeRoot={PathOf(group.ActiveRoot)} ==");

                if (group.Config != null)
                {
                    sb.AppendLine($"  config values ({group.Config.GetType().Name}):");
                    AppendFields(sb, group.Config, "    ");
                    sb.Append(DumpClips(group.Config.heroAnimOverrideLib, "    "));
                }

                // Pairs each label with its move object so every move gets a line. A missing
                // object prints as "null" through PathOf and Name, and no hierarchy follows it.
                foreach (var (move, obj) in new (string, GameObject)[]
                {
                    ("NormalSlash", group.NormalSlashObject), ("AlternateSlash", group.AlternateSlashObject),
                    ("UpSlash", group.UpSlashObject), ("AltUpSlash", group.AltUpSlashObject),
                    ("DownSlash", group.DownSlashObject), ("AltDownSlash", group.AltDownSlashObject),
                    ("WallSlash", group.WallSlashObject), ("DashStab", group.DashStab),
                    ("DashStabAlt", group.DashStabAlt), ("ChargeSlash", group.ChargeSlash),
                    ("TauntSlash", group.TauntSlash)
                })
                {
                    sb.AppendLine($"  {move}: {PathOf(obj)}");

                    if (obj != null)
                    {
                        // No budget, so each move object's full subtree is written.
                        AppendHierarchy(sb, obj.transform, "    ", int.MaxValue);
                    }
                }

                sb.AppendLine();
            }
        }

        private static string DumpHierarchy(Transform root)
        {
            var sb = new StringBuilder();
            AppendHierarchy(sb, root, "", int.MaxValue);
            return sb.ToString();
        }

        /// <summary>Describes a transform and recurses into its children, up to budget objects.</summary>
        private static int AppendHierarchy(StringBuilder sb, Transform t, string indent, int budget)
        {
            var go = t.gameObject;
            // Transform is left out because its values are on the summary line. Null entries, such
            // as components whose script is missing, are dropped.
            var components = t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).ToArray();

            sb.AppendLine($"{indent}{t.name} (path={PathOf(go)}, activeSelf={go.activeSelf}, tag={go.tag}, layer={LayerMask.LayerToName(go.layer)}, localPos={V(t.localPosition)}, localScale={V(t.localScale)}, localRot={V(t.localEulerAngles)}) [{string.Join(", ", components.Select(c => c.GetType().Name))}]");

            foreach (var component in components)
            {
                // Recorded so DumpStatics can later list this type's static fields.
                ComponentTypes.Add(component.GetType());
                AppendComponent(sb, component, indent + "  | ");
            }

            int used = 1;

            foreach (Transform child in t)
            {
                if (used >= budget)
                {
                    sb.AppendLine(indent + "  ... (children truncated)");
                    break;
                }

                used += AppendHierarchy(sb, child, indent + "  ", budget - used);
            }

            return used;
        }

        private static void AppendComponent(StringBuilder sb, Component component, string indent)
        {
            // Case order matters. ParticleSystemRenderer must come before Renderer. PlayMakerFSM
            // and Animator are Behaviours, so they must come before the Behaviour case, or their
            // special handling would be skipped.
            switch (component)
            {
                case MeshFilter:
                case ParticleSystemRenderer:
                    // Nothing worth listing
                    break;

                case PlayMakerFSM fsm:
                    // FSMs met in any walked hierarchy, including referenced GameObjects, are
                    // written later by DumpFsms.
                    Fsms.Add(fsm);
                    sb.AppendLine($"{indent}PlayMakerFSM enabled={fsm.enabled} name='{fsm.FsmName}' (see fsm file)");
                    break;

                case Renderer renderer:
                    sb.AppendLine($"{indent}{renderer.GetType().Name} enabled={renderer.enabled} sortingLayer={renderer.sortingLayerName} order={renderer.sortingOrder}");
                    break;

                case ParticleSystem ps:
                    sb.AppendLine($"{indent}ParticleSystem duration={ps.main.duration} loop={ps.main.loop} playOnAwake={ps.main.playOnAwake}");
                    break;

                case PolygonCollider2D poly:
                    sb.AppendLine($"{indent}PolygonCollider2D enabled={poly.enabled} trigger={poly.isTrigger} offset={V(poly.offset)} paths={poly.pathCount} points=[{string.Join(" ", poly.points.Select(p => $"({p.x:0.###},{p.y:0.###})"))}]");
                    break;

                case BoxCollider2D box:
                    sb.AppendLine($"{indent}BoxCollider2D enabled={box.enabled} trigger={box.isTrigger} offset={V(box.offset)} size={V(box.size)} edgeRadius={box.edgeRadius}");
                    break;

                case CircleCollider2D circle:
                    sb.AppendLine($"{indent}CircleCollider2D enabled={circle.enabled} trigger={circle.isTrigger} offset={V(circle.offset)} radius={circle.radius}");
                    break;

                case CapsuleCollider2D capsule:
                    sb.AppendLine($"{indent}CapsuleCollider2D enabled={capsule.enabled} trigger={capsule.isTrigger} offset={V(capsule.offset)} size={V(capsule.size)} direction={capsule.direction}");
                    break;

                case EdgeCollider2D edge:
                    sb.AppendLine($"{indent}EdgeCollider2D enabled={edge.enabled} trigger={edge.isTrigger} offset={V(edge.offset)} points=[{string.Join(" ", edge.points.Select(p => $"({p.x:0.###},{p.y:0.###})"))}]");
                    break;

                case Rigidbody2D body:
                    sb.AppendLine($"{indent}Rigidbody2D type={body.bodyType} simulated={body.simulated} gravityScale={body.gravityScale} mass={body.mass} linearDamping={body.linearDamping} angularDamping={body.angularDamping} interpolation={body.interpolation} collision={body.collisionDetectionMode} constraints={body.constraints} material={Name(body.sharedMaterial)}");
                    break;

                case Animator animator:
                    Animators.Add(animator);
                    sb.AppendLine($"{indent}Animator enabled={animator.enabled} speed={animator.speed} updateMode={animator.updateMode} cullingMode={animator.cullingMode} controller={Name(animator.runtimeAnimatorController)} (timeline in animator-timelines.txt)");

                    if (animator.runtimeAnimatorController != null)
                    {
                        foreach (var clip in animator.runtimeAnimatorController.animationClips)
                        {
                            // Formatting the object parameter of each event also passes that
                            // object to Track.
                            var events = string.Join(" ", clip.events.Select(e => $"{e.time:0.####}s:{e.functionName}(f={e.floatParameter},i={e.intParameter},s='{e.stringParameter}',o={Format(e.objectReferenceParameter)})"));
                            sb.AppendLine($"{indent}  clip {clip.name}: length={clip.length:0.####}s fps={clip.frameRate} loop={clip.isLooping} legacy={clip.legacy} wrap={clip.wrapMode} events=[{events}]");
                        }
                    }

                    break;
                case Behaviour behaviour:
                    sb.AppendLine($"{indent}{component.GetType().Name} enabled={behaviour.enabled}");
                    // Fields declared on the component's own types, stopping before MonoBehaviour.
                    AppendFields(sb, component, indent + "  ", typeof(MonoBehaviour));
                    break;

                default:
                    sb.AppendLine(indent + component.GetType().Name);
                    // Fields stop before Component for components that are not Behaviours.
                    AppendFields(sb, component, indent + "  ", typeof(Component));
                    break;
            }
        }

        private static string DumpHeroController(HeroController hero)
        {
            var sb = new StringBuilder();

            sb.AppendLine("== HeroController fields ==");
            AppendFields(sb, hero, "  ", typeof(MonoBehaviour));

            sb.AppendLine();
            sb.AppendLine("== HeroController constants and statics ==");
            AppendStatics(sb, typeof(HeroController), "  ");

            var anim = hero.GetComponent<HeroAnimationController>();

            if (anim != null)
            {
                sb.AppendLine();
                sb.AppendLine("== HeroAnimationController fields ==");
                AppendFields(sb, anim, "  ", typeof(MonoBehaviour));
                AppendStatics(sb, typeof(HeroAnimationController), "  ");
            }

            sb.AppendLine();
            sb.AppendLine("== PlayerData ==");
            // Stopping at object lists PlayerData's fields from every level of its type chain.
            AppendFields(sb, PlayerData.instance, "  ", typeof(object));

            return sb.ToString();
        }

        private static string DumpInputHandler()
        {
            var sb = new StringBuilder();
            // Static fields of InputHandler are written even when no instance is found.
            var handler = UnityEngine.Object.FindAnyObjectByType<InputHandler>();

            sb.AppendLine("== InputHandler " + Name(handler) + " ==");

            if (handler != null)
            {
                AppendFields(sb, handler, "  ", typeof(MonoBehaviour));
            }

            AppendStatics(sb, typeof(InputHandler), "  ");
            return sb.ToString();
        }

        private static string DumpGlobalSettings()
        {
            var sb = new StringBuilder();

            // Every concrete ScriptableObject type in the GlobalSettings namespace of the assembly
            // that declares GlobalSettings.Gameplay.
            foreach (var type in typeof(GlobalSettings.Gameplay).Assembly.GetTypes()
                .Where(t => t.Namespace == "GlobalSettings" && !t.IsAbstract && typeof(ScriptableObject).IsAssignableFrom(t)))
            {
                UnityEngine.Object instance = null;

                try
                {
                    // Tries a static parameterless Get. AccessTools.Method returns null when no
                    // such method exists. If the call throws, the error text goes into the file
                    // instead.
                    instance = AccessTools.Method(type, "Get")?.Invoke(null, null) as UnityEngine.Object;
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"== {type.Name}: Get() failed: {ex.GetBaseException().Message} ==");
                }

                // Falls back to any loaded instance, including assets not in a scene, when Get
                // gave nothing.
                instance ??= Resources.FindObjectsOfTypeAll(type).FirstOrDefault();

                sb.AppendLine($"== {type.FullName} ({Name(instance)}) ==");

                if (instance != null)
                {
                    AppendFields(sb, instance, "  ");
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string DumpTools()
        {
            var sb = new StringBuilder();

            // Null entries in the tool list are skipped.
            foreach (var tool in ManagerSingleton<ToolItemManager>.Instance.toolItems)
            {
                if (tool == null)
                {
                    continue;
                }

                sb.AppendLine($"== Tool {tool.name} ({tool.GetType().Name}) ==");
                AppendFields(sb, tool, "  ");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string DumpEngineSettings()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Time.fixedDeltaTime = {Time.fixedDeltaTime}");
            sb.AppendLine($"Time.maximumDeltaTime = {Time.maximumDeltaTime}");
            sb.AppendLine($"Time.timeScale = {Time.timeScale}");
            sb.AppendLine($"Application.targetFrameRate = {Application.targetFrameRate}");
            sb.AppendLine($"QualitySettings.vSyncCount = {QualitySettings.vSyncCount}");
            sb.AppendLine($"Screen.currentResolution = {Screen.currentResolution}");
            sb.AppendLine($"Physics2D.gravity = {V(Physics2D.gravity)}");
            sb.AppendLine($"Physics2D.velocityIterations = {Physics2D.velocityIterations}");
            sb.AppendLine($"Physics2D.positionIterations = {Physics2D.positionIterations}");
            sb.AppendLine($"Physics2D.defaultContactOffset = {Physics2D.defaultContactOffset}");
            sb.AppendLine($"Physics2D.queriesHitTriggers = {Physics2D.queriesHitTriggers}");
            sb.AppendLine($"Physics2D.simulationMode = {Physics2D.simulationMode}");

            sb.AppendLine();
            sb.AppendLine("Layers:");

            // Unity has 32 layers; unnamed ones are left out.
            for (int i = 0; i < 32; i++)
            {
                var layer = LayerMask.LayerToName(i);

                if (!string.IsNullOrEmpty(layer))
                {
                    sb.AppendLine($"  {i} = {layer}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decides which objects are followed. Libraries are collected separately. Sprite
        /// collections, tools and ignored asset types are dropped. ScriptableObjects, GameObjects
        /// and Components go on, and any other kind of object is not followed. A component stands
        /// for its GameObject, so the whole object is dumped once.
        /// </summary>
        private static void Track(UnityEngine.Object obj)
        {
            switch (obj)
            {
                case tk2dSpriteAnimation library:
                    Libraries.Add(library);
                    return;

                case tk2dSpriteCollectionData:
                case ToolBase:
                    // Sprite collections are not followed, tools and crests have their own files
                    return;

                // This guarded case must stay ahead of the general ScriptableObject case, or
                // ignored assets would be queued.
                case ScriptableObject so when IgnoredAssetTypes.Contains(so.GetType().Name):
                    return;

                case ScriptableObject:
                case GameObject:
                case Component:
                    break;

                default:
                    return;
            }

            var go = obj is Component c ? c.gameObject : obj as GameObject;

            if (go != null)
            {
                // IsChildOf is also true for the hero root itself, so the hero object is skipped
                // too.
                if (_heroRoot != null && go.transform.IsChildOf(_heroRoot))
                {
                    // The hero's own hierarchy is dumped separately and in full
                    return;
                }

                obj = go;
            }

            // The count check comes first, so at the cap nothing new is added to Tracked or
            // Pending.
            if (Tracked.Count < MaxReferencedObjects && Tracked.Add(obj))
            {
                Pending.Enqueue(obj);
            }
        }

        private static string DumpReferencedObjects()
        {
            var sb = new StringBuilder();

            // Writing an object can queue more objects, so the loop runs until the queue is empty.
            // The cap bounds it, because Tracked only grows.
            while (Pending.Count > 0)
            {
                var obj = Pending.Dequeue();

                // Uses Unity's null check, which skips objects destroyed after they were queued.
                if (obj == null)
                {
                    continue;
                }

                try
                {
                    switch (obj)
                    {
                        case GameObject go:
                            // Prefab assets have no valid scene, so they are labelled as assets.
                            sb.AppendLine($"== GameObject {PathOf(go)} (scene={(go.scene.IsValid() ? go.scene.name : "<asset/prefab>")}) ==");
                            AppendHierarchy(sb, go.transform, "  ", MaxReferencedTransforms);

                            foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true))
                            {
                                Fsms.Add(fsm);
                            }

                            break;

                        case FsmTemplate template:
                            sb.AppendLine($"== FsmTemplate {template.name} (see fsm file) ==");
                            // A template has no GameObject, so its FSM is written to its own file
                            // right away.
                            WriteFsmFile("fsmtemplate_" + template.name, DumpFsm(template.fsm, "template " + template.name));
                            break;

                        default:
                            sb.AppendLine($"== {obj.GetType().Name} {obj.name} ==");
                            AppendFields(sb, obj, "  ");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Whatever was already written for this object stays, followed by the error
                    // line.
                    sb.AppendLine("  <dump failed: " + ex.GetType().Name + ": " + ex.Message + ">");
                }

                sb.AppendLine();
            }

            sb.AppendLine($"(tracked {Tracked.Count} objects, cap {MaxReferencedObjects})");
            return sb.ToString();
        }

        /// <summary>
        /// Works in rounds. Writing FSMs formats action fields, which can queue GameObjects.
        /// Draining the queue walks those GameObjects and can add new FSMs to Fsms. The loop ends
        /// when a round finds nothing new. It returns null because the files are written directly.
        /// </summary>
        private static string DumpFsms()
        {
            var done = new HashSet<PlayMakerFSM>();

            while (true)
            {
                // A copy of the FSMs not yet written; destroyed ones are filtered out by Unity's
                // null check.
                var batch = Fsms.Where(f => f != null && !done.Contains(f)).ToList();

                if (batch.Count == 0)
                {
                    break;
                }

                foreach (var fsm in batch)
                {
                    done.Add(fsm);

                    try
                    {
                        WriteFsmFile("fsm_" + PathOf(fsm.gameObject) + "_" + fsm.FsmName,
                            DumpFsm(fsm.Fsm, "'" + fsm.FsmName + "' on " + PathOf(fsm.gameObject)));
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"FSM dump failed for {PathOf(fsm.gameObject)}/{fsm.FsmName}: {ex}");
                    }
                }

                // Objects queued while formatting this round's FSMs are appended to the existing
                // file, and their FSMs join the next round.
                if (Pending.Count > 0)
                {
                    File.AppendAllText(Path.Combine(DumpDir, "referenced-objects.txt"), DumpReferencedObjects());
                }
            }

            return null;
        }

        private static void WriteFsmFile(string baseName, string content)
        {
            // Path slashes become '~' so the hierarchy stays readable in a single file name. For
            // example, "fsm_Hero/Attacks_Control" becomes "fsm_Hero~Attacks_Control"; any other
            // invalid character becomes '_'.
            var name = baseName.Replace('/', '~');

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            var path = Path.Combine(DumpDir, name + ".txt");

            // Same-named FSMs get numbered files: "name (2).txt", then "name (3).txt", and so on.
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(DumpDir, $"{name} ({i}).txt");
            }

            File.WriteAllText(path, content);
        }

        private static string DumpFsm(Fsm fsm, string label)
        {
            var sb = new StringBuilder();
            sb.AppendLine("FSM " + label + ", start state '" + fsm.StartState + "'");

            sb.AppendLine("Variables:");

            // Formatting raw values can also pass referenced objects to Track.
            foreach (var variable in fsm.Variables.GetAllNamedVariablesSorted())
            {
                sb.AppendLine($"  {variable.VariableType} {variable.Name} = {Format(variable.RawValue)}");
            }

            sb.AppendLine("Global transitions:");

            foreach (var transition in fsm.GlobalTransitions)
            {
                sb.AppendLine("  " + transition.EventName + " -> " + transition.ToState);
            }

            foreach (var state in fsm.States)
            {
                sb.AppendLine();
                sb.AppendLine("State '" + state.Name + "'");

                foreach (var transition in state.Transitions)
                {
                    sb.AppendLine("  on " + transition.EventName + " -> " + transition.ToState);
                }

                FsmStateAction[] actions;

                try
                {
                    // Loading the actions can throw. The state's transitions are already written,
                    // and a note replaces its action list.
                    actions = state.Actions;
                }
                catch (Exception ex)
                {
                    sb.AppendLine("  <actions failed to load: " + ex.Message + ">");
                    continue;
                }

                for (int i = 0; i < actions.Length; i++)
                {
                    var action = actions[i];
                    var name = string.IsNullOrEmpty(action.Name) ? "" : " \"" + action.Name + "\"";
                    sb.AppendLine($"  [{i}] {action.GetType().Name}{name}{(action.Enabled ? "" : " (disabled)")}");

                    // Only public instance fields of each action are listed.
                    foreach (var field in action.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        sb.AppendLine("      " + field.Name + " = " + Format(field.GetValue(action)));
                    }
                }
            }

            return sb.ToString();
        }

        private static string DumpStatics()
        {
            var sb = new StringBuilder();

            // Only types from the same assembly as HeroController are included, sorted by full
            // name.
            foreach (var type in ComponentTypes.Where(t => t.Assembly == typeof(HeroController).Assembly).OrderBy(t => t.FullName))
            {
                var body = new StringBuilder();
                AppendStatics(body, type, "  ");

                // Types with no static fields get no header.
                if (body.Length > 0)
                {
                    sb.AppendLine("== " + type.FullName + " ==");
                    sb.Append(body);
                }
            }

            return sb.ToString();
        }

        private static string DumpLibraries()
        {
            var sb = new StringBuilder();

            foreach (var library in Libraries.Where(l => l != null).OrderBy(l => l.name))
            {
                sb.Append(DumpClips(library));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string DumpClips(tk2dSpriteAnimation library, string indent = "")
        {
            var sb = new StringBuilder();

            if (library?.clips == null)
            {
                return sb.ToString();
            }

            // Recording the library here means libraries printed inside crest and config dumps
            // also reach animations-tk2d.txt.
            Libraries.Add(library);
            sb.AppendLine(indent + "animation library " + library.name + ":");

            foreach (var clip in library.clips.Where(c => c != null && !string.IsNullOrEmpty(c.name)))
            {
                // Lists frames that fire an event as index:'info'/int/float; a trigger on frame 3
                // with empty info and zeros prints as 3:''/0/0.
                var triggers = clip.frames == null ? "" : string.Join(" ", clip.frames
                    .Select((f, i) => new { f, i })
                    .Where(x => x.f.triggerEvent)
                    .Select(x => $"{x.i}:'{x.f.eventInfo}'/{x.f.eventInt}/{x.f.eventFloat}"));

                sb.AppendLine($"{indent}  {clip.name}: fps={clip.fps} frames={clip.frames?.Length} wrap={clip.wrapMode} loopStart={clip.loopStart} triggers=[{triggers}]");
            }

            return sb.ToString();
        }

        /// <summary>Samples every Animator controller clip and lists each change of state over time.</summary>
        private static string DumpAnimatorTimelines()
        {
            var sb = new StringBuilder();

            // The sampler parent is inactive, so copies created under it are inactive and their
            // scripts do not start while clips are sampled.
            var sampler = new GameObject("RebalancedCrests dump sampler");
            sampler.SetActive(false);

            try
            {
                foreach (var animator in Animators.Where(a => a != null && a.runtimeAnimatorController != null))
                {
                    sb.AppendLine("== Animator on " + PathOf(animator.gameObject) + " controller=" + Name(animator.runtimeAnimatorController) + " ==");

                    // Distinct keeps a clip that the controller lists more than once from being
                    // sampled twice.
                    foreach (var clip in animator.runtimeAnimatorController.animationClips.Distinct())
                    {
                        sb.AppendLine($"  clip {clip.name}: length={clip.length:0.####}s fps={clip.frameRate}");

                        // A fresh copy for each clip keeps pose changes from one clip out of the
                        // next and leaves the real animator untouched.
                        var instance = UnityEngine.Object.Instantiate(animator.gameObject, sampler.transform);

                        try
                        {
                            Dictionary<string, string> previous = null;

                            // Time advances by SampleStep and is clamped to the clip length, so
                            // the final sample lands exactly on the end and stops the loop. A
                            // zero-length clip is sampled once, at time 0.
                            for (float t = 0f; ; t += SampleStep)
                            {
                                var time = Mathf.Min(t, clip.length);
                                clip.SampleAnimation(instance, time);

                                var snapshot = Snapshot(instance.transform);

                                foreach (var kv in snapshot)
                                {
                                    // Prints only entries that are new or changed since the last
                                    // sample, so the first sample prints everything. An entry at
                                    // 0.05 s shows as "(3f@60)".
                                    if (previous == null || !previous.TryGetValue(kv.Key, out var before) || before != kv.Value)
                                    {
                                        sb.AppendLine($"    t={time:0.####}s ({time * 60f:0.#}f@60) {kv.Key}: {kv.Value}");
                                    }
                                }

                                previous = snapshot;

                                if (time >= clip.length)
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine("    <sampling failed: " + ex.GetType().Name + ": " + ex.Message + ">");
                        }
                        finally
                        {
                            // Unity destroys objects at the end of the frame, so all copies made
                            // in this step stay alive until that frame ends.
                            UnityEngine.Object.Destroy(instance);
                        }
                    }

                    sb.AppendLine();
                }
            }
            finally
            {
                // Destroying the sampler also destroys any copies still under it.
                UnityEngine.Object.Destroy(sampler);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a flat map of root and descendants, inactive ones included, keyed by relative
        /// path and property. Siblings with the same name share a key, so the later one overwrites
        /// the earlier.
        /// </summary>
        private static Dictionary<string, string> Snapshot(Transform root)
        {
            var result = new Dictionary<string, string>();

            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                var key = t == root ? "." : RelativePath(root, t);

                result[key + " active"] = t.gameObject.activeSelf.ToString();
                result[key + " transform"] = "pos=" + V(t.localPosition) + " scale=" + V(t.localScale) + " rot=" + V(t.localEulerAngles);

                foreach (var component in t.GetComponents<Component>())
                {
                    switch (component)
                    {
                        // SpriteRenderer must come before the general Renderer case to record its
                        // sprite and color.
                        case SpriteRenderer sprite:
                            result[key + " " + sprite.GetType().Name + ".enabled"] = sprite.enabled.ToString();
                            result[key + " SpriteRenderer.sprite/color"] = $"{Name(sprite.sprite)} {sprite.color}";
                            break;

                        case Renderer other:
                            result[key + " " + other.GetType().Name + ".enabled"] = other.enabled.ToString();
                            break;

                        case Collider2D collider:
                            result[key + " " + collider.GetType().Name + ".enabled"] = collider.enabled.ToString();
                            break;

                        case Behaviour behaviour when !(behaviour is Animator):
                            // Animators are left out of the snapshot
                            result[key + " " + behaviour.GetType().Name + ".enabled"] = behaviour.enabled.ToString();
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Walks from the runtime type up to, but not including, stopAt (default ScriptableObject)
        /// or object, printing each declared field. Nested serializable plain values are expanded
        /// at most two levels below the starting object: depth 0 expands to 1, depth 1 expands to
        /// 2, and depth 2 stops.
        /// </summary>
        private static void AppendFields(StringBuilder sb, object obj, string indent, Type stopAt = null, int depth = 0)
        {
            if (obj == null)
            {
                return;
            }

            stopAt ??= typeof(ScriptableObject);

            for (var t = obj.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(InstanceFields))
                {
                    object value;

                    try
                    {
                        value = field.GetValue(obj);
                    }
                    catch (Exception ex)
                    {
                        // The value becomes error text and is then quoted by Format like any other
                        // string.
                        value = "<error " + ex.GetType().Name + ">";
                    }

                    sb.AppendLine(indent + field.Name + " = " + Format(value));

                    if (depth < 2 && IsNestedData(value))
                    {
                        AppendFields(sb, value, indent + "    ", typeof(object), depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Dumps static and const fields declared directly on a type, skipping compiler-generated
        /// fields of generic type.
        /// </summary>
        private static void AppendStatics(StringBuilder sb, Type type, string indent)
        {
            foreach (var field in type.GetFields(StaticFields | BindingFlags.DeclaredOnly))
            {
                if (field.FieldType.IsGenericType && field.Name.Contains("<"))
                {
                    continue;
                }

                try
                {
                    sb.AppendLine(indent + (field.IsLiteral ? "const " : "static ") + field.Name + " = " + Format(field.GetValue(null)));
                }
                catch (Exception ex)
                {
                    sb.AppendLine(indent + field.Name + " = <error " + ex.GetType().Name + ">");
                }
            }
        }

        private static bool IsNestedData(object value)
        {
            // These kinds are printed inline by Format, not expanded field by field.
            if (value == null || value is UnityEngine.Object || value is string || value is Array || value is System.Collections.ICollection || value is NamedVariable || value is AnimationCurve)
            {
                return false;
            }

            var type = value.GetType();

            if (type.IsPrimitive || type.IsEnum || type.Namespace == "UnityEngine" || type.Namespace == "System")
            {
                return false;
            }

            // Serializable classes and any remaining structs count as plain data to expand.
            return type.IsSerializable || type.IsValueType;
        }

        private static string Format(object value)
        {
            return Format(value, 0);
        }

        /// <summary>
        /// Produces one line per value. As a side effect, every live Unity object it prints is
        /// passed to Track; this is how referenced objects are discovered.
        /// </summary>
        private static string Format(object value, int depth)
        {
            switch (value)
            {
                case null:
                    return "null";

                case UnityEngine.Object obj:
                    // Unity's bool check also treats destroyed objects as null.
                    if (!obj)
                    {
                        return "null";
                    }

                    Track(obj);

                    return obj is GameObject || obj is Component
                        ? PathOf(obj) + " (" + obj.GetType().Name + ")"
                        : obj.name + " (" + obj.GetType().Name + ")";

                case string s:
                    return "\"" + s + "\"";

                case NamedVariable named:
                    return named.UseVariable ? "<var " + named.Name + ">" : named.IsNone ? "<none>" : Format(named.RawValue, depth + 1);

                case FsmEvent evt:
                    return "<event " + evt.Name + ">";

                case FsmOwnerDefault owner:
                    return owner.OwnerOption != OwnerDefaultOption.UseOwner ? Format(owner.GameObject, depth + 1) : "<owner>";

                case AnimationCurve curve:
                    return $"curve(pre={curve.preWrapMode}, post={curve.postWrapMode}, keys=[{string.Join(" ", curve.keys.Select(k => $"(t={k.time:0.####}, v={k.value:0.####}, in={k.inTangent:0.###}, out={k.outTangent:0.###})"))}])";

                case Vector2 v2:
                    return V(v2);

                case Vector3 v3:
                    return V(v3);

                case Array array:
                    // At most 64 elements are printed; an array of 100 shows "(100)[" with 64
                    // items, then ", ...".
                    return $"({array.Length})[" + string.Join(", ", array.Cast<object>().Take(64).Select(o => Format(o, depth + 1))) + (array.Length > 64 ? ", ..." : "") + "]";

                case System.Collections.IList list:
                    return $"({list.Count})[" + string.Join(", ", list.Cast<object>().Take(64).Select(o => Format(o, depth + 1))) + (list.Count > 64 ? ", ..." : "") + "]";

                default:
                    var type = value.GetType();

                    // Other HutongGames types, like FsmVar and FsmEventTarget, are shown by their public fields
                    if (depth < MaxFormatDepth && type.Namespace?.StartsWith("HutongGames") == true && !type.IsEnum)
                    {
                        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                        return type.Name + "{" + string.Join(", ", fields.Select(f => f.Name + "=" + SafeGet(f, value, depth))) + "}";
                    }

                    try
                    {
                        return value.ToString();
                    }
                    catch (Exception ex)
                    {
                        return "<error " + ex.GetType().Name + ">";
                    }
            }
        }

        private static string SafeGet(FieldInfo field, object obj, int depth)
        {
            try
            {
                return Format(field.GetValue(obj), depth + 1);
            }
            catch (Exception ex)
            {
                return "<error " + ex.GetType().Name + ">";
            }
        }

        private static string Name(UnityEngine.Object obj)
        {
            return obj ? obj.name : "null";
        }

        /// <summary>
        /// Components and GameObjects give their full path from the root; a component on Slash
        /// under Attacks under Hero gives "Hero/Attacks/Slash". Other objects give just their name.
        /// </summary>
        private static string PathOf(UnityEngine.Object obj)
        {
            var go = obj is Component c ? c.gameObject : obj as GameObject;

            if (!go)
            {
                return Name(obj);
            }

            var path = go.name;

            for (var t = go.transform.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }

            return path;
        }

        /// <summary>
        /// Stops before root. For root R and t at R/A/B the result is "A/B"; a transform outside
        /// root gets its full path.
        /// </summary>
        private static string RelativePath(Transform root, Transform t)
        {
            var path = t.name;

            for (var p = t.parent; p != null && p != root; p = p.parent)
            {
                path = p.name + "/" + path;
            }

            return path;
        }

        /// <summary>
        /// Up to four decimals, with trailing zeros dropped, so 1.5 prints as "1.5".
        /// </summary>
        private static string V(Vector2 v)
        {
            return $"({v.x:0.####}, {v.y:0.####})";
        }

        private static string V(Vector3 v)
        {
            return $"({v.x:0.####}, {v.y:0.####}, {v.z:0.####})";
        }
    }
}
