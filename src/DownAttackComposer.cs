using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Builds and switches down-attack branches for a custom crest's
/// HeroConfigNeedleforge.
///
/// The down-attack children of every vanilla crest in the catalog are cloned
/// onto the custom crest's active root and their FSM references are rewired
/// to the hero. The custom downslash FSM receives a copied Crest Attacks
/// branch for each crest with a custom down slash, and its start state
/// dispatches to the branch of the active down attack. Branch copying is
/// done by FsmBranchCopier and validation by FsmBranchSelfCheck.
/// </summary>
public sealed class DownAttackComposer
{
    /// <summary>
    /// Discovery never copies these states, so each copied branch ends by transitioning to the
    /// shared "End" and "Idle" states of the FSM.
    /// </summary>
    private static readonly string[] _stopStates = { "End", "Idle" };

    // Clips whose names contain one of these keywords, case-insensitively,
    // are added to the down-attack clip table in addition to the clips the
    // catalog lists for the source crest.
    private static readonly string[] _downAttackClipKeywords =
    {
        "down",
        "spike",
        "spinball",
        "drill",
        "grind",
        "pogo",
        "bounce",
        "rebound"
    };

    private readonly CrestComposerContext _context;
    private readonly CrestData _crestData;
    private readonly ManualLogSource _logger;

    // The selected down attack is kept as state so ApplyDownAttack() can be
    // called before the FSM is built; the start state dispatches to it.
    private VanillaCrestType _activeDownAttack;

    // True once BuildDownSlashFsm has built the branches.
    // ApplyDownAttack does nothing until then.
    private bool _fsmInitialized;

    // ====================================================================
    // PUBLIC STATE
    // ====================================================================

    public VanillaCrestType ActiveDownAttack => _activeDownAttack;

    /// <summary>
    /// Result of the most recent FsmBranchSelfCheck run.
    /// </summary>
    public bool LastSelfCheckPassed { get; private set; }

    // ====================================================================
    // CREST -> CLONED DOWN-ATTACK OBJECTS
    // ====================================================================

    private readonly Dictionary<VanillaCrestType, Dictionary<string, GameObject>> _clonedObjectsByCrest = new();
    private readonly Dictionary<VanillaCrestType, GameObject> _primaryDownSlashByCrest = new();
    private readonly Dictionary<VanillaCrestType, GameObject> _altDownSlashByCrest = new();
    private readonly List<GameObject> _allClonedObjects = new();

    /// <summary>
    /// Only the selection is stored here. Nothing is applied until BuildDownSlashFsm has run.
    /// </summary>
    internal DownAttackComposer(CrestComposerContext context, VanillaCrestType initialDownAttack)
    {
        _context = context;
        _crestData = context.CrestData;
        _logger = context.Logger;
        _activeDownAttack = initialDownAttack;
    }

    // ====================================================================
    // AWAKE — CLONE EVERY BRANCH, BUILD THE FSM
    // ====================================================================

    /// <summary>
    /// Clone every catalog crest's down-attack children onto the custom
    /// root, stage the active crest's down-slash objects, and register the
    /// custom downslash FSM edit.
    /// </summary>
    internal void InitializeOnHeroAwake()
    {
        var hc = HeroController.instance;
        var configGroup = _crestData.Moveset.ConfigGroup;
        var heroConfig = _crestData.Moveset.HeroConfig;
        if (hc == null || configGroup == null || configGroup.ActiveRoot == null || heroConfig == null)
        {
            _logger?.LogError(
                $"[CrestComposition] Cannot initialize down-attack clones for '{_crestData.name}': " +
                "HeroController, ConfigGroup, ActiveRoot, or HeroConfig is null.");
            return;
        }

        // This is reset so that an ApplyDownAttack call made during a rebuild does nothing until
        // BuildDownSlashFsm has produced the new branches.
        _fsmInitialized = false;

        // These maps are rebuilt from scratch, so a crest whose vanilla root is not found this
        // time leaves no stale entries behind.
        _clonedObjectsByCrest.Clear();
        _primaryDownSlashByCrest.Clear();
        _altDownSlashByCrest.Clear();
        _allClonedObjects.Clear();

        // Destroy the default down-slash objects and clear every down-slash
        // reference before the clones are made.
        CrestComposerContext.DestroyDefaultAttack(configGroup.DownSlashObject);
        CrestComposerContext.DestroyDefaultAttack(configGroup.AltDownSlashObject);

        // Every down-slash field is nulled, so nothing keeps pointing at the destroyed defaults
        // when the active crest has no primary or alt clone.
        configGroup.DownSlashObject = null;
        configGroup.AltDownSlashObject = null;
        configGroup.Downspike = null;
        configGroup.AltDownspike = null;
        configGroup.DownSlash = null;
        configGroup.AltDownSlash = null;
        configGroup.DownSlashDamager = null;
        configGroup.AltDownSlashDamager = null;

        // ---- Clone every crest source's relevant children ---------------
        foreach (var info in VanillaCrestCatalog.All.Values)
        {
            // Every catalog crest is cloned, not only the active one, so ApplyDownAttack can
            // switch crests later without cloning anything.
            CloneCrestDownAttackChildren(hc, configGroup.ActiveRoot.transform, info);
        }

        // This must run after all crests are cloned, because it looks up the Spell clones by child
        // name.
        RebindShamanSlashEffect();

        // Stage the active crest's cloned objects on the config group.
        if (_primaryDownSlashByCrest.TryGetValue(_activeDownAttack, out var primary))
        {
            // On a miss, DownSlashObject stays null because it was cleared above.
            configGroup.DownSlashObject = primary;
        }

        if (_altDownSlashByCrest.TryGetValue(_activeDownAttack, out var alt))
        {
            configGroup.AltDownSlashObject = alt;
        }

        // ---- FSM EDIT ---------------------------------------------------
        // BuildDownSlashFsm runs later, when the edit is applied. Both this registration and the
        // Custom case in ApplyDownAttack use GetCustomDownSlashEventName, so the two event names
        // always match.
        heroConfig.SetCustomDownslash(GetCustomDownSlashEventName(), _context.GuardFsmEdit(
            "down",
            BuildDownSlashFsm));
    }

    // ====================================================================
    // APPLY DOWN ATTACK
    // ====================================================================

    public void ApplyDownAttack(VanillaCrestType crestType)
    {
        // The selection is stored before the early return. A crest chosen before the FSM is built
        // is then applied by the ApplyDownAttack call at the end of BuildDownSlashFsm.
        _activeDownAttack = crestType;

        var hc = HeroController.instance;
        var configGroup = _crestData.Moveset.ConfigGroup;
        var heroConfig = _crestData.Moveset.HeroConfig;

        // Do nothing until the FSM and clones have actually been built.
        if (!_fsmInitialized || hc == null || configGroup == null || heroConfig == null)
        {
            return;
        }

        var info = VanillaCrestCatalog.Get(crestType);

        // Vanilla config group of the source crest, read for its downspike
        // parameters.
        var sourceConfigGroup = VanillaCrestCatalog.FindVanillaConfigGroup(hc, crestType);

        // ---- Configure Needleforge's native enum/event path ---------------
        switch (info.DownSlashType)
        {
            case HeroControllerConfig.DownSlashTypes.DownSpike:
            {
                // If the source config group is not found, ApplyHunterDownspikeParameters returns
                // early and the downspike fields keep their previous values.
                heroConfig.downSlashType = HeroControllerConfig.DownSlashTypes.DownSpike;
                // Only the Custom case sets an event name. The other types clear it so that no
                // stale custom event remains.
                heroConfig.downSlashEvent = string.Empty;

                // Bind the source crest's spike tuning.
                ApplyHunterDownspikeParameters(heroConfig, sourceConfigGroup?.Config);
                break;
            }

            case HeroControllerConfig.DownSlashTypes.Slash:
            {
                heroConfig.downSlashType = HeroControllerConfig.DownSlashTypes.Slash;
                heroConfig.downSlashEvent = string.Empty;
                break;
            }

            default:
            {
                // Custom down slashes route through the custom downslash FSM.
                heroConfig.downSlashType = HeroControllerConfig.DownSlashTypes.Custom;
                heroConfig.downSlashEvent = GetCustomDownSlashEventName();
                break;
            }
        }

        // ---- Stage the active branch's down-slash objects ---------------
        // The active crest's cloned objects replace the down-slash objects;
        // the remaining down-slash fields are cleared.
        _primaryDownSlashByCrest.TryGetValue(crestType, out var activePrimaryDownSlash);
        _altDownSlashByCrest.TryGetValue(crestType, out var activeAltDownSlash);

        // TryGetValue leaves null on a miss, so a crest without clones clears both down-slash
        // objects.
        configGroup.DownSlashObject = activePrimaryDownSlash;
        configGroup.AltDownSlashObject = activeAltDownSlash;
        configGroup.Downspike = null;
        configGroup.AltDownspike = null;
        configGroup.DownSlash = null;
        configGroup.AltDownSlash = null;
        configGroup.DownSlashDamager = null;
        configGroup.AltDownSlashDamager = null;

        // The clip table is replaced before RefreshConfigGroup, which applies the table.
        _context.SetSlotClips(AttackSlot.Down, CollectDownAttackClips(hc, crestType));

        // Re-apply the config group with the new clip table and objects.
        _context.RefreshConfigGroup(hc);

        _logger?.LogInfo(
            $"[CrestComposition] Applied down attack '{crestType}' ({info.DownSlashType}) to '{_crestData.name}'.");
    }

    // ====================================================================
    // CLONE PER-CREST DOWN-ATTACK CHILDREN
    // ====================================================================

    private void CloneCrestDownAttackChildren(
        HeroController hc,
        Transform customActiveRoot,
        VanillaCrestInfo info)
    {
        var vanillaConfigGroup = VanillaCrestCatalog.FindVanillaConfigGroup(hc, info.CrestType);

        if (vanillaConfigGroup == null || vanillaConfigGroup.ActiveRoot == null)
        {
            _logger?.LogWarning(
                $"[CrestComposition] Could not find vanilla ConfigGroup for '{info.CrestType}' " +
                $"(expected ActiveRoot '{info.ActiveRootName}').");
            // The crest gets no entry in _clonedObjectsByCrest, so BuildDownSlashFsm copies no
            // branch and adds no dispatch transition for it.
            return;
        }

        // Keys are the original child names, matched case-sensitively. Examples are "DownSlash"
        // and "Followup Slash", which are looked up later.
        var bindings = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        // The crest is registered before any child is found. If none are found, BuildDownSlashFsm
        // still copies its branch with an empty variable remap, and ApplyDownAttack sets null
        // down-slash objects.
        _clonedObjectsByCrest[info.CrestType] = bindings;
        _primaryDownSlashByCrest[info.CrestType] = null;
        _altDownSlashByCrest[info.CrestType] = null;

        foreach (var binding in info.DownAttackChildren)
        {
            var originalChild = vanillaConfigGroup.ActiveRoot.transform.Find(binding.ChildName);
            if (originalChild == null)
            {
                _logger?.LogWarning(
                    $"[CrestComposition] Child '{binding.ChildName}' not found under vanilla root '{vanillaConfigGroup.ActiveRoot.name}'.");
                continue;
            }

            // The local position, rotation, scale and active flag are copied from the original
            // child, so the clone matches the original's placement relative to its root.
            var clone = UnityEngine.Object.Instantiate(originalChild.gameObject, customActiveRoot);
            // The crest-type prefix keeps same-named children of different crests apart under the
            // one custom root. For example, Spell's "DownSlash" becomes "Spell_DownSlash".
            clone.name = $"{info.CrestType}_{binding.ChildName}";
            clone.transform.SetLocalPositionAndRotation(originalChild.localPosition, originalChild.localRotation);
            clone.transform.localScale = originalChild.localScale;
            clone.SetActive(originalChild.gameObject.activeSelf);

            CrestComposerContext.RewireChildFsmsToHero(clone, hc.gameObject);

            // One child may be both primary and alt. If several children carry the same flag, the
            // last one in DownAttackChildren wins.
            if (binding.IsPrimaryDownSlash)
            {
                EnsureHeroDownAttackComponent(clone);
                _primaryDownSlashByCrest[info.CrestType] = clone;
            }

            if (binding.IsAltDownSlash)
            {
                EnsureHeroDownAttackComponent(clone);
                _altDownSlashByCrest[info.CrestType] = clone;
            }

            // The key is the original child name, not the clone name.
            bindings[binding.ChildName] = clone;
            _allClonedObjects.Add(clone);
        }
    }

    // ====================================================================
    // SHAMAN SPECIAL CASE — ACTIVATESONSLASH MUST POINT AT THE CLONE
    // ====================================================================

    private void RebindShamanSlashEffect()
    {
        // Any missing piece makes this return silently, leaving the clone's field as Instantiate
        // set it.
        if (CrestComposerContext.ActivateOnSlashField == null) return;
        if (!_clonedObjectsByCrest.TryGetValue(VanillaCrestType.Spell, out var shamanObjects)) return;
        if (!shamanObjects.TryGetValue("DownSlash", out var clonedDownSlash)) return;
        if (!shamanObjects.TryGetValue("Shaman_blade_cast_effect DownSlash", out var clonedEffect)) return;

        // The effect is a separate child of the root, not part of the DownSlash hierarchy.
        // Instantiate only remaps references within the copied hierarchy, so before this runs the
        // cloned slash still refers to the vanilla effect.
        var nailAttackBase = clonedDownSlash.GetComponent<NailAttackBase>();
        if (nailAttackBase == null) return;

        // Point the cloned slash's activate-on-slash effect at the cloned
        // effect object.
        CrestComposerContext.ActivateOnSlashField.SetValue(
            nailAttackBase,
            new GameObject[] { clonedEffect });
    }

    // ====================================================================
    // FSM EDIT BUILDER
    // ====================================================================

    /// <summary>
    /// Copies a Crest Attacks branch for every crest with a custom down slash
    /// and cloned children, adds a dispatch transition from the start state
    /// to each branch, and runs the self-check.
    /// </summary>
    private void BuildDownSlashFsm(
        PlayMakerFSM fsm,
        FsmState startState,
        out FsmState[] endStates)
    {
        // The endStates array is always empty. The copied branches leave through transitions into
        // the shared stop states.
        endStates = Array.Empty<FsmState>();

        var copiedStates = new List<FsmState>();

        foreach (var info in VanillaCrestCatalog.All.Values)
        {
            // DownSpike and Slash crests get no branch. ApplyDownAttack handles them through
            // downSlashType alone.
            if (info.DownSlashType != HeroControllerConfig.DownSlashTypes.Custom)
                continue;

            if (string.IsNullOrEmpty(info.CrestAttacksEntryState))
                continue;

            if (!_clonedObjectsByCrest.TryGetValue(info.CrestType, out var clones))
                continue;

            var variableRemap = new Dictionary<string, FsmGameObject>(StringComparer.Ordinal);

            foreach (var binding in info.DownAttackChildren)
            {
                if (string.IsNullOrEmpty(binding.FsmVariableName))
                    continue;

                if (!clones.TryGetValue(binding.ChildName, out var clone))
                    continue;

                // The crest name and crest type make the variable unique per custom crest and per
                // source crest. For example, "MyCrest", Witch and "Slash" give
                // "MyCrest_Witch_Slash".
                var customVarName = $"{_crestData.name}_{info.CrestType}_{binding.FsmVariableName}";

                var customVar = fsm.GetGameObjectVariable(customVarName);

                customVar.Value = clone;
                // The key is the source FSM's variable name, which RebindObjectFields finds on the
                // copied actions.
                variableRemap[binding.FsmVariableName] = customVar;
            }

            // The copier adds a space and the original state name. For example, "MyCrest_Witch"
            // and "Antic" give "MyCrest_Witch Antic".
            var statePrefix = $"{_crestData.name}_{info.CrestType}";

            var branch = FsmBranchCopier.CopyBranch(
                fsm,
                info.CrestAttacksEntryState,
                statePrefix,
                _stopStates,
                variableRemap,
                _crestData.ToolCrest);

            // No dispatch transition is added for this crest, so selecting it fires an event that
            // the start state has no transition for.
            if (branch == null)
            {
                _logger?.LogError(
                    $"[CrestComposition] Failed to copy Crest Attacks branch '{info.CrestAttacksEntryState}' for '{info.CrestType}'.");
                continue;
            }

            copiedStates.AddRange(branch.CopiedStates);
            
            startState.AddTransition(
                GetDispatchEventName(info.CrestType),
                branch.EntryState.Name);
        }

        // This gives the start state a way to End when the dispatch event matches no transition.
        startState.AddTransition("FINISHED", "End");

        // _activeDownAttack is read each time the state is entered, so ApplyDownAttack switches
        // branches without rebuilding the FSM.
        startState.AddMethod(() =>
        {
            // This produces, for example, "TO_Witch", the same name used for the transitions added
            // above.
            fsm.Fsm.Event(GetDispatchEventName(_activeDownAttack));
        });

        RegisterWitchCancelCleanup(fsm);

        // ---- Self-check -------------------------------------------------
        var hc = HeroController.instance;

        // Without a hero, the self-check gets an empty root list.
        var allRoots = hc != null
            ? VanillaCrestCatalog.GetAllVanillaActiveRoots(hc)
            : new List<Transform>();

        LastSelfCheckPassed = FsmBranchSelfCheck.Verify(
            _crestData.name,
            copiedStates,
            _allClonedObjects,
            allRoots,
            _crestData.ToolCrest,
            _logger);

        // This is set only after every branch and the self-check are done, so the ApplyDownAttack
        // call below takes the full path.
        _fsmInitialized = true;

        // This applies the selection made in the constructor or by an earlier ApplyDownAttack
        // call.
        ApplyDownAttack(_activeDownAttack);
    }

    // ====================================================================
    // WITCH CANCEL CLEANUP
    // ====================================================================

    /// <summary>
    /// Deactivates the cloned Witch follow-up slash when the FSM enters its
    /// Cancel state.
    /// </summary>
    private void RegisterWitchCancelCleanup(PlayMakerFSM fsm)
    {
        if (!_clonedObjectsByCrest.TryGetValue(VanillaCrestType.Witch, out var clones))
            return;

        // The null check is repeated inside the lambda because Unity's == reports a destroyed
        // object as null, for example after a rebuild.
        if (!clones.TryGetValue("Followup Slash", out var clonedFollowup) || clonedFollowup == null)
            return;

        // Without a "Cancel" state, no cleanup is added.
        var cancel = fsm.GetState("Cancel");
        if (cancel == null)
            return;

        cancel.AddMethod(() =>
        {
            if (clonedFollowup != null && clonedFollowup.activeSelf)
            {
                clonedFollowup.SetActive(false);
            }
        });
    }

    // ====================================================================
    // HUNTER DOWNSPIKE PARAMETER COPY
    // ====================================================================

    /// <summary>
    /// Copies the source crest's downspike timing, thrust, speed and burst
    /// effect into the custom config. The downspike speed is used both as
    /// the recovery initial speed and, negated, as the velocity pair.
    /// </summary>
    private static void ApplyHunterDownspikeParameters(HeroConfigNeedleforge targetConfig, HeroControllerConfig sourceConfig)
    {
        if (sourceConfig == null) return;

        // For example, a speed of 30 gives an initial recovery speed of 30 and a velocity of (-30,
        // -30).
        var speed = sourceConfig.downspikeSpeed;

        targetConfig.SetDownspikeFields(
            sourceConfig.downspikeAnticTime,
            sourceConfig.downspikeTime,
            sourceConfig.downspikeRecoveryTime,
            sourceConfig.downspikeThrusts,
            speed,
            new Vector2(-speed, -speed),
            Vector2.zero,
            sourceConfig.downspikeBurstEffect);
    }

    // ====================================================================
    // DOWN-ATTACK CLIP COLLECTION
    // ====================================================================

    /// <summary>
    /// Collects the source crest's clips that the catalog lists as
    /// down-attack clips or whose names match one of
    /// _downAttackClipKeywords, case-insensitively.
    /// </summary>
    private static List<tk2dSpriteAnimationClip> CollectDownAttackClips(HeroController hc, VanillaCrestType crestType)
    {
        var info = VanillaCrestCatalog.Get(crestType);

        var explicitClipNames = new HashSet<string>(
            info.DownAttackAnimationClips,
            StringComparer.OrdinalIgnoreCase);

        // The match is by substring. For example, "DownSpike Antic" matches "down" and "Bounce
        // Land" matches "bounce", whether or not the catalog lists them.
        return CrestComposerContext.CollectClips(
            hc,
            new AttackSource(crestType),
            clipName =>
                explicitClipNames.Contains(clipName) ||
                MatchesAnyKeyword(clipName, _downAttackClipKeywords));
    }

    private static bool MatchesAnyKeyword(string clipName, string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (clipName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // ====================================================================
    // MISC
    // ====================================================================

    private static void EnsureHeroDownAttackComponent(GameObject attackObject)
    {
        // HeroDownAttack is added only to objects that have a NailAttackBase. Other flagged clones
        // are still staged without one.
        if (attackObject == null) return;
        if (attackObject.GetComponent<NailAttackBase>() != null)
        {
            if (attackObject.GetComponent<HeroDownAttack>() == null)
            {
                attackObject.AddComponent<HeroDownAttack>();
            }
        }
    }

    private string GetCustomDownSlashEventName()
    {
        // For example, a crest named "MyCrest" gives "MyCrest DOWNSLASH".
        return $"{_crestData.name} DOWNSLASH";
    }

    private static string GetDispatchEventName(VanillaCrestType crestType) =>
        $"TO_{crestType}";
}
