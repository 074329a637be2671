/*
 * Stand-in for the game's hero, enemies, attacks and HUD. The hero builds in Awake what its prefab
 * holds in the game: one config group per crest config (the Hunter group first), each with its slash
 * objects, and the "Sprint", "Bind" and "Nail Arts" FSMs with the states the plug-in names. The
 * game's rules are kept plain: damage, Silk, the Reaper's Silk Steal timer, the upgraded Hunter
 * crest's meter and its HUD routine.
 */
using System;
using System.Collections;
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

public enum AttackTypes { Nail, Generic, Weak, Spell }

public enum HitSilkGeneration { Hitbox, SoulPointsOnly }

public struct HitInstance
{
    public GameObject Source;
    public AttackTypes AttackType;
    public int DamageDealt;
    public bool CriticalHit;
    public bool RageHit;
    public HitSilkGeneration SilkGeneration;
}

public class HeroControllerConfig : ScriptableObject
{
    public enum DownSlashTypes { DownSpike, Slash, Custom }

    public float downspikeAnticTime = 0.1f;
    public bool chargeSlashRecoils = true;
    public DownSlashTypes downSlashType;
    public float attackRecoveryTime = 0.15f;
    public tk2dSpriteAnimation heroAnimOverrideLib;

    public float AttackRecoveryTime => attackRecoveryTime;

    public static HeroControllerConfig Create(string name, DownSlashTypes downSlash = DownSlashTypes.DownSpike) =>
        new() { name = name, downSlashType = downSlash };
}

public class HeroControllerStates
{
    public bool attacking;
    public int attackCount;
    public bool isMaggoted;
}

public class HunterUpgCrestState
{
    public int CurrentMeterHits;
}

public class ReaperCrestState
{
    public bool IsInReaperMode;
    public float ReaperModeDurationLeft;
}

public class PlayerAction
{
    public bool IsPressed { get; set; }
}

public class HeroActions
{
    public PlayerAction Up = new();
}

public class InputHandler : MonoBehaviour
{
    public HeroActions inputActions = new();
}

public class HeroController : MonoBehaviour
{
    public ConfigGroup[] configs;
    public ConfigGroup[] specialConfigs = [];
    public HeroControllerStates cState = new();
    public float attack_time;
    public PlayMakerFSM sprintFSM;
    public HunterUpgCrestState hunterUpgState = new();
    public ReaperCrestState reaperState = new();
    public GameObject reaperModeEffect;
    public InputHandler inputHandler;

    public static HeroController instance { get; private set; }
    public static HeroController UnsafeInstance => instance;

    public HunterUpgCrestState HunterUpgState => hunterUpgState;
    public ReaperCrestState ReaperState => reaperState;

    public HeroControllerConfig Config =>
        ToolItemManager.GetCrestByName(PlayerData.instance.CurrentCrestID)?.HeroConfig ?? configs[0].Config;

    /// <summary>A critical hit: 2 % of nail hits with the Wanderer crest at 9 or more Silk.</summary>
    public bool IsWandererLucky =>
        PlayerData.instance.CurrentCrestID == "Wanderer" && PlayerData.instance.silk >= 9 && UnityEngine.Random.value < 0.02f;

    private void Awake()
    {
        instance = this;
        var library = gameObject.AddComponent<tk2dSpriteAnimation>();
        library.clips = new[] { "DownSlash", "v3 Down Slash", "Slash_Charged", "Sprint Attack", "Quick Craft" }
            .Select(clip => new tk2dSpriteAnimationClip { name = clip, frames = Enumerable.Range(0, 4).Select(_ => new tk2dSpriteAnimationFrame()).ToArray() })
            .ToArray();
        var animator = gameObject.AddComponent<tk2dSpriteAnimator>();
        animator.Library = library;
        gameObject.AddComponent<HeroAnimationController>().animator = animator;
        // The Wanderer crest overrides the charged slash with its multi-hit clip.
        var wandererLibrary = new GameObject("Wanderer Anims").AddComponent<tk2dSpriteAnimation>();
        wandererLibrary.transform.SetParent(transform);
        wandererLibrary.clips = [new tk2dSpriteAnimationClip { name = "Slash_Charged" }];
        ToolItemManager.GetCrestByName("Wanderer").HeroConfig.heroAnimOverrideLib = wandererLibrary;
        inputHandler = gameObject.AddComponent<InputHandler>();

        var attacks = new GameObject("Attacks");
        attacks.transform.SetParent(transform);
        configs = ToolItemManager.GetAllCrests().Select(crest => crest.HeroConfig).Distinct()
            .Select(config => new ConfigGroup(config, attacks.transform)).ToArray();

        reaperModeEffect = new GameObject("Reaper Mode Effect");
        reaperModeEffect.transform.SetParent(transform);
        reaperModeEffect.AddComponent<SpriteRenderer>();
        reaperModeEffect.SetActive(false);

        BuildFsms();
    }

    private void Start() => ResetReaperCrestState();

    private void Update()
    {
        if (reaperState.IsInReaperMode && (reaperState.ReaperModeDurationLeft -= Time.deltaTime) <= 0f)
        {
            ResetReaperCrestState();
        }
    }

    public bool IsPaused() => Time.timeScale == 0f;

    public bool CanDash() => !cState.attacking;

    public bool CanDoubleJump() => !cState.attacking;

    public bool CanFloat() => !cState.attacking;

    public void TakeDamage(int damageAmount)
    {
        PlayerData.instance.health -= damageAmount;
        ResetHunterUpgCrestState();
        ResetReaperCrestState();
    }

    public void DoSpecialDamage(int damageAmount)
    {
        PlayerData.instance.health -= damageAmount;
        ResetHunterUpgCrestState();
    }

    public void ResetHunterUpgCrestState() => hunterUpgState.CurrentMeterHits = 0;

    public void ResetReaperCrestState()
    {
        reaperState.IsInReaperMode = false;
        reaperState.ReaperModeDurationLeft = 0f;
        reaperModeEffect.SetActive(false);
    }

    /// <summary>Silk fragments an enemy drops for a hit during Silk Steal: 1 to 3.</summary>
    public int GetReaperPayout() => UnityEngine.Random.Range(1, 4);

    /// <summary>A finished bind with the Reaper crest starts Silk Steal for 10 seconds.</summary>
    public void BindCompleted()
    {
        if (PlayerData.instance.CurrentCrestID == "Reaper")
        {
            reaperState.IsInReaperMode = true;
            reaperState.ReaperModeDurationLeft = 10f;
            reaperModeEffect.SetActive(true);
        }
    }

    internal void NailHitEnemy(HealthManager enemyHealth, HitInstance hitInstance)
    {
        if (PlayerData.instance.CurrentCrestID == "Hunter_v3")
        {
            hunterUpgState.CurrentMeterHits++;
        }
        if (!enemyHealth.DoNotGiveSilk)
        {
            SilkGain(hitInstance);
        }
    }

    public void SilkGain(HitInstance hitInstance)
    {
        if (hitInstance.SilkGeneration != HitSilkGeneration.SoulPointsOnly)
        {
            PlayerData.instance.silk++;
        }
    }

    private void BuildFsms()
    {
        FsmObject Crest(string name) => new() { Value = ToolItemManager.GetCrestByName(name) };
        FsmEvent Event(string name) => FsmEvent.GetFsmEvent(name);

        sprintFSM = Fsm("Sprint");
        sprintFSM.Fsm.AddState("Idle", [], ("ATTACK", "Crest?"));
        sprintFSM.Fsm.AddState("Crest?", [
            new CheckIfCrestEquipped { Crest = Crest("Reaper"), trueEvent = Event("REAPER") },
            new CheckIfCrestEquipped { Crest = Crest("Wanderer"), trueEvent = Event("WANDERER") },
        ], ("REAPER", "Reaper Antic"), ("WANDERER", "Wanderer Nml"), ("FINISHED", "Attack Antic"));
        // Each antic plays the run-slash clip and waits out the crest's vanilla windup.
        foreach (var (antic, windup) in new[] { ("Attack Antic", 0.1667f), ("Reaper Antic", 0.125f), ("Wanderer Nml", 0.1111f), ("Wanderer Alt", 0.1111f) })
        {
            sprintFSM.Fsm.AddState(antic, [
                new Tk2dPlayAnimation { clipName = "Sprint Attack" }, new Wait { time = new FsmFloat { Value = windup } },
            ], ("FINISHED", "Attack"));
        }
        sprintFSM.Fsm.AddState("Attack", [new Wait { time = new FsmFloat { Value = 0.25f } }], ("FINISHED", "Idle"));

        PlayMakerFSM bind = Fsm("Bind");
        FsmVariables vars = bind.FsmVariables;
        vars.GetFsmFloat("Bind Time").Value = 1.2f;
        bind.Fsm.AddState("Idle", [], ("BIND", "Can Bind?"));
        bind.Fsm.AddState("Can Bind?", [
            new GetUpPressed { storeValue = vars.GetFsmBool("Was Up Pressed") },
            new SetIntValue { intVariable = vars.GetFsmInt("Current Silk Cost"), intValue = 9 },
            new SetIntValue { intVariable = vars.GetFsmInt("Heal Amount"), intValue = 3 },
            new PlayerdataIntCompare { intName = "silk", integer2 = vars.GetFsmInt("Current Silk Cost"), lessThan = Event("CANCEL") },
        ], ("CANCEL", "Idle"), ("FINISHED", "Bind Bell?"));
        bind.Fsm.AddState("Bind Bell?", [
            new TakeSilk { amount = vars.GetFsmInt("Current Silk Cost") }, new CheckIfToolEquipped { toolName = "Warding Bell" },
        ], ("FINISHED", "Quick Bind?"));
        bind.Fsm.AddState("Quick Bind?", [
            new CheckIfToolEquipped { toolName = "Injector Band" },
            new FloatMultiply { floatVariable = vars.GetFsmFloat("Bind Time"), multiplyBy = new FsmFloat { Value = 0.5f } },
        ], ("FINISHED", "Quick Craft?"));
        bind.Fsm.AddState("Quick Craft?", [
            new CheckIfCrestEquipped { Crest = Crest("Toolmaster"), trueEvent = Event("TRUE") },
        ], ("TRUE", "Quick Craft Start"), ("FINISHED", "Bind Heal"));
        bind.Fsm.AddState("Quick Craft Start", [], ("FINISHED", "QC Start Ground"));
        bind.Fsm.AddState("QC Start Ground", [new Tk2dPlayAnimation { clipName = "Quick Craft" }], ("FINISHED", "Crafting Started"));
        bind.Fsm.AddState("QC Start Air", [new Tk2dPlayAnimation { clipName = "Quick Craft" }], ("FINISHED", "Crafting Started"));
        bind.Fsm.AddState("Crafting Started", [new SendEventToRegister { eventName = "QUICK CRAFTING" }],
            ("FINISHED", "Quick Craft Burst"));
        bind.Fsm.AddState("Quick Craft Burst", [new TryReplenishTools()], ("FINISHED", "Idle"));
        bind.Fsm.AddState("Bind Heal", [], ("FINISHED", "Idle"));

        PlayMakerFSM nailArts = Fsm("Nail Arts");
        nailArts.Fsm.AddState("Idle", [], ("NAIL ART", "Get Charge Slash"));
        nailArts.Fsm.AddState("Get Charge Slash", [
            new GetChargeSlash { storeValue = nailArts.FsmVariables.GetFsmGameObject("Current Charge Slash") },
        ], ("FINISHED", "Antic Type"));
        nailArts.Fsm.AddState("Antic Type", [
            new CheckIfCrestEquipped { Crest = Crest("Wanderer"), trueEvent = Event("WANDERER") },
        ], ("WANDERER", "Wanderer Attack"), ("FINISHED", "Do Slash"));
        nailArts.Fsm.AddState("Wanderer Attack", [], ("FINISHED", "Idle"));
        nailArts.Fsm.AddState("Do Slash", [], ("FINISHED", "Idle"));
    }

    private PlayMakerFSM Fsm(string name)
    {
        var fsm = gameObject.AddComponent<PlayMakerFSM>();
        fsm.FsmName = name;
        return fsm;
    }

    /// <summary>Stores the equipped crest's Needle Strike slash.</summary>
    private sealed class GetChargeSlash : FsmStateAction
    {
        public FsmGameObject storeValue;

        public override void OnEnter()
        {
            HeroController hero = Owner.GetComponent<HeroController>();
            storeValue.Value = hero.configs.First(group => group.Config == hero.Config).ChargeSlash;
            Finish();
        }
    }

    /// <summary>Stores whether Up is held as bind is pressed.</summary>
    private sealed class GetUpPressed : FsmStateAction
    {
        public FsmBool storeValue;

        public override void OnEnter()
        {
            storeValue.Value = Owner.GetComponent<InputHandler>().inputActions.Up.IsPressed;
            Finish();
        }
    }

    /// <summary>Takes the bind's Silk cost from the player's Silk.</summary>
    private sealed class TakeSilk : FsmStateAction
    {
        public FsmInt amount;

        public override void OnEnter()
        {
            PlayerData.instance.silk -= amount.Value;
            Finish();
        }
    }

    public class ConfigGroup
    {
        public HeroControllerConfig Config;
        public GameObject ActiveRoot;
        public GameObject NormalSlashObject, AlternateSlashObject, UpSlashObject, AltUpSlashObject;
        public GameObject DownSlashObject, AltDownSlashObject, WallSlashObject, DashStab, DashStabAlt;
        public GameObject ChargeSlash, TauntSlash;
        public NailSlash UpSlash, DownSlash;
        public DamageEnemies DownSlashDamager;

        internal ConfigGroup(HeroControllerConfig config, Transform attacks)
        {
            Config = config;
            ActiveRoot = new GameObject(config.name);
            ActiveRoot.transform.SetParent(attacks);
            NormalSlashObject = Slash("Slash", AttackTypes.Nail);
            UpSlashObject = Slash("UpSlash", AttackTypes.Nail);
            DownSlashObject = Slash("DownSlash", AttackTypes.Nail);
            Slash("DownSlash New", AttackTypes.Nail);
            ChargeSlash = Slash("Charge Slash", AttackTypes.Weak);
            ChargeSlash.AddComponent<HeroExtraNailSlash>();
            UpSlash = UpSlashObject.GetComponent<NailSlash>();
            UpSlash.scale = new Vector3(1f, 1.2f, 1f);
            DownSlash = DownSlashObject.GetComponent<NailSlash>();
            DownSlashDamager = DownSlashObject.GetComponent<DamageEnemies>();
        }

        private GameObject Slash(string name, AttackTypes type)
        {
            var slash = new GameObject(name);
            slash.transform.SetParent(ActiveRoot.transform);
            slash.AddComponent<NailSlash>();
            slash.AddComponent<NailSlashRecoil>();
            slash.AddComponent<DamageEnemies>().attackType = type;
            return slash;
        }
    }
}

public class HeroAnimationController : MonoBehaviour
{
    public tk2dSpriteAnimator animator;

    public void Play(string clipName) => animator.Play(GetClip(clipName));

    /// <summary>The equipped crest's override of the clip, or the hero's own.</summary>
    public tk2dSpriteAnimationClip GetClip(string clipName) =>
        HeroController.instance.Config.heroAnimOverrideLib?.GetClipByName(clipName) ?? animator.GetClipByName(clipName);
}

public class HealthManager : MonoBehaviour
{
    public enum ReaperBundleTiers { NotDefined, Single }

    public int hp = 100;
    public bool DoNotGiveSilk;
    public ReaperBundleTiers reaperBundles;
    /// <summary>The Silk fragments this enemy has dropped for hits during Silk Steal.</summary>
    public int reaperBundlesDropped;

    /// <summary>A critical hit deals three times the damage.</summary>
    public void TakeDamage(HitInstance hitInstance)
    {
        hp -= hitInstance.CriticalHit ? hitInstance.DamageDealt * 3 : hitInstance.DamageDealt;
        HeroController hero = HeroController.instance;
        if (hero != null && hero.ReaperState.IsInReaperMode)
        {
            reaperBundlesDropped += reaperBundles != ReaperBundleTiers.NotDefined ? 1 : hero.GetReaperPayout();
        }
    }
}

public class DamageEnemies : MonoBehaviour
{
    public AttackTypes attackType;
    public float nailDamageMultiplier = 1f;

    public event Action<HitInstance> HitResponded;

    /// <summary>Hits the target's HealthManager with the hero's nail damage; every hero attack counts as a nail hit.</summary>
    public void DoDamage(GameObject target, bool isFirstHit)
    {
        var health = target.GetComponent<HealthManager>();
        HeroController hero = HeroController.instance;
        var hit = new HitInstance
        {
            Source = gameObject,
            AttackType = attackType,
            DamageDealt = Mathf.RoundToInt(PlayerData.instance.nailDamage * nailDamageMultiplier),
            CriticalHit = hero.IsWandererLucky,
        };
        health.TakeDamage(hit);
        hero.NailHitEnemy(health, hit);
        HitResponded?.Invoke(hit);
    }
}

public class NailAttackBase : MonoBehaviour
{
    public event Action AttackStarting;
    public event Action EndedDamage;

    public DamageEnemies EnemyDamager => GetComponent<DamageEnemies>();

    protected void OnStarting() => AttackStarting?.Invoke();

    public void EndDamage() => EndedDamage?.Invoke();
}

public class NailSlash : NailAttackBase
{
    public Vector3 scale = Vector3.one;
    public bool dontAddRecoiler;
    public bool setSlashComponent = true;

    public void StartSlash()
    {
        transform.localScale = scale;
        gameObject.SetActive(true);
        OnStarting();
    }
}

public class NailSlashRecoil : MonoBehaviour
{
}

public class HeroExtraNailSlash : MonoBehaviour
{
    public SpriteRenderer[] tintSprites = [];
    public tk2dSprite[] tintTk2dSprites = [];
}

/// <summary>
/// Makes its slash a down attack that keeps the hero's control; the bounce off an enemy is the
/// game's physics, which the stand-in does not have.
/// </summary>
public class HeroDownAttack : MonoBehaviour
{
    public NailAttackBase attack;

    private void Awake()
    {
        attack = GetComponent<NailAttackBase>();
        attack.AttackStarting += OnAttackStarting;
        attack.EndedDamage += OnEndedDamage;
        attack.EnemyDamager.HitResponded += OnHitResponded;
    }

    public void OnAttackStarting() => HeroController.instance.cState.attacking = true;

    public void OnEndedDamage() => HeroController.instance.cState.attacking = false;

    public void OnHitResponded(HitInstance hit)
    {
    }
}

public class InventoryToolCrestSlot : MonoBehaviour
{
    public ToolCrest Crest;
    public int SlotIndex;

    public ToolCrestsData.SlotData SaveData
    {
        get => PlayerData.instance.ToolEquips.GetData(Crest.name).Slots[SlotIndex];
        set
        {
            ToolCrestsData.Data data = PlayerData.instance.ToolEquips.GetData(Crest.name);
            data.Slots[SlotIndex] = value;
            PlayerData.instance.ToolEquips.SetData(Crest.name, data);
        }
    }
}

public class UiProgressBar : MonoBehaviour
{
    public float Value;

    public void SetValueInstant(float value) => Value = value;
}

/// <summary>
/// The bind orb on the HUD. With the upgraded Hunter crest, HunterCrestUpgradedRoutine draws the
/// focus meter: it fills the bar as hits add up and empties it when the meter is reset.
/// </summary>
public class BindOrbHudFrame : MonoBehaviour
{
    public tk2dSpriteAnimator animator;
    public bool isActive = true;
    public FrameAnims defaultFrameAnims = new() { Idle = "Idle" };
    public FrameAnims wandererFrameAnims = new() { Idle = "Wanderer Idle" };
    public FrameAnims currentFrameAnims;
    public string wandererFullAnim = "Wanderer Full";
    public AnimProxy animProxy;
    public UiProgressBar bar, extraBar;

    private void Awake()
    {
        animProxy = gameObject.AddComponent<AnimProxy>();
        animProxy.clips = new[] { "Idle", "Full A", "Wanderer Idle", "Wanderer Full" }
            .Select(clip => new tk2dSpriteAnimationClip { name = clip, frames = Enumerable.Range(0, 3).Select(_ => new tk2dSpriteAnimationFrame()).ToArray() })
            .ToArray();
        animator = gameObject.AddComponent<tk2dSpriteAnimator>();
        animator.Library = animProxy;
        bar = gameObject.AddComponent<UiProgressBar>();
        extraBar = gameObject.AddComponent<UiProgressBar>();
        currentFrameAnims = defaultFrameAnims;
    }

    private void Start() => StartCoroutine(HunterCrestUpgradedRoutine(10, 5, "Full A", "Idle", bar, extraBar));

    private void Update()
    {
        currentFrameAnims = PlayerData.instance?.CurrentCrestID == "Wanderer" ? wandererFrameAnims : defaultFrameAnims;
    }

    public void PlayFrameAnim(string clipName) => animator.Play(animProxy.GetClip(clipName));

    private IEnumerator HunterCrestUpgradedRoutine(int maxHits, int extraMaxHits, string fullAnimA, string idleAnim,
        UiProgressBar bar, UiProgressBar extraBar)
    {
        int previousHits = -1;
        bool wasFull = false;
        bool wasFullExtra = false;
        while (true)
        {
            int hits = HeroController.instance ? HeroController.instance.HunterUpgState.CurrentMeterHits : 0;
            if (hits == 0 || hits > previousHits)
            {
                bool isFull = hits >= maxHits;
                bool isFullExtra = hits - maxHits >= extraMaxHits;
                if (isFull && !wasFull)
                {
                    PlayFrameAnim(fullAnimA);
                }
                else if (!isFull && wasFull)
                {
                    PlayFrameAnim(idleAnim);
                }
                bar.SetValueInstant(Math.Min(1f, (float)hits / maxHits));
                extraBar.SetValueInstant(isFull ? Math.Min(1f, (float)(hits - maxHits) / extraMaxHits) : 0f);
                previousHits = hits;
                wasFull = isFull;
                wasFullExtra = isFullExtra;
            }
            yield return null;
        }
    }

    public class FrameAnims
    {
        public string Idle;
    }

    public class AnimProxy : tk2dSpriteAnimation
    {
        public tk2dSpriteAnimationClip GetClip(string clipName) => GetClipByName(clipName);
    }
}
