using System.Collections.Generic;
using HutongGames.PlayMaker;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Owns ordinary neutral slash combat: normal/alternate/wall/taunt/charge
/// attacks, rage overrides, and the Charged Slash Art branch.
///
/// Neutral Charged Slash routes are source-specific. Vanilla routes borrow
/// a suffixed cross-crest FSM branch; external Needleforge routes reference
/// their own configured charge object. Runtime neutral swaps dispatch to one
/// stable FSM branch per source.
/// </summary>
public sealed class NeutralAttackComposer
{
    /// <summary>Stable clone objects owned by one source for its neutral attacks.</summary>
    private sealed class CrestClones
    {
        /// <summary>
        /// Any field may be null when the source lacks that object. The three Rage fields are
        /// non-null only for a Warrior source.
        /// </summary>
        public GameObject Normal;
        public GameObject Alternate;
        public GameObject Wall;
        public GameObject Taunt;
        public GameObject Charge;
        public GameObject RageNormal;
        public GameObject RageAlternate;
        public GameObject RageWall;
    }

    /// <summary>Far ending for borrowed branches that copy only the Charged Slash itself.</summary>
    private static readonly string[] _stopStates =
        ["Set Finished", "Regain Partial Control"];

    /// <summary>Neutral animation clips owned by this composer.</summary>
    private static readonly HashSet<string> _clipNames = new(VanillaCrestCatalog.NeutralAttackAnimationClips, System.StringComparer.Ordinal);

    /// <summary>Crest composition session context.</summary>
    private readonly CrestComposerContext _context;

    /// <summary>Neutral clone pool keyed by <see cref="AttackSource.Id"/>.</summary>
    private readonly Dictionary<string, CrestClones> _clonesBySource = new(System.StringComparer.Ordinal);

    /// <summary>Neutral-owned clones currently applied to active ConfigGroup slots.</summary>
    private readonly List<GameObject> _slotClones = new();

    /// <summary>Source id whose neutral clones are currently installed.</summary>
    private string _activeNeutralAttack;
    public string ActiveNeutralAttack => _activeNeutralAttack;
    /// <summary>
    /// False until BuildChargedSlashFsm has run. The result is only recorded and never stops the
    /// branches from being used.
    /// </summary>
    public bool LastSelfCheckPassed { get; private set; }

    /// <summary>
    /// The initial id is not validated here. InitializeOnHeroAwake replaces it with Hunter when
    /// that source produced no clones.
    /// </summary>
    internal NeutralAttackComposer(CrestComposerContext context, string initialNeutralAttack)
    {
        _context = context;
        _activeNeutralAttack = initialNeutralAttack;
    }

    /// <summary>
    /// Clone every ready source and install the initial neutral source.
    /// </summary>
    internal void InitializeOnHeroAwake()
    {
        HeroController hc = HeroController.instance;
        HeroController.ConfigGroup config = _context.CrestData.Moveset.ConfigGroup;
        HeroConfigNeedleforge heroConfig = _context.CrestData.Moveset.HeroConfig;
        // Returning early leaves the previous clone pool and config untouched.
        if (hc == null || config == null || config.ActiveRoot == null || heroConfig == null)
        {
            _context.Logger?.LogError(
                $"[CrestComposition] Cannot initialize neutral-attack clones for '{_context.CrestData.name}': " +
                "HeroController, ConfigGroup, ActiveRoot, or HeroConfig is null.");
            return;
        }

        // Cleared so a repeated Awake rebuilds the pool instead of mixing in clones from an
        // earlier run.
        _clonesBySource.Clear();
        _slotClones.Clear();

        // The built default instances are replaced by per-source clones, so
        // destroy them before applying the selected source.
        CrestComposerContext.DestroyDefaultAttack(config.NormalSlashObject);
        CrestComposerContext.DestroyDefaultAttack(config.AlternateSlashObject);
        CrestComposerContext.DestroyDefaultAttack(config.WallSlashObject);
        CrestComposerContext.DestroyDefaultAttack(config.ChargeSlash);
        CrestComposerContext.DestroyDefaultAttack(config.TauntSlash);

        // Cleared so the config never points at the destroyed defaults, even for a slot the
        // selected source cannot fill.
        config.NormalSlashObject = null;
        config.AlternateSlashObject = null;
        config.WallSlashObject = null;
        config.ChargeSlash = null;
        config.TauntSlash = null;

        // May be null. Named charge objects and binding children then resolve to null and are
        // simply not cloned.
        Transform attacksRoot = hc.transform.Find("Attacks");
        foreach (AttackSource source in _context.Sources)
            CloneSourceAttacks(hc, attacksRoot, source);

        // A missing source must not crash the game or expose a half-applied
        // config; this fallback keeps initialization deterministic.
        if (!_clonesBySource.ContainsKey(_activeNeutralAttack))
        {
            _context.Logger?.LogWarning(
                $"[CrestComposition] Neutral-attack source '{_activeNeutralAttack}' is not available; using Hunter.");
            // If Hunter has no clones either, ApplyNeutralAttack returns early and no neutral slot
            // is filled.
            _activeNeutralAttack = nameof(VanillaCrestType.Hunter);
        }

        ApplyNeutralAttack(_activeNeutralAttack);

        // Registered after the first apply. The dispatcher it builds reads the active source on
        // entry, so later swaps need no rebuild.
        heroConfig.ChargedSlashFsmEdit = _context.GuardFsmEdit(
            "charged",
            BuildChargedSlashFsm);
    }

    /// <summary>
    /// Install one source's neutral clones into the active Needleforge ConfigGroup.
    /// </summary>
    public void ApplyNeutralAttack(string sourceId)
    {
        // Stored before the checks below, so an id that fails them is still the one the charged
        // dispatcher fires.
        _activeNeutralAttack = sourceId;

        HeroController hc = HeroController.instance;
        HeroController.ConfigGroup config = _context.CrestData.Moveset.ConfigGroup;
        HeroConfigNeedleforge heroConfig = _context.CrestData.Moveset.HeroConfig;
        if (hc == null ||
            config == null ||
            heroConfig == null ||
            !_clonesBySource.TryGetValue(sourceId, out CrestClones clones))
        {
            return;
        }

        AttackSource source = _context.FindSource(sourceId);
        if (source == null) return;

        // Cancel before replacing the slot instances, otherwise the old
        // FinishedSlash event can come back from a now-detached slash.
        if (hc.didStart && _context.IsCustomCrestEquipped(hc))
            hc.CancelAttack();

        config.NormalSlashObject = clones.Normal;
        config.AlternateSlashObject = clones.Alternate;
        config.WallSlashObject = clones.Wall;
        config.TauntSlash = clones.Taunt;
        config.ChargeSlash = clones.Charge;
        // The cached slash and damager references are cleared along with the objects, so none from
        // the previous source's instances remain.
        config.NormalSlash = null;
        config.NormalSlashDamager = null;
        config.AlternateSlash = null;
        config.AlternateSlashDamager = null;
        config.WallSlash = null;
        config.WallSlashDamager = null;
        _context.ActivateSelection(
            _slotClones,
            clones.Normal,
            clones.Alternate,
            clones.Wall,
            clones.Taunt,
            clones.Charge,
            clones.RageNormal,
            clones.RageAlternate,
            clones.RageWall);
        _context.SetRageNeutralAttacks(clones.RageNormal, clones.RageAlternate, clones.RageWall);

        // Needleforge's hero config owns timing and charged-slash settings
        // independently from the NailSlash components being swapped.
        ApplyAttackConfig(
            heroConfig,
            source.FindConfigGroup(hc)?.Config);

        // Only clips listed as neutral attack clips are taken from the source.
        _context.SetSlotClips(
            AttackSlot.Neutral,
            CrestComposerContext.CollectClips(hc, source, _clipNames.Contains));

        // Before the hero has started, only the animation set is rebuilt and nothing is logged.
        if (hc.didStart)
        {
            _context.RefreshConfigGroup(hc);
            _context.Logger?.LogInfo(
                $"[CrestComposition] Applied neutral attack '{sourceId}' to '{_context.CrestData.name}'.");
        }
        else
        {
            _context.RebuildAnimations();
        }
    }

    /// <summary>
    /// Clone one source's neutral slash objects and its Charged Slash Art object,
    /// plus the attack-bearing children named by its charged route bindings.
    /// </summary>
    private void CloneSourceAttacks(HeroController hc, Transform attacksRoot, AttackSource source)
    {
        HeroController.ConfigGroup sourceConfig = source.FindConfigGroup(hc);
        if (sourceConfig == null)
        {
            _context.Logger?.LogWarning(
                $"[CrestComposition] Could not find a ConfigGroup for neutral-attack source '{source.Id}'.");
            return;
        }

        ChargedSlashRoute chargedRoute = GetChargedSlashRoute(source);
        GameObject chargeObject = sourceConfig.ChargeSlash;

        // A named charge object overrides the ConfigGroup's ChargeSlash. If the name is not found,
        // Charge becomes null rather than falling back.
        if (chargedRoute.ChargeSlashObjectName is not null)
            chargeObject = attacksRoot?.Find(chargedRoute.ChargeSlashObjectName)?.gameObject;

        HeroController.ConfigGroup rageWarrior = source.VanillaType == VanillaCrestType.Warrior
            ? VanillaCrestCatalog.FindWarriorRageGroup(hc)
            : null;

        // Overwrites any earlier entry for the same id.
        _clonesBySource[source.Id] = new CrestClones
        {
            Normal = CloneSlot(hc, source.Id, sourceConfig.NormalSlashObject, "Slash"),
            Alternate = CloneSlot(hc, source.Id, sourceConfig.AlternateSlashObject, "AltSlash"),
            Wall = CloneSlot(hc, source.Id, sourceConfig.WallSlashObject, "WallSlash"),
            Taunt = CloneSlot(hc, source.Id, sourceConfig.TauntSlash, "TauntSlash"),
            Charge = CloneSlot(hc, source.Id, chargeObject, "ChargeSlash"),
            // Rage neutral variants are taken from the Warrior crest only.
            RageNormal = CloneSlot(hc, source.Id, rageWarrior?.NormalSlashObject, "RageSlash"),
            RageAlternate = CloneSlot(hc, source.Id, rageWarrior?.AlternateSlashObject, "RageAltSlash"),
            RageWall = CloneSlot(hc, source.Id, rageWarrior?.WallSlashObject, "RageWallSlash")
        };

        // Binding children are cloned under the name "{id}_{AttacksPath}" but are kept only in
        // _slotClones, not in CrestClones.
        foreach (FsmAttackObjectBinding binding in chargedRoute.Bindings)
        {
            GameObject go = attacksRoot?.Find(binding.AttacksPath)?.gameObject;
            CloneSlot(hc, source.Id, go, binding.AttacksPath);
        }
    }

    private GameObject CloneSlot(HeroController hc, string sourceId, GameObject source, string slotName)
    {
        if (source == null) return null;

        GameObject clone = _context.CloneOnce(hc, source, $"{sourceId}_{slotName}");
        // Keeps _slotClones free of duplicates when the same clone instance comes back again.
        if (!_slotClones.Contains(clone))
            _slotClones.Add(clone);
        return clone;
    }

    /// <summary>
    /// Copy the source's attack timing and charged-slash settings into the hero config.
    /// </summary>
    private static void ApplyAttackConfig(HeroConfigNeedleforge heroConfig, HeroControllerConfig source)
    {
        // With no source config, the hero config keeps the previous source's timing and
        // charged-slash values.
        if (source == null) return;

        CrestComposerContext.ApplyAttackTiming(heroConfig, source);
        heroConfig.canTurnWhileSlashing = source.canTurnWhileSlashing;
        heroConfig.wallSlashSlowdown = source.wallSlashSlowdown;
        heroConfig.SetChargedSlashFields(
            source.chargeSlashChain,
            source.chargeSlashLungeSpeed,
            source.chargeSlashLungeDeceleration,
            source.chargeSlashRecoils,
            null);
    }

    /// <summary>
    /// Build the selected source's private charged-FSM branch and the dispatcher
    /// that maps the active neutral source to that branch's stable event.
    /// </summary>
    private void BuildChargedSlashFsm(PlayMakerFSM fsm, FsmState startState, out FsmState[] endStates)
    {
        // The edit ends at the start state. Copied branches are reached only through the dispatch
        // transitions added below.
        endStates = new[] { startState };
        HeroController hc = HeroController.instance;
        string customCrestName = _context.CrestData.name;
        List<FsmState> copiedStates = new();

        foreach (AttackSource source in _context.Sources)
        {
            ChargedSlashRoute route = GetChargedSlashRoute(source);
            string entryState = route.EntryState;

            // Routes that do not copy transition straight to their own existing entry state.
            if (route.CopiesBranch)
            {
                Dictionary<string, FsmGameObject> remap =
                    _context.BuildVariableRemap(fsm, hc, source.Id, route.Bindings);

                // Every source gets a distinct suffixed branch. Copying captures
                // its cross-crest object references before HandleAttack can
                // retarget the shared FSM variables.
                CopiedFsmBranch copied = FsmBranchCopier.CopyBranch(
                    fsm,
                    route.EntryState,
                    customCrestName + "_" + source.Id,
                    _stopStates,
                    remap,
                    _context.CrestData.ToolCrest);
                // A failed copy adds no transition, so that source's dispatch event leads nowhere
                // and its states are not self-checked.
                if (copied == null)
                {
                    _context.Logger?.LogError(
                        $"[CrestComposition] Failed to copy Nail Arts branch '{route.EntryState}' for '{source.Id}'.");
                    continue;
                }

                copiedStates.AddRange(copied.CopiedStates);
                // Switch to the copy's own entry state. For crest "Composed" and source "Hunter",
                // the branch is copied with the suffix "Composed_Hunter".
                entryState = copied.EntryState.Name;
            }

            // A live neutral swap must not re-run vanilla duplicate/HandleAttack
            // code for the previous source: those branches snapshot the shared
            // FSM variables and can rebind the charged clone back to the old crest.
            // Dispatch to this source's own lifecycle instead.
            startState.AddTransition(GetDispatchEventName(source.Id), entryState);
        }

        // Reads _activeNeutralAttack each time the state is entered, not when the FSM is built.
        startState.AddMethod(() =>
        {
            // For source "Hunter" the event is "TO_Hunter". Each source gets its own transition
            // only if the ids differ under ordinal comparison.
            fsm.Fsm.Event(GetDispatchEventName(_activeNeutralAttack));
        });

        // Audits every clone the context holds, not only this composer's, against the source
        // attack roots.
        LastSelfCheckPassed = FsmBranchSelfCheck.Verify(
            customCrestName,
            copiedStates,
            _context.AllClones,
            _context.GetSourceAttackRoots(hc),
            _context.CrestData.ToolCrest,
            _context.Logger);
    }

    private static ChargedSlashRoute GetChargedSlashRoute(AttackSource source)
    {
        // External Crests keep their own live starter/state machines instead
        // of inheriting those of the Crest hosting HeroController.instance.
        return source.VanillaType is { } v
            ? VanillaCrestCatalog.GetChargedSlashRoute(v)
            : VanillaCrestCatalog.CrossModChargedSlashRoute;
    }

    /// <summary>FSM event that dispatches to one source's charged branch.</summary>
    private static string GetDispatchEventName(string sourceId) => "TO_" + sourceId;
}
