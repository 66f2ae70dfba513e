// Stand-in for Needleforge, the crest-adding framework mod: crest and moveset data, attack
// definitions, and the hero patches that build each crest's attack objects and FSM states.
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Needleforge.Attacks;
using Needleforge.Components;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;

namespace Needleforge
{
    /// <summary>
    /// Crest registration keeps a static list that the HeroController patches read, so crests must
    /// be added before the hero wakes. Awake applies those patches once per process, however many
    /// plugin objects exist. The Awake postfix clones Hunter's config group once per crest,
    /// building that crest's own slash, dash and charged objects where it defines them. The Start
    /// prefix adds per-crest states to four hero FSMs; "Which Crest?" routes into them, and they
    /// finish into fixed exit states. Built attacks recolour their sprites when an attack starts,
    /// and charged roots play their steps on enable.
    /// </summary>
    public class NeedleforgePlugin : MonoBehaviour
    {
        internal const string HarmonyId = "io.github.needleforge";

        // Read by reflection from outside: keep the name, type and flags.
        private static List<CrestData> newCrestData = new();
        private static Harmony harmony;

        internal static List<CrestData> Crests => newCrestData;

        public static CrestData AddCrest(string name)
        {
            var crest = new CrestData(name);
            newCrestData.Add(crest);
            return crest;
        }

        private void Awake()
        {
            if (harmony != null)
            {
                return;
            }
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(HeroPatches)).Patch();
        }
    }

    [HarmonyPatch(typeof(HeroController))]
    internal static class HeroPatches
    {
        // Builds every crest's config group next to Hunter's and appends it to hc.configs.
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void AfterAwake(HeroController __instance)
        {
            HeroController.ConfigGroup hunter = Array.Find(
                __instance.configs, group => group.Config != null && group.Config.name == "Default");
            if (hunter == null)
            {
                return;
            }
            foreach (CrestData crest in NeedleforgePlugin.Crests)
            {
                BuildGroup(__instance, hunter, crest);
            }
        }

        private static void BuildGroup(HeroController hc, HeroController.ConfigGroup hunter, CrestData crest)
        {
            MovesetData moveset = crest.Moveset;
            GameObject root = NewObject(crest.name, hunter.ActiveRoot.transform.parent, false);
            Transform parent = root.transform;
            GameObject Copy(GameObject original)
            {
                if (original == null)
                {
                    return null;
                }
                GameObject copy = UnityEngine.Object.Instantiate(original, parent);
                copy.name = original.name;
                return copy;
            }

            var group = new HeroController.ConfigGroup
            {
                ActiveRoot = root,
                Config = moveset.HeroConfig,
                NormalSlashObject = moveset.Slash != null ? BuildSlash(moveset.Slash, "Slash", parent) : Copy(hunter.NormalSlashObject),
                AlternateSlashObject = Copy(hunter.AlternateSlashObject),
                UpSlashObject = Copy(hunter.UpSlashObject),
                AltUpSlashObject = Copy(hunter.AltUpSlashObject),
                WallSlashObject = Copy(hunter.WallSlashObject),
                DownSlashObject = Copy(hunter.DownSlashObject),
                DashStab = moveset.DashSlash != null ? BuildDash(moveset.DashSlash, parent) : Copy(hunter.DashStab),
                ChargeSlash = moveset.ChargedSlash != null ? BuildCharged(moveset.ChargedSlash, parent) : Copy(hunter.ChargeSlash),
                TauntSlash = Copy(hunter.TauntSlash),
            };
            if (moveset.RootTint is Color tint)
            {
                root.AddComponent<TintRendererGroup>().Color = tint;
            }
            group.Setup();
            moveset.ConfigGroup = group;
            hc.configs = [.. hc.configs, group];
        }

        private static GameObject NewObject(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            go.transform.SetParent(parent, false);
            return go;
        }

        // An attack object whose start tints its sprite through the attack's own handler.
        private static GameObject BuildSlash(AttackBase attack, string name, Transform parent)
        {
            GameObject go = NewObject(name, parent);
            go.AddComponent<DamageEnemies>();
            go.AddComponent<tk2dSprite>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<NailSlash>().AttackStarting += attack.OnAttackStarting;
            attack.GameObject = go;
            return go;
        }

        private static GameObject BuildDash(DashAttack dash, Transform parent)
        {
            GameObject root = NewObject("DashStab", parent);
            DashAttack.Step[] steps = dash.Steps ?? [];
            for (int i = 0; i < steps.Length; i++)
            {
                GameObject child = NewObject("Step " + (i + 1), root.transform, false);
                child.AddComponent<NailSlash>();
                child.AddComponent<tk2dSpriteAnimator>().Library = steps[i].AnimLibrary;
                child.AddComponent<AudioSource>().clip = steps[i].Sound;
            }
            if (steps.Length > 0)
            {
                root.AddComponent<AudioSource>().clip = steps[0].Sound;
            }
            return root;
        }

        private static GameObject BuildCharged(ChargedAttack attack, Transform parent)
        {
            GameObject root = NewObject("ChargeSlash", parent, false);
            ChargedAttack.Step[] steps = attack.Steps ?? [];
            for (int i = 0; i < steps.Length; i++)
            {
                BuildSlash(steps[i], "Step " + (i + 1), root.transform);
            }
            root.AddComponent<ChargedAttackAutoTrigger>().attack = attack;
            attack.GameObject = root;
            return root;
        }

        // Adds each crest's states to the hero FSMs and runs the crest's FSM edits.
        [HarmonyPatch("Start"), HarmonyPrefix]
        private static void BeforeStart(HeroController __instance)
        {
            GameObject hero = __instance.gameObject;
            PlayMakerFSM nailArts = hero.GetFsmPreprocessed("Nail Arts");
            PlayMakerFSM sprint = hero.GetFsmPreprocessed("Sprint");
            PlayMakerFSM crestAttacks = hero.GetFsmPreprocessed("crest_attacks");
            PlayMakerFSM bind = hero.GetFsmPreprocessed("Bind");
            foreach (CrestData crest in NeedleforgePlugin.Crests)
            {
                HeroConfigNeedleforge config = crest.Moveset.HeroConfig;
                if (nailArts != null)
                {
                    FsmState state = AddCrestState(nailArts, crest, " Charged Slash", " NAIL ART");
                    if (config.ChargedSlashFsmEdit == null)
                    {
                        // Without an edit the crest's own ChargeSlash object is the charged slash.
                        state.AddAction(new ActivateHeroChargeSlash());
                    }
                    RunEdit(nailArts, state, config.ChargedSlashFsmEdit, "Set Finished");
                }
                if (sprint != null)
                {
                    FsmState state = AddCrestState(sprint, crest, " Dash Slash", " DASH");
                    RunEdit(sprint, state, config.DashSlashFsmEdit, "Regain Control Normal");
                }
                if (crestAttacks != null && config.DownSlashFsmEdit != null)
                {
                    FsmState state = crestAttacks.AddState(crest.name + " Down Slash");
                    crestAttacks.AddGlobalTransition(config.downSlashEvent, state.Name);
                    RunEdit(crestAttacks, state, config.DownSlashFsmEdit, "End");
                }
                if (bind != null)
                {
                    FsmState state = AddCrestState(bind, crest, " Bind", " BIND");
                    FsmInt heal = bind.GetIntVariable("Heal Amount");
                    FsmInt amount = bind.GetIntVariable("Bind Amount");
                    FsmFloat time = bind.GetFloatVariable("Bind Time");
                    state.AddMethod(() => crest.BindEvent?.Invoke(heal, amount, time, bind));
                    RunEdit(bind, state, null, "Bind Shared");
                }
            }
            if (bind != null)
            {
                bind.GetState("End Bind")?.AddMethod(() =>
                    NeedleforgePlugin.Crests.Find(crest => crest.IsEquipped)?.BindCompleteEvent?.Invoke());
            }
        }

        // A new state reached from "Which Crest?" when the crest is equipped.
        private static FsmState AddCrestState(PlayMakerFSM fsm, CrestData crest, string stateSuffix, string eventSuffix)
        {
            FsmState state = fsm.AddState(crest.name + stateSuffix);
            FsmState whichCrest = fsm.GetState("Which Crest?");
            whichCrest.AddAction(new CheckIfCrestEquipped
            {
                Crest = new FsmObject { Value = crest.ToolCrest },
                trueEvent = FsmEvent.GetFsmEvent(crest.name + eventSuffix),
            });
            whichCrest.AddTransition(crest.name + eventSuffix, state.Name);
            return state;
        }

        private static void RunEdit(PlayMakerFSM fsm, FsmState start, HeroConfigNeedleforge.FsmEdit edit, string exitState)
        {
            FsmState[] endStates = [start];
            if (edit != null)
            {
                edit(fsm, start, out endStates);
            }
            foreach (FsmState end in endStates)
            {
                end.AddTransition("FINISHED", exitState);
            }
        }
    }
}

namespace Needleforge.Data
{
    public class CrestData
    {
        public readonly string name;
        public UniqueBindEvent uniqueBindEvent;

        internal CrestData(string name)
        {
            this.name = name;
            ToolCrest = ScriptableObject.CreateInstance<ToolCrest>();
            ToolCrest.name = name;
            HeroConfigNeedleforge config = ScriptableObject.CreateInstance<HeroConfigNeedleforge>();
            config.name = name;
            Moveset = new MovesetData { HeroConfig = config };
        }

        public MovesetData Moveset { get; }
        public ToolCrest ToolCrest { get; }
        public bool IsEquipped => PlayerData.instance.CurrentCrestID == name;
        public Action<FsmInt, FsmInt, FsmFloat, PlayMakerFSM> BindEvent { get; set; }
        public Action BindCompleteEvent { get; set; }
        public GameObject HudFrameRoot { get; set; }
    }

    public class MovesetData
    {
        public HeroConfigNeedleforge HeroConfig { get; set; }
        public HeroController.ConfigGroup ConfigGroup { get; set; }
        public AttackBase Slash { get; set; }
        public DashAttack DashSlash { get; set; }
        public ChargedAttack ChargedSlash { get; set; }
        public Color? RootTint { get; set; }
    }

    public class HeroConfigNeedleforge : HeroControllerConfig
    {
        public delegate void FsmEdit(PlayMakerFSM fsm, FsmState startState, out FsmState[] endStates);

        public FsmEdit ChargedSlashFsmEdit { get; set; }
        public FsmEdit DashSlashFsmEdit { get; set; }
        public FsmEdit DownSlashFsmEdit { get; set; }

        public void SetCustomDownslash(string eventName, FsmEdit edit)
        {
            downSlashType = DownSlashTypes.Custom;
            downSlashEvent = eventName;
            DownSlashFsmEdit = edit;
        }

        public void SetAttackFields(float duration, float recovery, float cooldown, float quickSpeedMult, float quickCooldown)
        {
            attackDuration = duration;
            attackRecoveryTime = recovery;
            attackCooldownTime = cooldown;
            quickAttackSpeedMult = quickSpeedMult;
            quickAttackCooldownTime = quickCooldown;
        }

        // duration would set the charged slash's own length; the stand-in game has no such field.
        public void SetChargedSlashFields(int chain, float lungeSpeed, float lungeDeceleration, bool recoils, float? duration)
        {
            chargeSlashChain = chain;
            chargeSlashLungeSpeed = lungeSpeed;
            chargeSlashLungeDeceleration = lungeDeceleration;
            chargeSlashRecoils = recoils;
        }

        public void SetDashStabFields(float time, float speed, float bounceJumpSpeed, bool forceShortBounce)
        {
            dashStabTime = time;
            dashStabSpeed = speed;
            dashStabBounceJumpSpeed = bounceJumpSpeed;
            forceShortDashStabBounce = forceShortBounce;
        }

        public void SetDownspikeFields(float anticTime, float time, float recoveryTime, bool thrusts,
            float speed, Vector2 velocity, Vector2 acceleration, GameObject burstEffect)
        {
            downspikeAnticTime = anticTime;
            downspikeTime = time;
            downspikeRecoveryTime = recoveryTime;
            downspikeThrusts = thrusts;
            downspikeSpeed = speed;
            downspikeVelocity = velocity;
            downspikeBurstEffect = burstEffect;
        }
    }

    public enum UniqueBindDirection { Up, Down, Left, Right }

    public class UniqueBindEvent
    {
        public UniqueBindDirection Direction;
        public Action<Action> lambdaMethod;
    }
}

namespace Needleforge.Attacks
{
    public class AttackBase
    {
        public Color Color { get; set; } = Color.white;
        public GameObject GameObject { get; set; }

        // Subscribed to the built object's AttackStarting, so the handler's Target is this attack.
        internal virtual void OnAttackStarting()
        {
            if (GameObject == null)
            {
                return;
            }
            DamageEnemies damager = GameObject.GetComponent<DamageEnemies>();
            tk2dSprite sprite = GameObject.GetComponent<tk2dSprite>();
            if (sprite != null && (damager == null || damager.NailElement == NailElements.None))
            {
                sprite.color = Color;
            }
        }
    }

    public class DashAttack
    {
        public class Step
        {
            public tk2dSpriteAnimation AnimLibrary { get; set; }
            public string AnimName { get; set; }
            public AudioClip Sound { get; set; }
        }

        public Step[] Steps { get; set; }
    }

    public class ChargedAttack : AttackBase
    {
        public class Step : AttackBase
        {
            public int? CameraShakeIndex { get; set; }
            public int? ScreenFlashIndex { get; set; }

            // Also asks the attack's parent for the step's camera shake and screen flash.
            internal override void OnAttackStarting()
            {
                base.OnAttackStarting();
                Transform parent = GameObject != null ? GameObject.transform.parent : null;
                if (parent == null)
                {
                    return;
                }
                if (CameraShakeIndex is int shake)
                {
                    parent.SendMessage("DoCameraShake", shake, SendMessageOptions.DontRequireReceiver);
                }
                if (ScreenFlashIndex is int flash)
                {
                    parent.SendMessage("DoScreenFlash", flash, SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        public Step[] Steps { get; set; }
        public bool PlayOnActivation { get; set; } = true;
        public bool PlayStepsInSequence { get; set; } = true;
        public bool DisableAfterLastStep { get; set; } = true;
    }
}

namespace Needleforge.Components
{
    public class ChargedAttackAutoTrigger : MonoBehaviour
    {
        // A plain class Unity cannot serialize, so copies made by Instantiate get null, as in Unity.
        [NonSerialized] public ChargedAttack attack;

        private void OnEnable()
        {
            if (attack is { PlayOnActivation: true, Steps.Length: > 0 })
            {
                StartCoroutine(PlaySteps());
            }
        }

        private void OnDisable()
        {
            StopAllCoroutines();
        }

        // One step per frame; only the first unless the steps play in sequence.
        private IEnumerator PlaySteps()
        {
            foreach (ChargedAttack.Step step in attack.Steps)
            {
                NailSlash slash = step.GameObject != null ? step.GameObject.GetComponent<NailSlash>() : null;
                if (slash != null)
                {
                    slash.StartSlash();
                }
                yield return null;
                if (!attack.PlayStepsInSequence)
                {
                    break;
                }
            }
            if (attack.DisableAfterLastStep)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
