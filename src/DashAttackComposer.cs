/*
 * Lets a crest's dash attack come from any attack source by cloning each source's dash objects and
 * copying its Sprint FSM branch beneath the crest's Dash Slash state. On hero awake the crest's
 * default dash objects are destroyed, every source with a playable dash gets its own clones keyed
 * by source id, and the active source is applied. The FSM edit then adds one copied branch per
 * cloned source, reached by a "TO_" dispatch event. The start state fires that event for whichever
 * source is active when the dash runs. Switching the dash source later needs no FSM rebuild, only
 * ApplyDashAttack to swap config slots, timing, steps and clips. A Wanderer source also gets a
 * copied combo branch reached through a crest-specific global event.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;

namespace CrestComposition
{
    // Injects every dash source beneath the Sprint FSM's Dash Slash state. Vanilla and modded
    // dash sources get independent clones.
    public sealed class DashAttackComposer
    {
        public string ActiveDashAttack => _activeDashAttack;
        public bool LastSelfCheckPassed { get; private set; }
        /// <summary>
        /// Prefixed with the crest name so each composed crest gets its own global event; a crest
        /// named "Foo" uses "Foo WANDERER COMBO".
        /// </summary>
        private string WandererComboEvent => _context.CrestData.name + " WANDERER COMBO";

        private const string WandererComboEntryState = "To Wanderer Combo";
        /// <summary>
        /// Passed to the branch copier as the stop states for every copied branch, including the
        /// Wanderer combo.
        /// </summary>
        private static readonly string[] _stopStates =
        {
            "Regain Control Normal",
            "Regain Control To Idle",
            "Continue Sprint?",
            "Continue Sprint? 2",
        };

        private readonly CrestComposerContext _context;
        /// <summary>
        /// One entry per source id that yielded clones; its presence decides whether a source can
        /// be selected.
        /// </summary>
        private readonly Dictionary<string, DashClones> _clonesBySource = new Dictionary<string, DashClones>(StringComparer.Ordinal);
        /// <summary>
        /// Every clone made for any source, deduplicated. It goes to ActivateSelection together
        /// with the clones of the selected source.
        /// </summary>
        private readonly List<GameObject> _slotClones = new List<GameObject>();
        private string _activeDashAttack;
        private bool _wandererComboReady;

        internal DashAttackComposer(CrestComposerContext context, string initialDashAttack)
        {
            _context = context;
            _activeDashAttack = initialDashAttack;
        }

        internal void InitializeOnHeroAwake()
        {
            HeroController hc = HeroController.instance;
            HeroController.ConfigGroup configGroup = _context.CrestData.Moveset.ConfigGroup;
            HeroConfigNeedleforge moveset = _context.CrestData.Moveset.HeroConfig;
            // Any missing piece aborts the whole setup with an error, leaving the clone maps and
            // the FSM edit untouched.
            if (hc == null || configGroup == null || configGroup.ActiveRoot == null || moveset == null)
            {
                _context.Logger?.LogError(
                    $"[CrestComposition] Cannot initialize dash clones for '{_context.CrestData.name}': HeroController, ConfigGroup, ActiveRoot, or HeroConfig is null.");
                return;
            }

            // Cleared so a repeated hero awake rebuilds from scratch. Combo readiness stays false
            // until the FSM edit copies the combo branch again.
            _clonesBySource.Clear();
            _slotClones.Clear();
            _wandererComboReady = false;
            // The crest's own dash objects are destroyed and the slots nulled, so only cloned
            // source objects can fill them.
            CrestComposerContext.DestroyDefaultAttack(configGroup.DashStab);
            CrestComposerContext.DestroyDefaultAttack(configGroup.DashStabAlt);
            configGroup.DashStab = null;
            configGroup.DashStabAlt = null;

            foreach (AttackSource source in _context.Sources)
            {
                CloneSourceAttacks(hc, source);
            }

            // Falls back to Hunter when the chosen source produced no clones. If Hunter has none
            // either, ApplyDashAttack logs a warning and returns without filling the slots.
            if (!_clonesBySource.ContainsKey(_activeDashAttack))
            {
                _context.Logger?.LogWarning(
                    $"[CrestComposition] Dash source '{_activeDashAttack}' is not available; using Hunter.");
                _activeDashAttack = VanillaCrestType.Hunter.ToString();
            }

            ApplyDashAttack(_activeDashAttack);
            // Registered after the apply, so the branch build reads the finished clone map through
            // the closure.
            moveset.DashSlashFsmEdit = _context.GuardFsmEdit("dash", BuildDashSlashFsm);
        }

        public void ApplyDashAttack(string sourceId)
        {
            // While no clones exist yet, as before hero awake, any id is accepted and just stored.
            // Awake later validates and applies it.
            if (_clonesBySource.Count > 0 && !_clonesBySource.ContainsKey(sourceId))
            {
                _context.Logger?.LogWarning(
                    $"[CrestComposition] Dash source '{sourceId}' is not available; keeping '{_activeDashAttack}'.");
                return;
            }

            // The id is recorded before the checks below, so a selection made when the hero or
            // config is missing is still applied on the next awake.
            _activeDashAttack = sourceId;
            HeroController hc = HeroController.instance;
            HeroController.ConfigGroup configGroup = _context.CrestData.Moveset.ConfigGroup;
            HeroConfigNeedleforge moveset = _context.CrestData.Moveset.HeroConfig;
            if (hc == null
                || configGroup == null
                || moveset == null
                || !_clonesBySource.TryGetValue(sourceId, out DashClones clones))
            {
                return;
            }

            // A source with clones but no entry in the context's source list leaves the id changed
            // but the slots untouched.
            AttackSource source = _context.FindSource(sourceId);
            if (source == null)
            {
                return;
            }

            configGroup.DashStab = clones.Stab;
            configGroup.DashStabAlt = clones.StabAlt;
            // Stab and StabAlt may be null when the source has no such object; route objects are
            // the clones from the route's FSM bindings.
            List<GameObject> activeObjects = new List<GameObject> { clones.Stab, clones.StabAlt };
            activeObjects.AddRange(clones.RouteObjects);
            _context.ActivateSelection(_slotClones, activeObjects.ToArray());

            // Timing is copied only when the source's config group is found; the step count always
            // comes from the clones.
            HeroControllerConfig config = source.FindConfigGroup(hc)?.Config;
            if (config != null)
            {
                moveset.SetDashStabFields(
                    config.DashStabTime,
                    config.DashStabSpeed,
                    config.DashStabBounceJumpSpeed,
                    config.ForceShortDashStabBounce);
            }
            moveset.dashStabSteps = clones.Steps;
            _context.SetSlotClips(
                AttackSlot.Dash,
                CrestComposerContext.CollectClips(hc, source, GetRoute(source).ClipFilter));

            // A started hero needs its config group refreshed to pick up the new slots; before
            // start only the animations are rebuilt.
            if (hc.didStart)
            {
                _context.RefreshConfigGroup(hc);
                _context.Logger?.LogInfo(
                    $"[CrestComposition] Applied dash attack '{sourceId}' to '{_context.CrestData.name}'.");
            }
            else
            {
                _context.RebuildAnimations();
            }
        }

        internal bool TryStartWandererCombo(HeroController hc)
        {
            // Needs the combo branch copied, Wanderer as the active dash, an open combo window
            // timer and the crest equipped. Otherwise the event is not sent.
            if (!_wandererComboReady
                || !string.Equals(_activeDashAttack, VanillaCrestType.Wanderer.ToString(), StringComparison.Ordinal)
                || hc.wandererDashComboWindowTimer <= 0f
                || !_context.CrestData.IsEquipped)
            {
                return false;
            }

            hc.sprintFSM.SendEvent(WandererComboEvent);
            return true;
        }

        private void CloneSourceAttacks(HeroController hc, AttackSource source)
        {
            // Sources without a playable dash get no entry, so they can never be selected as dash
            // sources.
            if (!source.HasPlayableDashAttack)
            {
                _context.Logger?.LogInfo($"[CrestComposition] '{source.Id}' has no playable dash attack to borrow.");
                return;
            }

            HeroController.ConfigGroup configGroup = source.FindConfigGroup(hc);
            if (configGroup == null)
            {
                _context.Logger?.LogWarning(
                    $"[CrestComposition] Could not find a ConfigGroup for dash source '{source.Id}'.");
                return;
            }

            DashClones clones = new DashClones
            {
                Stab = CloneSlot(hc, source, configGroup.DashStab, "DashStab"),
                StabAlt = CloneSlot(hc, source, configGroup.DashStabAlt, "DashStabAlt"),
                Steps = source.IsVanilla
                    ? configGroup.Config.DashStabSteps
                    : Mathf.Max(
                        1,
                        configGroup.DashStab != null ? configGroup.DashStab.transform.childCount : 1),
            };

            // Each FSM binding of the route gets its own clone, kept with this source's clones and
            // in the shared slot list.
            foreach (FsmAttackObjectBinding binding in GetRoute(source).Bindings)
            {
                GameObject clone = _context.CloneBinding(hc, source.Id, binding);
                if (clone != null)
                {
                    clones.RouteObjects.Add(clone);
                    AddSlotClone(clone);
                }
            }

            _clonesBySource[source.Id] = clones;
        }

        /// <summary>
        /// Returns null for a missing slot object; otherwise the clone is named from source id and
        /// slot, such as "Hunter_DashStab".
        /// </summary>
        private GameObject CloneSlot(
            HeroController hc,
            AttackSource source,
            GameObject original,
            string slotName)
        {
            if (original == null)
            {
                return null;
            }

            GameObject clone = _context.CloneOnce(hc, original, source.Id + "_" + slotName);
            AddSlotClone(clone);
            return clone;
        }

        private void AddSlotClone(GameObject clone)
        {
            if (!_slotClones.Contains(clone))
            {
                _slotClones.Add(clone);
            }
        }

        /// <summary>
        /// The start state is the edit's only end state; each copied branch hangs off it through
        /// its own dispatch transition.
        /// </summary>
        private void BuildDashSlashFsm(PlayMakerFSM fsm, FsmState startState, out FsmState[] endStates)
        {
            endStates = new[] { startState };
            HeroController hc = HeroController.instance;
            string baseName = _context.CrestData.name;
            List<FsmState> allCopiedStates = new List<FsmState>();

            foreach (AttackSource source in _context.Sources)
            {
                // Sources skipped during cloning have no clones and get no branch or transition.
                if (!_clonesBySource.TryGetValue(source.Id, out DashClones clones))
                {
                    continue;
                }

                DashAttackRoute route = GetRoute(source);
                Dictionary<string, FsmGameObject> variableRemap =
                    _context.BuildVariableRemap(fsm, hc, source.Id, route.Bindings);
                // The copied branch's "Dash Stab" and "Dash Stab Alt" variables are rebound to
                // this source's own clones.
                variableRemap["Dash Stab"] = _context.CreateBranchVariable(
                    fsm,
                    source.Id,
                    "Dash Stab",
                    clones.Stab);
                variableRemap["Dash Stab Alt"] = _context.CreateBranchVariable(
                    fsm,
                    source.Id,
                    "Dash Stab Alt",
                    clones.StabAlt);

                CopiedFsmBranch copied = FsmBranchCopier.CopyBranch(
                    fsm,
                    route.EntryState,
                    baseName + "_" + source.Id,
                    _stopStates,
                    variableRemap,
                    _context.CrestData.ToolCrest,
                    crest => IsSourceCrest(source, crest));
                // A failed copy is logged and skipped, so that source gets no dispatch transition.
                if (copied == null)
                {
                    _context.Logger?.LogError(
                        $"[CrestComposition] Failed to copy Sprint branch '{route.EntryState}' for '{source.Id}'.");
                    continue;
                }

                // Step lookups are added only for non-vanilla sources, whose step count was taken
                // from DashStab's children.
                if (!source.IsVanilla)
                {
                    AddNeedleforgeStepLookups(fsm, copied, clones);
                }
                allCopiedStates.AddRange(copied.CopiedStates);
                startState.AddTransition(GetDispatchEventName(source.Id), copied.EntryState.Name);

                // The combo branch reuses this source's variable remap, so it drives the same
                // cloned objects.
                if (source.VanillaType == VanillaCrestType.Wanderer)
                {
                    AddWandererCombo(fsm, source, variableRemap, allCopiedStates);
                }
            }

            FsmInt attackStep = fsm.GetIntVariable("Attack Step");
            FsmInt attackSteps = fsm.GetIntVariable("Attack Steps");
            FsmFloat attackSpeed = fsm.GetFloatVariable("Attack Speed");
            FsmFloat attackTime = fsm.GetFloatVariable("Attack Time");
            HeroConfigNeedleforge heroConfig = _context.CrestData.Moveset.HeroConfig;
            // Runs each time the dash starts: the step resets to 1 and timing comes from the
            // moveset. The current _activeDashAttack is read at that moment, so a later
            // ApplyDashAttack picks a different branch without rebuilding.
            startState.AddMethod(() =>
            {
                attackStep.Value = 1;
                attackSteps.Value = heroConfig.dashStabSteps;
                attackSpeed.Value = heroConfig.DashStabSpeed;
                attackTime.Value = heroConfig.DashStabTime;
                fsm.Fsm.Event(GetDispatchEventName(_activeDashAttack));
            });

            // The result is exposed through LastSelfCheckPassed, which the crest composer combines
            // with the other slots.
            LastSelfCheckPassed = FsmBranchSelfCheck.Verify(
                baseName,
                allCopiedStates,
                _context.AllClones,
                _context.GetSourceAttackRoots(hc),
                _context.CrestData.ToolCrest,
                _context.Logger);
        }

        private void AddWandererCombo(
            PlayMakerFSM fsm,
            AttackSource source,
            Dictionary<string, FsmGameObject> variableRemap,
            List<FsmState> allCopiedStates)
        {
            CopiedFsmBranch copied = FsmBranchCopier.CopyBranch(
                fsm,
                WandererComboEntryState,
                _context.CrestData.name + "_" + source.Id + "_Combo",
                _stopStates,
                variableRemap,
                _context.CrestData.ToolCrest,
                crest => IsSourceCrest(source, crest));
            if (copied == null)
            {
                _context.Logger?.LogError("[CrestComposition] Failed to copy Sprint branch 'To Wanderer Combo'.");
                return;
            }

            allCopiedStates.AddRange(copied.CopiedStates);
            // A global transition, so the event sent by TryStartWandererCombo reaches the combo
            // from whatever Sprint state is current. Readiness is set only after a successful
            // copy.
            fsm.AddGlobalTransition(WandererComboEvent, copied.EntryState.Name);
            _wandererComboReady = true;
        }

        private static void AddNeedleforgeStepLookups(
            PlayMakerFSM fsm,
            CopiedFsmBranch copied,
            DashClones clones)
        {
            FsmInt attackStep = fsm.GetIntVariable("Attack Step");
            FsmString attackChildName = fsm.GetStringVariable("Attack Child Name");
            FsmGameObject currentStab = fsm.GetGameObjectVariable("Dash Stab Crt");
            FsmObject clip = fsm.FsmVariables.FindFsmObject("Clip");

            // Inserted just before the FindChild action so the child name is set first. Attack
            // Step is 1-based: step 2 selects DashStab's second child, and out-of-range steps
            // leave the name unchanged.
            if (copied.StateMap.TryGetValue("Set Attack Multiple", out FsmState findStep))
            {
                findStep.InsertMethod(() =>
                {
                    Transform root = clones.Stab != null ? clones.Stab.transform : null;
                    int childIndex = attackStep.Value - 1;
                    if (root != null && childIndex >= 0 && childIndex < root.childCount)
                    {
                        attackChildName.Value = root.GetChild(childIndex).name;
                    }
                }, IndexOfAction<FindChild>(findStep));
            }

            // Before the audio action plays, the Clip variable takes the current stab's
            // AudioSource clip when there is one.
            if (copied.StateMap.TryGetValue("Attack Dash Start", out FsmState dashAudio))
            {
                dashAudio.InsertMethod(() =>
                {
                    AudioSource audioSource = currentStab.Value != null
                        ? currentStab.Value.GetComponent<AudioSource>()
                        : null;
                    if (audioSource != null && audioSource.clip != null)
                    {
                        clip.Value = audioSource.clip;
                    }
                }, IndexOfAction<PlayAudioEvent>(dashAudio));
            }
        }

        /// <summary>
        /// Returns the first action of that type, or the action count when none exists, so the
        /// insert goes at the end.
        /// </summary>
        private static int IndexOfAction<TAction>(FsmState state) where TAction : FsmStateAction
        {
            int index = Array.FindIndex(state.Actions, action => action is TAction);
            return index >= 0 ? index : state.Actions.Length;
        }

        /// <summary>
        /// Non-vanilla sources never match. Vanilla sources match a crest by ordinal name against
        /// the catalog's crest name and alternate names.
        /// </summary>
        private static bool IsSourceCrest(AttackSource source, ToolCrest crest)
        {
            if (!source.VanillaType.HasValue)
            {
                return false;
            }

            VanillaCrestInfo info = VanillaCrestCatalog.Get(source.VanillaType.Value);
            if (string.Equals(crest.name, info.ToolCrestName, StringComparison.Ordinal))
            {
                return true;
            }
            foreach (string name in info.AlternateToolCrestNames)
            {
                if (string.Equals(crest.name, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static DashAttackRoute GetRoute(AttackSource source)
        {
            // Vanilla sources use their catalog route; every other source shares the cross-mod
            // route.
            return source.VanillaType.HasValue
                ? VanillaCrestCatalog.GetDashAttackRoute(source.VanillaType.Value)
                : VanillaCrestCatalog.CrossModDashAttackRoute;
        }

        private static string GetDispatchEventName(string sourceId)
        {
            // Source id "Hunter" gives the event "TO_Hunter", used both for the transitions and
            // for the runtime dispatch.
            return "TO_" + sourceId;
        }

        /// <summary>
        /// One source's cloned dash objects, its step count and its cloned route objects.
        /// </summary>
        private sealed class DashClones
        {
            public GameObject Stab;
            public GameObject StabAlt;
            public int Steps;
            public readonly List<GameObject> RouteObjects = new List<GameObject>();
        }
    }
}
