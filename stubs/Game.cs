// Stand-in for the game (Hollow Knight: Silksong): the hero controller and its crest config
// groups, attacks, enemies' health, player data, tools and the few game utilities the library calls,
// plus the game's PlayMaker actions the hero FSMs use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

namespace GlobalEnums
{
    public enum AttackDirection { normal, upward, downward }
}

namespace TeamCherry.SharedUtils
{
    public interface IVertexColor
    {
        Color VertexColor { get; set; }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    // The game's check: sends trueEvent or falseEvent (when set) by whether Crest is the equipped crest.
    public class CheckIfCrestEquipped : FsmStateAction
    {
        public FsmObject Crest;
        public FsmEvent trueEvent;
        public FsmEvent falseEvent;

        public override void OnEnter()
        {
            bool equipped = Crest?.Value is ToolCrest crest && PlayerData.instance?.CurrentCrestID == crest.name;
            FsmEvent result = equipped ? trueEvent : falseEvent;
            if (result != null)
                Fsm.Event(result);
            Finish();
        }
    }

    // Stand-in: swings the current config group's own charged slash.
    public class ActivateHeroChargeSlash : FsmStateAction
    {
        public override void OnEnter()
        {
            GameObject charge = HeroController.instance != null ? HeroController.instance.CurrentConfigGroup?.ChargeSlash : null;
            if (charge != null)
                charge.SetActive(true);
            Finish();
        }
    }

    // Stand-in: sets the hero's binding state.
    public class SetHeroBinding : FsmStateAction
    {
        public bool binding;

        public override void OnEnter()
        {
            if (HeroController.instance != null)
                HeroController.instance.cState.isBinding = binding;
            Finish();
        }
    }
}

public enum NailElements { None }
public enum AttackTypes { Nail, Generic, Spell }
public enum HitSilkGeneration { Full, None }
public enum EventRegisterEvents { WarriorRageStarted }

public class HeroControllerConfig : ScriptableObject
{
    public enum DownSlashTypes { DownSpike, Slash, Custom }

    public DownSlashTypes downSlashType;
    public string downSlashEvent = "";
    public tk2dSpriteAnimation heroAnimOverrideLib;
    public bool canTurnWhileSlashing;
    public float wallSlashSlowdown;
    public int chargeSlashChain;
    public float chargeSlashLungeSpeed;
    public float chargeSlashLungeDeceleration;
    public bool chargeSlashRecoils;
    public int dashStabSteps = 1;
    public float downspikeAnticTime;
    public float downspikeTime;
    public float downspikeRecoveryTime;
    public bool downspikeThrusts;
    public float downspikeSpeed;
    public Vector2 downspikeVelocity;
    public GameObject downspikeBurstEffect;

    protected float attackDuration;
    protected float attackRecoveryTime;
    protected float attackCooldownTime;
    protected float quickAttackSpeedMult;
    protected float quickAttackCooldownTime;
    protected float dashStabTime;
    protected float dashStabSpeed;
    protected float dashStabBounceJumpSpeed;
    protected bool forceShortDashStabBounce;

    public float AttackDuration => attackDuration;
    public float AttackRecoveryTime => attackRecoveryTime;
    public float AttackCooldownTime => attackCooldownTime;
    public float QuickAttackSpeedMult => quickAttackSpeedMult;
    public float QuickAttackCooldownTime => quickAttackCooldownTime;
    public float DashStabTime => dashStabTime;
    public float DashStabSpeed => dashStabSpeed;
    public float DashStabBounceJumpSpeed => dashStabBounceJumpSpeed;
    public bool ForceShortDashStabBounce => forceShortDashStabBounce;
    public int DashStabSteps => dashStabSteps;

    // Used by the hero prefab (HeroFactory) to fill the protected timings.
    internal void SetStandInTimings(float duration, float recovery, float cooldown, float quickSpeedMult,
        float quickCooldown, float dashTime, float dashSpeed, float bounceJumpSpeed, bool forceShortBounce)
    {
        attackDuration = duration;
        attackRecoveryTime = recovery;
        attackCooldownTime = cooldown;
        quickAttackSpeedMult = quickSpeedMult;
        quickAttackCooldownTime = quickCooldown;
        dashStabTime = dashTime;
        dashStabSpeed = dashSpeed;
        dashStabBounceJumpSpeed = bounceJumpSpeed;
        forceShortDashStabBounce = forceShortBounce;
    }
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance;

    public bool didStart;
    public ConfigGroup[] configs = [];
    public ConfigGroup[] specialConfigs = [];
    public HeroControllerConfig crestConfig;
    public ConfigGroup CurrentConfigGroup { get; private set; }

    // The live slashes, taken from the current config group.
    public NailSlash normalSlash, upSlash, downSlash;
    public float attackDuration;
    public float wandererDashComboWindowTimer;

    public WarriorCrestStateInfo warriorState;
    public WarriorCrestStateInfo WarriorState => warriorState;
    public ReaperCrestStateInfo reaperState;
    public ReaperCrestStateInfo ReaperState => reaperState;

    public PlayerData playerData;
    public HeroControllerStates cState = new();
    public HeroAnimationController AnimCtrl;
    public GameManager gm;
    public GameObject reaperModeEffect;
    public int reaperPayout = 2;
    public PlayMakerFSM sprintFSM;
    public PlayMakerFSM crestAttacksFSM;
    public HeroNailImbuement NailImbuement;
    public InputHandler inputHandler;


    public bool IsWandererLucky
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => IsEquipped("Wanderer") && playerData != null && playerData.silk >= 9;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        playerData = PlayerData.instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        didStart = true;
    }

    // Shows the group whose Config is crestConfig, hides every other group, and makes it current.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateConfig()
    {
        ConfigGroup current = null;
        foreach (ConfigGroup group in configs)
        {
            if (current == null && group != null && crestConfig != null && group.Config == crestConfig)
                current = group;
        }
        foreach (ConfigGroup group in configs)
        {
            if (group?.ActiveRoot != null)
                group.ActiveRoot.SetActive(group == current);
        }
        if (current != null)
        {
            current.Setup();
            SetConfigGroup(current, current);
        }
    }

    // The live slashes come from overrideGroup where it has them, else from config. The Sprint
    // FSM's "Dash Stab" variables follow the config group.
    public void SetConfigGroup(ConfigGroup config, ConfigGroup overrideGroup)
    {
        CurrentConfigGroup = config;
        normalSlash = Pick(overrideGroup?.NormalSlash, config?.NormalSlash);
        upSlash = Pick(overrideGroup?.UpSlash, config?.UpSlash);
        downSlash = Pick(overrideGroup?.DownSlash, config?.DownSlash);
        FsmVariables sprint = sprintFSM != null ? sprintFSM.FsmVariables : null;
        if (sprint?.FindFsmGameObject("Dash Stab") is FsmGameObject dashStab)
            dashStab.Value = config?.DashStab;
        if (sprint?.FindFsmGameObject("Dash Stab Alt") is FsmGameObject dashStabAlt)
            dashStabAlt.Value = config?.DashStabAlt;
    }

    // The first statement must read this.wandererDashComboWindowTimer: the library's transpiler looks for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(GlobalEnums.AttackDirection attackDir)
    {
        // Only the Wanderer combo check, the attack duration and the slash start are kept in this
        // stub; the game's Attack also updates the hero's attack state, animation and timers.
        if (wandererDashComboWindowTimer > 0f && IsEquipped("Wanderer"))
        {
            wandererDashComboWindowTimer = 0f;
            sprintFSM.SendEvent("WANDERER COMBO");
            return;
        }
        attackDuration = crestConfig != null ? crestConfig.AttackDuration : 0f;
        switch (attackDir)
        {
            case GlobalEnums.AttackDirection.upward:
                if (upSlash != null)
                    upSlash.StartSlash();
                break;
            case GlobalEnums.AttackDirection.downward:
                if (crestConfig != null && crestConfig.downSlashType == HeroControllerConfig.DownSlashTypes.Custom)
                    crestAttacksFSM.SendEvent(crestConfig.downSlashEvent);
                else if (downSlash != null)
                    downSlash.StartSlash();
                break;
            default:
                if (normalSlash != null)
                    normalSlash.StartSlash();
                break;
        }
    }

    public void CancelAttack() { }
    public void ResetAllCrestState()
    {
        warriorState = default;
        reaperState = default;
    }
    public void AddFrost(float amount) { }
    public void RestartWarriorRageEffect() { }
    public int GetReaperPayout() => reaperPayout;

    private static bool IsEquipped(string crestName) => PlayerData.instance.CurrentCrestID == crestName;
    private static NailSlash Pick(NailSlash preferred, NailSlash fallback) => preferred != null ? preferred : fallback;
    private static T Get<T>(GameObject go) where T : Component => go != null ? go.GetComponent<T>() : null;

    public struct WarriorCrestStateInfo
    {
        public bool IsInRageMode;
        public float RageEffectTimeLeft;
        public float RageHealTimeLeft;
    }

    public struct ReaperCrestStateInfo
    {
        public bool IsInReaperMode;
        public float ReaperModeDurationLeft;
    }

    // One crest's attack objects, with the components cached by Setup.
    public class ConfigGroup
    {
        public GameObject ActiveRoot, NormalSlashObject, AlternateSlashObject, WallSlashObject, UpSlashObject,
            AltUpSlashObject, DownSlashObject, AltDownSlashObject, DashStab, DashStabAlt, ChargeSlash, TauntSlash;
        public HeroControllerConfig Config;
        public NailSlash NormalSlash, AlternateSlash, WallSlash, UpSlash, AltUpSlash, DownSlash, AltDownSlash;
        public DamageEnemies NormalSlashDamager, AlternateSlashDamager, WallSlashDamager, UpSlashDamager,
            AltUpSlashDamager, DownSlashDamager, AltDownSlashDamager;
        public HeroDownAttack Downspike, AltDownspike;

        public void Setup()
        {
            NormalSlash = Get<NailSlash>(NormalSlashObject);
            AlternateSlash = Get<NailSlash>(AlternateSlashObject);
            WallSlash = Get<NailSlash>(WallSlashObject);
            UpSlash = Get<NailSlash>(UpSlashObject);
            AltUpSlash = Get<NailSlash>(AltUpSlashObject);
            DownSlash = Get<NailSlash>(DownSlashObject);
            AltDownSlash = Get<NailSlash>(AltDownSlashObject);
            NormalSlashDamager = Get<DamageEnemies>(NormalSlashObject);
            AlternateSlashDamager = Get<DamageEnemies>(AlternateSlashObject);
            WallSlashDamager = Get<DamageEnemies>(WallSlashObject);
            UpSlashDamager = Get<DamageEnemies>(UpSlashObject);
            AltUpSlashDamager = Get<DamageEnemies>(AltUpSlashObject);
            DownSlashDamager = Get<DamageEnemies>(DownSlashObject);
            AltDownSlashDamager = Get<DamageEnemies>(AltDownSlashObject);
            Downspike = Get<HeroDownAttack>(DownSlashObject);
            AltDownspike = Get<HeroDownAttack>(AltDownSlashObject);
        }
    }
}

public class HeroControllerStates
{
    public bool isMaggoted;
    public bool isBinding;
}

public class HeroAnimationController : MonoBehaviour
{
    public void SetHeroControllerConfig(HeroControllerConfig config) { }
}

public class GameManager : MonoBehaviour
{
    public CameraController cameraCtrl;
}

public class CameraController : MonoBehaviour { }

public class BrightnessEffect : MonoBehaviour
{
    public void ExtraEffectFadeTo(float brightness, float contrast, float fadeTime, float delay) { }
}

public class HeroNailImbuement : MonoBehaviour
{
    public NailElements CurrentElement;
}

public class InputHandler : MonoBehaviour
{
    public HeroActions inputActions = new();
}

public class HeroActions
{
    public PlayerAction Up = new(), Down = new(), Left = new(), Right = new();
}

public class PlayerAction
{
    public bool IsPressed { get; set; }
}

public class PlayerData
{
    private static PlayerData _instance;

    // Created on first use; tests may replace it.
    public static PlayerData instance
    {
        get => _instance ??= new PlayerData();
        set => _instance = value;
    }

    public int silk;
    public string CurrentCrestID;
    public int ToolsToReplenish;
}

public class ToolCrest : ScriptableObject
{
    public bool hasCustomAction;
    public InventoryItemComboButtonPromptDisplay.Display customButtonCombo;
}

public class InventoryItemComboButtonPromptDisplay
{
    // The button prompt a crest with a custom action shows; default means none.
    public struct Display
    {
        public string ActionName;
        public bool IsHold;
    }
}

public class ToolItem : ScriptableObject
{
    public bool IsEquipped { get; set; }
}

public static class ToolItemManager
{
    public enum ReplenishMethod { QuickCraft }

    // True when the player has tools to replenish; with doReplenish they are refilled.
    public static bool TryReplenishTools(bool doReplenish, ReplenishMethod method)
    {
        PlayerData data = PlayerData.instance;
        if (data.ToolsToReplenish <= 0)
            return false;
        if (doReplenish)
            data.ToolsToReplenish = 0;
        return true;
    }
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        private static GameObject _reaperBundlePrefab;

        public static ToolItem MultibindTool = ScriptableObject.CreateInstance<ToolItem>();
        public static float WarriorRageDuration = 10f;
        public static float WarriorRageGraceTime = 2f;
        public static float ReaperModeDuration = 8f;

        public static GameObject ReaperBundlePrefab
        {
            get
            {
                if (_reaperBundlePrefab == null)
                {
                    _reaperBundlePrefab = new GameObject("Reaper Bundle");
                    _reaperBundlePrefab.AddComponent<Rigidbody2D>();
                }
                return _reaperBundlePrefab;
            }
        }
    }

    public static class Effects
    {
        private static GameObject _reapHitEffectPrefab;

        public static GameObject ReapHitEffectPrefab =>
            _reapHitEffectPrefab != null ? _reapHitEffectPrefab : _reapHitEffectPrefab = new GameObject("Reap Hit Effect");
    }
}

public static class StatusVignette
{
    public enum StatusTypes { Warrior }

    public static void AddStatus(StatusTypes status) { }
}

public static class EventRegister
{
    public static readonly List<EventRegisterEvents> SentEvents = new();

    /// <summary>
    /// Only appends the event to SentEvents in this stub, where the game's EventRegister passes it
    /// on to the objects registered for it.
    /// </summary>
    public static void SendEvent(EventRegisterEvents eventName) => SentEvents.Add(eventName);
}

public class NailAttackBase : MonoBehaviour
{
#pragma warning disable CS0649 // set through reflection (the prefab) and by Instantiate
    [SerializeField] private GameObject[] activateOnSlash;
#pragma warning restore CS0649

    public event System.Action AttackStarting;

    // Raises AttackStarting and switches on the activate-on-slash targets.
    protected void OnAttackStarting()
    {
        AttackStarting?.Invoke();
        foreach (GameObject target in activateOnSlash ?? [])
        {
            if (target != null)
                target.SetActive(true);
        }
    }
}

public class NailSlash : NailAttackBase
{
    [System.NonSerialized] public int slashCount;

    public void StartSlash()
    {
        slashCount++;
        OnAttackStarting();
        tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();
        if (animator != null && animator.Library != null && animator.Library.clips is { Length: > 0 } clips)
            animator.Play(clips[0].name);
    }
}

public class DamageEnemies : MonoBehaviour
{
    public NailElements NailElement;
}

public class HeroDownAttack : MonoBehaviour { }

public class TintRendererGroup : MonoBehaviour
{
    public Color Color = Color.white;
}

public class HealthManager : MonoBehaviour
{
    public enum EnemyTypes { Regular, Boss, Tinker }
    public enum ReaperBundleTiers { Normal, Reduced, None }

    public int hp;
    public HealthManager SendDamageTo;
    public bool DoNotGiveSilk;
    public EnemyTypes enemyType;
    public ReaperBundleTiers reaperBundles;
    public GameObject flingSilkOrbsAimObject;
    public bool flingSilkOrbsDown;
    public Vector3 effectOrigin;

    // The receiver (SendDamageTo when set) loses the hit's damage, not below 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(HitInstance hitInstance)
    {
        // Only lowers hp in this stub; the game's TakeDamage also runs hit reactions and effects,
        // and the enemy's death at zero hp.
        HealthManager receiver = SendDamageTo != null ? SendDamageTo : this;
        receiver.hp = Mathf.Max(0, receiver.hp - hitInstance.DamageDealt);
    }
}

public struct HitInstance
{
    public AttackTypes AttackType;
    public bool IsNailTag;
    public HitSilkGeneration SilkGeneration;
    public int DamageDealt;
    public float Direction;

    public float GetActualDirection(Transform target) => Direction;
}

public static class DirectionUtils
{
    // 0 right, 1 up, 2 left, 3 down: the nearest quadrant of any angle.
    public static int GetCardinalDirection(float degrees)
    {
        float angle = (degrees % 360f + 360f) % 360f;
        return (int)((angle + 45f) / 90f) % 4;
    }
}

public static class FlingUtils
{
    public struct Config
    {
        public GameObject Prefab;
        public int AmountMin, AmountMax;
        public float SpeedMin, SpeedMax, AngleMin, AngleMax;
    }

    // Spawns a random number of copies at the point and flings each at a random speed and angle.
    public static GameObject[] SpawnAndFling(Config config, Transform spawnPoint, Vector3 positionOffset)
    {
        var spawned = new GameObject[Random.Range(config.AmountMin, config.AmountMax + 1)];
        Vector3 position = spawnPoint.TransformPoint(positionOffset);
        for (int i = 0; i < spawned.Length; i++)
        {
            spawned[i] = Object.Instantiate(config.Prefab, position, Quaternion.identity);
            float speed = Random.Range(config.SpeedMin, config.SpeedMax);
            float angle = Random.Range(config.AngleMin, config.AngleMax) * Mathf.Deg2Rad;
            Rigidbody2D body = spawned[i].GetComponent<Rigidbody2D>();
            if (body != null)
                body.linearVelocity = new Vector2(speed * Mathf.Cos(angle), speed * Mathf.Sin(angle));
        }
        return spawned;
    }
}

public static class Extensions
{
    public static GameObject Spawn(this GameObject prefab, Vector3 position) =>
        Object.Instantiate(prefab, position, Quaternion.identity);

    public static void SetRotation2D(this Transform t, float degrees) => t.localRotation = Quaternion.Euler(0f, 0f, degrees);

    public static Vector3 ToVector3(this Vector2 v, float z) => new(v.x, v.y, z);
}
