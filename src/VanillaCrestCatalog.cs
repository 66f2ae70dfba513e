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

/// <summary>
/// The fixed table of vanilla crests: how each one is found on the hero, and which FSM routes,
/// variables and clips its attacks use.
/// </summary>
public static class VanillaCrestCatalog
{
    /// <summary>ActiveRoot name of the Warrior crest's rage ConfigGroup among the hero's special configs.</summary>
    private const string WarriorRageActiveRootName = "Warrior_Rage_Cloak";

    private static readonly System.Predicate<string> _dashClips =
        clipName => clipName.StartsWith("Dash Attack", System.StringComparison.Ordinal);

    /// <summary>Hunter comes first; the order is the order sources are offered and cloned in.</summary>
    public static IReadOnlyDictionary<VanillaCrestType, VanillaCrestInfo> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyDictionary<VanillaCrestType, VanillaCrestInfo>(
            new Dictionary<VanillaCrestType, VanillaCrestInfo>
            {
                [VanillaCrestType.Hunter] = new(VanillaCrestType.Hunter, "Hunter", ["Hunter_v2", "Hunter_v3"],
                    "Hunter_Cloak", "Default", HeroControllerConfig.DownSlashTypes.DownSpike, string.Empty, string.Empty,
                    [new("DownSpike", null, true, false)], ["DownSpike Antic", "DownSpike"]),
                [VanillaCrestType.Warrior] = new(VanillaCrestType.Warrior, "Warrior", [],
                    "Warrior_Cloak", "WarriorAttack", HeroControllerConfig.DownSlashTypes.Slash, string.Empty, string.Empty,
                    [new("DownSlash", null, true, false)], ["DownSlash"]),
                [VanillaCrestType.Reaper] = new(VanillaCrestType.Reaper, "Reaper", [],
                    "Reaper_Cloak", "ReaperAttack", HeroControllerConfig.DownSlashTypes.Slash, string.Empty, string.Empty,
                    [new("DownSlash", null, true, false), new("DownSlashAlt", null, false, true)], ["DownSlash", "DownSlashAlt"]),
                [VanillaCrestType.Wanderer] = new(VanillaCrestType.Wanderer, "Wanderer", [],
                    "Wanderer_Cloak", "WandererAttack", HeroControllerConfig.DownSlashTypes.Slash, string.Empty, string.Empty,
                    [new("DownSlash", null, true, true)], ["DownSlash"]),
                [VanillaCrestType.Witch] = new(VanillaCrestType.Witch, "Witch", [],
                    "Witch_Cloak", "WitchAttack", HeroControllerConfig.DownSlashTypes.Custom, "WITCH DOWNSLASH", "Witch Antic",
                    [new("DownSlash", "Witch DownSlash", true, false), new("Followup Slash", "Witch Followup Slash", false, false)],
                    ["DownSlash", "Followup Slash"]),
                [VanillaCrestType.Toolmaster] = new(VanillaCrestType.Toolmaster, "Toolmaster", [],
                    "Toolmaster_Cloak", "ToolmasterAttack", HeroControllerConfig.DownSlashTypes.DownSpike, string.Empty, string.Empty,
                    [new("DownSpike", null, true, false)], ["DownSpike"]),
                [VanillaCrestType.Spell] = new(VanillaCrestType.Spell, "Spell", [],
                    "Spell_Cloak", "SpellAttack", HeroControllerConfig.DownSlashTypes.Custom, "SHAMAN DOWNSLASH", "Shaman Antic",
                    [new("DownSlash", "Shaman DownSlash", true, false), new("Shaman_blade_cast_effect DownSlash", null, false, false)],
                    ["DownSlash", "Shaman Cast"]),
            });

    public static IReadOnlyList<string> NeutralAttackAnimationClips { get; } =
        ["Slash", "SlashAlt", "WallSlash", "Taunt", "Charge Slash"];

    public static IReadOnlyList<string> UpAttackAnimationClips { get; } = ["UpSlash", "UpSlashAlt"];

    /// <summary>Every vanilla FSM variable that points at a vanilla attack object.</summary>
    public static IReadOnlyList<string> AllVanillaCrestAttackVariables { get; } =
    [
        "Dash Stab", "Dash Stab Alt", "Wanderer Combo Slash",
        "Charge Slash Warrior", "Charge Slash Reaper", "Charge Slash Witch", "Charge Slash Shaman",
        "Witch DownSlash", "Witch Followup Slash", "Shaman DownSlash",
    ];

    /// <summary>Needleforge crests use their own ChargeSlash through the shared vanilla state.</summary>
    public static ChargedSlashRoute CrossModChargedSlashRoute { get; } = new("Charge Slash", false, null);

    public static DashAttackRoute CrossModDashAttackRoute { get; } = new("Set Attack Multiple", _dashClips);

    public static VanillaCrestInfo Get(VanillaCrestType crestType) => All[crestType];

    public static ChargedSlashRoute GetChargedSlashRoute(VanillaCrestType crestType)
    {
        switch (crestType)
        {
            case VanillaCrestType.Warrior:
            case VanillaCrestType.Reaper:
            case VanillaCrestType.Witch:
                return NamedChargeRoute(crestType + " Charge Slash", "Charge Slash " + crestType);
            case VanillaCrestType.Spell:
                return NamedChargeRoute("Shaman Charge Slash", "Charge Slash Shaman");
            default:
                // Hunter, Wanderer and Toolmaster share the state that swings the group's own ChargeSlash.
                return new ChargedSlashRoute("Charge Slash", true, null);
        }
    }

    public static DashAttackRoute GetDashAttackRoute(VanillaCrestType crestType)
    {
        string entryState = crestType + " Dash";
        return crestType == VanillaCrestType.Wanderer
            ? new DashAttackRoute(
                entryState,
                clipName => _dashClips(clipName) || clipName.StartsWith("Wanderer Combo", System.StringComparison.Ordinal),
                new FsmAttackObjectBinding("Wanderer Combo Slash", "Wanderer Combo Slash"))
            : new DashAttackRoute(entryState, _dashClips);
    }

    /// <summary>
    /// The hero's ConfigGroup whose ActiveRoot and Config carry the row's names, or null.
    /// </summary>
    public static HeroController.ConfigGroup? FindVanillaConfigGroup(HeroController hc, VanillaCrestType crestType)
    {
        VanillaCrestInfo info = Get(crestType);
        return FindGroup(hc?.configs, group =>
            group.ActiveRoot.name == info.ActiveRootName && group.Config != null && group.Config.name == info.ConfigName);
    }

    public static HeroController.ConfigGroup? FindWarriorRageGroup(HeroController hc) =>
        FindGroup(hc?.specialConfigs, group => group.ActiveRoot.name == WarriorRageActiveRootName);

    /// <summary>A new list on every call: the ActiveRoot of every vanilla group, rage included.</summary>
    public static List<Transform> GetAllVanillaActiveRoots(HeroController hc)
    {
        var roots = new List<Transform>();
        foreach (VanillaCrestType crestType in All.Keys)
        {
            AddRoot(roots, FindVanillaConfigGroup(hc, crestType)?.ActiveRoot);
        }
        AddRoot(roots, FindWarriorRageGroup(hc)?.ActiveRoot);
        return roots;
    }

    /// <summary>
    /// A new list on every call: the vanilla ActiveRoots plus every object under "Attacks" that a
    /// vanilla route borrows. The composed crest's own root is never named by a route.
    /// </summary>
    public static List<Transform> GetAllVanillaAttackRoots(HeroController hc)
    {
        List<Transform> roots = GetAllVanillaActiveRoots(hc);
        Transform? attacks = hc.transform.Find("Attacks");
        foreach (VanillaCrestType crestType in All.Keys)
        {
            ChargedSlashRoute charged = GetChargedSlashRoute(crestType);
            if (charged.ChargeSlashObjectName is not null)
            {
                AddRoot(roots, attacks?.Find(charged.ChargeSlashObjectName)?.gameObject);
            }
            foreach (FsmAttackObjectBinding binding in charged.Bindings)
            {
                AddRoot(roots, attacks?.Find(binding.AttacksPath)?.gameObject);
            }
            foreach (FsmAttackObjectBinding binding in GetDashAttackRoute(crestType).Bindings)
            {
                AddRoot(roots, attacks?.Find(binding.AttacksPath)?.gameObject);
            }
        }
        return roots;
    }

    private static ChargedSlashRoute NamedChargeRoute(string entryState, string chargeObjectName) =>
        new(entryState, true, chargeObjectName, new FsmAttackObjectBinding(chargeObjectName, chargeObjectName));

    private static HeroController.ConfigGroup? FindGroup(
        HeroController.ConfigGroup[]? groups,
        System.Predicate<HeroController.ConfigGroup> matches)
    {
        if (groups == null)
        {
            return null;
        }
        foreach (HeroController.ConfigGroup group in groups)
        {
            if (group != null && group.ActiveRoot != null && matches(group))
            {
                return group;
            }
        }
        return null;
    }

    private static void AddRoot(List<Transform> roots, GameObject? root)
    {
        if (root != null && !roots.Contains(root.transform))
        {
            roots.Add(root.transform);
        }
    }
}
