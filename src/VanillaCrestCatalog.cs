using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using Needleforge.Data;

namespace CrestComposition;

/// <summary>
/// Describes one child under HeroController.Attacks used by a crest's down attack.
/// </summary>
public sealed class DownAttackChildBinding
{
    /// <summary>Child object name found directly under HeroController.Attacks.</summary>
    public string ChildName { get; }

    /// <summary>
    /// HeroController PlayMaker variable that must be retargeted for the crest lifecycle FSM.
    /// Null means the child does not currently need FSM remapping for this feature.
    /// </summary>
    public string FsmVariableName { get; }

    /// <summary>True when this child is the primary down slash.</summary>
    public bool IsPrimaryDownSlash { get; }

    /// <summary>True when this child is the alternate down slash.</summary>
    public bool IsAltDownSlash { get; }

    /// <summary>
    /// Values are stored as given. fsmVariableName may be null when the child needs no remap.
    /// </summary>
    public DownAttackChildBinding(
        string childName,
        string fsmVariableName,
        bool isPrimaryDownSlash,
        bool isAltDownSlash)
    {
        ChildName = childName;
        FsmVariableName = fsmVariableName;
        IsPrimaryDownSlash = isPrimaryDownSlash;
        IsAltDownSlash = isAltDownSlash;
    }
}

/// <summary>
/// Maps one HeroController FSM variable to an Attacks child. BuildVariableRemap receives a route's
/// list of these to retarget a copied branch.
/// </summary>
public sealed class FsmAttackObjectBinding
{
    /// <summary>HeroController PlayMaker variable to remap.</summary>
    public string FsmVariableName { get; }
    /// <summary>Child under HeroController.Attacks whose GameObject should be used.</summary>
    public string AttacksPath { get; }
    /// <summary>
    /// Optional child below AttacksPath whose active state is being tested.
    /// FsmGameObject references still always point at the Attacks wrapper itself.
    /// Null checks the Attacks wrapper's own active state.
    /// </summary>
    public string ChildPath { get; }

    /// <summary>
    /// childPath defaults to null, which tests the wrapper's own active state.
    /// </summary>
    public FsmAttackObjectBinding(string fsmVariableName, string attacksPath, string childPath = null)
    {
        FsmVariableName = fsmVariableName;
        AttacksPath = attacksPath;
        ChildPath = childPath;
    }
}

/// <summary>
/// Source-specific Charged Slash Art route. Vanilla Crests may share an entry
/// state while exposing different attack-bearing children; external Needleforge
/// Crests instead provide their own live Charge GameObject and require no branch
/// work.
/// </summary>
public sealed class ChargedSlashRoute
{
    /// <summary>Existing vanilla FSM entry state to copy only when this is cross-Crest.</summary>
    public string EntryState { get; }

    /// <summary>False for source-owned routes whose Charge GameObject is already live.</summary>
    public bool CopiesBranch { get; }

    /// <summary>
    /// Child below HeroController.Attacks whose instance is assigned to ConfigGroup.ChargeSlash.
    /// Null keeps the source ConfigGroup's own ChargeSlash.
    /// </summary>
    public string ChargeSlashObjectName { get; }

    /// <summary>
    /// Attack-bearing wrappers whose exact objects are fixed into the copied branch.
    /// </summary>
    public IReadOnlyList<FsmAttackObjectBinding> Bindings { get; }

    /// <summary>
    /// Because bindings is params, omitting it gives an empty array rather than null, so Bindings
    /// can be iterated without a check. The array is stored as passed, not copied.
    /// </summary>
    public ChargedSlashRoute(
        string entryState,
        bool copiesBranch,
        string chargeSlashObjectName,
        params FsmAttackObjectBinding[] bindings)
    {
        EntryState = entryState;
        CopiesBranch = copiesBranch;
        ChargeSlashObjectName = chargeSlashObjectName;
        Bindings = bindings;
    }
}

/// <summary>
/// One dash-attack lifecycle: its FSM entry state, clip filter and attack bindings.
/// </summary>
public sealed class DashAttackRoute
{
    public string EntryState { get; }

    /// <summary>
    /// Animation clip filter for the clips used by this lifecycle.
    /// </summary>
    public System.Predicate<string> ClipFilter { get; }

    public IReadOnlyList<FsmAttackObjectBinding> Bindings { get; }

    /// <summary>
    /// Omitted bindings give an empty array. clipFilter is stored as passed, including null.
    /// </summary>
    public DashAttackRoute(
        string entryState,
        System.Predicate<string> clipFilter,
        params FsmAttackObjectBinding[] bindings)
    {
        EntryState = entryState;
        ClipFilter = clipFilter;
        Bindings = bindings;
    }
}

/// <summary>
/// One catalog row per vanilla crest, covering how to recognize it and how its Down Attack is
/// driven.
/// </summary>
public sealed class VanillaCrestInfo
{
    /// <summary>The HeroController.ToolEquips.Crest value this row describes.</summary>
    public VanillaCrestType CrestType { get; }

    // ---- Identity & activation ----

    /// <summary>
    /// The ToolCrest.name (e.g. "Needle", "White Knight").
    /// </summary>
    public string ToolCrestName { get; }

    /// <summary>
    /// Additional valid .name values - e.g. Volt also accepts "Slot2Transformed".
    /// Empty for most crests.
    /// </summary>
    public IReadOnlyList<string> AlternateToolCrestNames { get; }

    /// <summary>
    /// The exact GO name under Hero/Sprite that activates this crest, used to
    /// identify which ConfigGroup belongs to this crest independent of the
    /// current ToolEquips.Crest value.
    /// e.g. "Warrior_Cloak", "Wanderer_Cloak", "EnclaveWarrior_Cloak"
    /// </summary>
    public string ActiveRootName { get; }

    /// <summary>
    /// Config name used by Needleforge for this crest.
    /// e.g. "WarriorAttack", "WandererAttack", "WhiteKnightCloakAttack"
    /// </summary>
    public string ConfigName { get; }

    // ---- Down Attack ----

    /// <summary>
    /// How the game decides whether a given GroundRoute renders as Down Attack.
    /// Determines which path to use when setting HeroControllerConfig.DownSlashType.
    /// </summary>
    public HeroControllerConfig.DownSlashTypes DownSlashType { get; }

    /// <summary>
    /// For Custom downSlashType crests: the event name checked in
    /// DownSlashCustomCheck.OnEnter. Empty string if not Custom.
    /// </summary>
    public string VanillaDownSlashEvent { get; }

    /// <summary>
    /// For Global mode: the FSM state that begins this crest's Attacks child
    /// activation sequence. Empty string if not Global.
    /// </summary>
    public string CrestAttacksEntryState { get; }

    /// <summary>
    /// For Global mode: every Attacks child this crest needs active.
    /// Null if not Global.
    /// </summary>
    public IReadOnlyList<DownAttackChildBinding> DownAttackChildren { get; }

    /// <summary>
    /// Animation clip names played when this crest's downslash is active.
    /// </summary>
    public IReadOnlyList<string> DownAttackAnimationClips { get; }

    /// <summary>
    /// Arrays are stored by reference, so later changes to a passed array show through the
    /// read-only lists. No argument is checked. Per the property docs, alternate names are usually
    /// empty and downAttackChildren is null outside Global mode.
    /// </summary>
    public VanillaCrestInfo(
        VanillaCrestType crestType,
        string toolCrestName,
        string[] alternateToolCrestNames,
        string activeRootName,
        string configName,
        HeroControllerConfig.DownSlashTypes downSlashType,
        string vanillaDownSlashEvent,
        string crestAttacksEntryState,
        DownAttackChildBinding[] downAttackChildren,
        string[] downAttackAnimationClips)
    {
        CrestType = crestType;
        ToolCrestName = toolCrestName;
        AlternateToolCrestNames = alternateToolCrestNames;
        ActiveRootName = activeRootName;
        ConfigName = configName;
        DownSlashType = downSlashType;
        VanillaDownSlashEvent = vanillaDownSlashEvent;
        CrestAttacksEntryState = crestAttacksEntryState;
        DownAttackChildren = downAttackChildren;
        DownAttackAnimationClips = downAttackAnimationClips;
    }
}
