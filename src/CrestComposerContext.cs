/*
 * Keeps the per-moveset state for one custom crest. It holds the base and per-slot animation
 * clips, which are merged into one persistent override library, plus clones of borrowed attack
 * objects placed under the moveset's active root and an optional rage config group. BeginHeroAwake
 * resets the clone and rage state and reloads the available attack sources, so it has to run
 * before any cloning or FindSource call for a new hero. Each source object is cloned at most once,
 * and the clone records its source's activeSelf as a resting state that ActivateSelection later
 * restores. RebuildAnimations and RefreshConfigGroup write the merged results back into the
 * moveset's hero config and, when the crest is equipped, into the hero controller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using Needleforge.Data;
using Silksong.FsmUtil;
using TeamCherry.SharedUtils;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Owns configuration groups, clone identity, and animation libraries for one moveset.
/// </summary>
internal sealed class CrestComposerContext
{
    /// <summary>
    /// Covers instance fields of any visibility, so non-public game fields can be read by
    /// reflection.
    /// </summary>
    private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// GetField returns null when the field is absent, and RebindActivateOnSlashTargets then skips
    /// all rebinding.
    /// </summary>
    internal static readonly FieldInfo ActivateOnSlashField = typeof(NailAttackBase).GetField("activateOnSlash", FieldFlags);

    /// <summary>
    /// The moveset's own override clips, which every rebuilt library starts from before the slot
    /// clips are merged in.
    /// </summary>
    private readonly List<tk2dSpriteAnimationClip> _baseOverrideClips = [];
    /// <summary>
    /// One clip list per attack slot, merged on top of the base clips in a fixed slot order.
    /// </summary>
    private readonly Dictionary<AttackSlot, List<tk2dSpriteAnimationClip>> _slotClips = [];
    /// <summary>
    /// Maps each source attack object to its single clone, so repeated requests reuse the clone
    /// instead of duplicating it.
    /// </summary>
    private readonly Dictionary<GameObject, GameObject> _cloneBySource = [];
    /// <summary>
    /// The resting active state per clone: the source's activeSelf at cloning time, or false for
    /// clones made as activateOnSlash targets.
    /// </summary>
    private readonly Dictionary<GameObject, bool> _restActiveByClone = [];
    private readonly List<GameObject> _allClones = [];
    /// <summary>
    /// Created lazily and marked DontDestroyOnLoad, so it outlives scenes and hero instances once
    /// built.
    /// </summary>
    private tk2dSpriteAnimation? _overrideAnimLibrary;
    private GameObject? _rageNormal;
    private GameObject? _rageAlternate;
    private GameObject? _rageWall;
    private GameObject? _rageUp;

    public CrestData CrestData { get; }
    public ManualLogSource Logger { get; }
    public IReadOnlyList<AttackSource> Sources { get; private set; } = [];
    public IReadOnlyList<GameObject> AllClones => _allClones;
    public HeroController.ConfigGroup? RageAttacks { get; private set; }

    public CrestComposerContext(CrestData crestData, ManualLogSource logger)
    {
        CrestData = crestData;
        Logger = logger;
    }

    /// <summary>
    /// Only the per-hero state is cleared here; slot clips, base clips and the override library are
    /// kept across hero instances.
    /// </summary>
    public void BeginHeroAwake()
    {
        _cloneBySource.Clear();
        _restActiveByClone.Clear();
        _allClones.Clear();
        _rageNormal = null;
        _rageAlternate = null;
        _rageWall = null;
        _rageUp = null;
        RageAttacks = null;
        Sources = AttackSourceCatalog.GetAvailable(Logger);

        HeroController.ConfigGroup? configGroup = CrestData.Moveset.ConfigGroup;
        // The moveset's own root is hidden until RefreshConfigGroup decides whether it should be
        // active.
        if (configGroup?.ActiveRoot != null)
        {
            configGroup.ActiveRoot.SetActive(false);
        }

        tk2dSpriteAnimation? baseLibrary = CrestData.Moveset.HeroConfig?.heroAnimOverrideLib;
        // Base clips are captured only while none are stored, and never from the library this
        // context built, so rebuilt clips are not fed back in as base clips.
        if (_baseOverrideClips.Count == 0 && baseLibrary != null
            && baseLibrary != _overrideAnimLibrary && baseLibrary.clips is not null)
        {
            AddValidClips(_baseOverrideClips, baseLibrary.clips);
        }
    }

    /// <summary>
    /// Wraps an FSM edit so that an exception is logged rather than propagated; on failure the
    /// start state is reported as the only end state.
    /// </summary>
    public HeroConfigNeedleforge.FsmEdit GuardFsmEdit(string slotName, HeroConfigNeedleforge.FsmEdit edit)
    {
        return (PlayMakerFSM fsm, FsmState startState, out FsmState[] endStates) =>
        {
            try
            {
                edit(fsm, startState, out endStates);
            }
            catch (Exception error)
            {
                Logger?.LogError($"[CrestComposition] Building the {slotName} FSM for '{CrestData.name}' failed: {error}");
                endStates = [startState];
            }
        };
    }

    /// <summary>
    /// Performs a case-sensitive ordinal linear search and returns the first match, or null;
    /// Sources is empty until BeginHeroAwake has loaded it.
    /// </summary>
    public AttackSource? FindSource(string sourceId)
    {
        foreach (AttackSource source in Sources)
        {
            if (string.Equals(source.Id, sourceId, StringComparison.Ordinal))
            {
                return source;
            }
        }
        return null;
    }

    /// <summary>
    /// Null or unnamed clips are dropped. A rebuild happens only once the override library exists,
    /// because before that nothing reads these clips.
    /// </summary>
    public void SetBaseOverrideClips(IEnumerable<tk2dSpriteAnimationClip>? baseClips)
    {
        _baseOverrideClips.Clear();
        if (baseClips is not null)
        {
            AddValidClips(_baseOverrideClips, baseClips);
        }
        if (_overrideAnimLibrary != null)
        {
            RebuildAnimations();
        }
    }

    /// <summary>
    /// Stores the list reference itself, so later changes to it take effect at the next
    /// RebuildAnimations.
    /// </summary>
    public void SetSlotClips(AttackSlot slot, List<tk2dSpriteAnimationClip> clips)
    {
        _slotClips[slot] = clips;
    }

    /// <summary>
    /// Hunter sources, sources without a config group and libraries without clips all yield an
    /// empty list; otherwise only named clips passing the filter are kept, in library order.
    /// </summary>
    public static List<tk2dSpriteAnimationClip> CollectClips(HeroController hc, AttackSource source, Predicate<string> nameFilter)
    {
        List<tk2dSpriteAnimationClip> clips = [];
        if (source.VanillaType == VanillaCrestType.Hunter)
        {
            return clips;
        }

        HeroController.ConfigGroup? configGroup = source.FindConfigGroup(hc);
        tk2dSpriteAnimation? library = configGroup?.Config?.heroAnimOverrideLib;
        if (library == null || library.clips is null)
        {
            return clips;
        }

        foreach (tk2dSpriteAnimationClip clip in library.clips)
        {
            if (clip is not null && !string.IsNullOrEmpty(clip.name) && nameFilter(clip.name))
            {
                clips.Add(clip);
            }
        }
        return clips;
    }

    /// <summary>
    /// Merges slot clips over the base clips by name in the order Neutral, Up, Down, Dash, Bind.
    /// For example, base [Idle, Slash] with Neutral [Slash*] and Up [UpSlash] gives [Idle, Slash*,
    /// UpSlash]. A later slot replaces an earlier clip of the same name in place.
    /// </summary>
    public void RebuildAnimations()
    {
        HeroConfigNeedleforge? heroConfig = CrestData.Moveset.HeroConfig;
        if (heroConfig == null)
        {
            return;
        }

        EnsureOverrideAnimationLibrary();
        var clips = new List<tk2dSpriteAnimationClip>(_baseOverrideClips);
        foreach (AttackSlot slot in new[] { AttackSlot.Neutral, AttackSlot.Up, AttackSlot.Down, AttackSlot.Dash, AttackSlot.Bind })
        {
            if (!_slotClips.TryGetValue(slot, out List<tk2dSpriteAnimationClip>? slotClips))
            {
                continue;
            }
            foreach (tk2dSpriteAnimationClip clip in slotClips)
            {
                // FindIndex returns only the first match, so duplicate names already among the
                // base clips are left untouched except for the first one.
                int existing = clips.FindIndex(candidate => candidate is not null
                    && string.Equals(candidate.name, clip.name, StringComparison.Ordinal));
                if (existing >= 0)
                {
                    clips[existing] = clip;
                }
                else
                {
                    clips.Add(clip);
                }
            }
        }

        // The array is replaced wholesale, and the lookup is refreshed so that name lookups see
        // the new clips before the config points at the library.
        _overrideAnimLibrary!.clips = clips.ToArray();
        AnimationLibraryLookup.Refresh(_overrideAnimLibrary);
        heroConfig.heroAnimOverrideLib = _overrideAnimLibrary;
    }

    /// <summary>
    /// Re-runs Setup, keeps the active root on if it was already on or the crest is equipped, then
    /// rebuilds animations. When the crest is equipped, the config is reapplied to the controller
    /// and animator.
    /// </summary>
    public void RefreshConfigGroup(HeroController hc)
    {
        HeroController.ConfigGroup? group = CrestData.Moveset.ConfigGroup;
        if (group is null || CrestData.Moveset.HeroConfig == null)
        {
            return;
        }

        // Read before Setup, so the activity that existed before the refresh is preserved.
        bool wasActive = group.ActiveRoot != null && group.ActiveRoot.activeSelf;
        group.Setup();
        bool equipped = IsCustomCrestEquipped(hc);
        if (group.ActiveRoot != null)
        {
            group.ActiveRoot.SetActive(wasActive || equipped);
        }
        RebuildAnimations();

        if (equipped)
        {
            hc.crestConfig = CrestData.Moveset.HeroConfig;
            hc.UpdateConfig();
            hc.AnimCtrl?.SetHeroControllerConfig(CrestData.Moveset.HeroConfig);
        }
    }

    /// <summary>
    /// Each rage setter rebuilds the rage group right away with whatever objects are set so far.
    /// </summary>
    public void SetRageNeutralAttacks(GameObject normal, GameObject alternate, GameObject wall)
    {
        _rageNormal = normal;
        _rageAlternate = alternate;
        _rageWall = wall;
        RebuildRageAttacks();
    }

    public void SetRageUpAttack(GameObject up)
    {
        _rageUp = up;
        RebuildRageAttacks();
    }

    /// <summary>
    /// Copies the five attack timing values from another crest's config into the moveset's config.
    /// </summary>
    public static void ApplyAttackTiming(HeroConfigNeedleforge heroConfig, HeroControllerConfig source)
    {
        heroConfig.SetAttackFields(
            source.AttackDuration,
            source.AttackRecoveryTime,
            source.AttackCooldownTime,
            source.QuickAttackSpeedMult,
            source.QuickAttackCooldownTime);
    }

    /// <summary>
    /// Any one of three signals counts: the crest's equipped flag, a saved crest ID equal to the
    /// crest name by ordinal comparison, or the hero's current group being this moveset's group
    /// instance.
    /// </summary>
    public bool IsCustomCrestEquipped(HeroController hc)
    {
        if (CrestData.IsEquipped)
        {
            return true;
        }
        if (string.Equals(PlayerData.instance?.CurrentCrestID, CrestData.name, StringComparison.Ordinal))
        {
            return true;
        }
        return hc.CurrentConfigGroup is not null && hc.CurrentConfigGroup == CrestData.Moveset.ConfigGroup;
    }

    public GameObject CloneOnce(HeroController hc, GameObject source, string cloneName)
    {
        // A destroyed Unity object compares equal to null, so a clone destroyed since caching is
        // recreated rather than returned.
        if (_cloneBySource.TryGetValue(source, out GameObject? existing) && existing != null)
        {
            return existing;
        }

        // Requires the moveset's config group to have an active root; the clone is parented there.
        GameObject clone = UnityEngine.Object.Instantiate(source, CrestData.Moveset.ConfigGroup.ActiveRoot!.transform);
        clone.name = cloneName;
        // Copies local position, rotation and scale, so the clone sits under the new root as the
        // source sat under its own parent.
        clone.transform.SetLocalPositionAndRotation(source.transform.localPosition, source.transform.localRotation);
        clone.transform.localScale = source.transform.localScale;
        // Registered before the follow-up steps because RebindActivateOnSlashTargets can call back
        // into CloneOnce and must find this clone, including when a target is the source itself.
        _cloneBySource[source] = clone;
        _restActiveByClone[clone] = source.activeSelf;
        _allClones.Add(clone);

        BorrowedAttackEffects.CarryOver(source, clone, FindBorrowedRootTint(hc, source));
        RewireChildFsmsToHero(clone, hc.gameObject);
        RebindActivateOnSlashTargets(hc, clone);
        return clone;
    }

    /// <summary>
    /// Unresolved bindings are logged and left out; when two bindings share a variable name, the
    /// later one overwrites the earlier.
    /// </summary>
    public Dictionary<string, FsmGameObject> BuildVariableRemap(
        PlayMakerFSM fsm,
        HeroController hc,
        string sourceId,
        IEnumerable<FsmAttackObjectBinding> bindings)
    {
        var variables = new Dictionary<string, FsmGameObject>(StringComparer.Ordinal);
        foreach (FsmAttackObjectBinding binding in bindings)
        {
            GameObject? clone = CloneBinding(hc, sourceId, binding);
            if (clone != null && binding.ChildPath is not null)
            {
                clone = clone.transform.Find(binding.ChildPath)?.gameObject;
            }
            if (clone == null)
            {
                Logger?.LogError($"[CrestComposition] Could not resolve '{binding.FsmVariableName}' for '{sourceId}'.");
                continue;
            }
            variables[binding.FsmVariableName] = CreateBranchVariable(fsm, sourceId, binding.FsmVariableName, clone);
        }
        return variables;
    }

    /// <summary>
    /// Sources are looked up under the hero's Attacks child. Source id "S" with path "A/B" produces
    /// the clone name "S_A_B".
    /// </summary>
    public GameObject? CloneBinding(HeroController hc, string sourceId, FsmAttackObjectBinding binding)
    {
        GameObject? source = hc.transform.Find("Attacks")?.Find(binding.AttacksPath)?.gameObject;
        if (source == null)
        {
            return null;
        }
        return CloneOnce(hc, source, sourceId + "_" + binding.AttacksPath.Replace('/', '_'));
    }

    public FsmGameObject CreateBranchVariable(PlayMakerFSM fsm, string sourceId, string variableName, GameObject value)
    {
        // Prefixing with crest name and source id keeps the variables of different crests and
        // sources apart; crest "C", source "S" and variable "V" give "C_S_V".
        FsmGameObject variable = fsm.GetGameObjectVariable(
            CrestData.name + "_" + sourceId + "_" + variableName);
        variable.Value = value;
        return variable;
    }

    /// <summary>
    /// Starts from the vanilla attack roots and appends the active root of every non-vanilla source
    /// that has one.
    /// </summary>
    public List<Transform> GetSourceAttackRoots(HeroController hc)
    {
        List<Transform> roots = VanillaCrestCatalog.GetAllVanillaAttackRoots(hc);
        foreach (AttackSource source in Sources)
        {
            GameObject? root = source.IsVanilla ? null : source.FindConfigGroup(hc)?.ActiveRoot;
            if (root != null)
            {
                roots.Add(root.transform);
            }
        }
        return roots;
    }

    /// <summary>
    /// Turns off every slot clone first, then restores each selected clone to its resting state;
    /// nulls and objects that are not clones stay off.
    /// </summary>
    public void ActivateSelection(IEnumerable<GameObject> slotClones, params GameObject?[] selected)
    {
        foreach (GameObject clone in slotClones)
        {
            clone.SetActive(false);
        }
        foreach (GameObject? clone in selected)
        {
            if (clone != null && _restActiveByClone.TryGetValue(clone, out bool restActive))
            {
                clone.SetActive(restActive);
            }
        }
    }

    public static void DestroyDefaultAttack(GameObject attack)
    {
        if (attack == null)
        {
            return;
        }
        // Destroy takes effect later in the frame, so detaching first removes the object from its
        // parent's hierarchy immediately.
        attack.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(attack);
    }

    /// <summary>
    /// Includes inactive children. Each FSM's "Hero" variable is pointed at the hero, or its
    /// "Player" variable when there is no "Hero".
    /// </summary>
    public static void RewireChildFsmsToHero(GameObject rootObject, GameObject heroObject)
    {
        foreach (PlayMakerFSM fsm in rootObject.GetComponentsInChildren<PlayMakerFSM>(true))
        {
            if (fsm == null || fsm.Fsm is null)
            {
                continue;
            }
            FsmVariables? variables = fsm.FsmVariables;
            FsmGameObject? heroVariable = variables?.FindFsmGameObject("Hero")
                ?? variables?.FindFsmGameObject("Player");
            if (heroVariable is not null)
            {
                heroVariable.Value = heroObject;
            }
        }
    }

    /// <summary>
    /// Returns the tint group on the first non-vanilla source root that contains the source object,
    /// or null.
    /// </summary>
    private TintRendererGroup? FindBorrowedRootTint(HeroController hc, GameObject source)
    {
        foreach (AttackSource borrowed in Sources)
        {
            GameObject? root = borrowed.IsVanilla ? null : borrowed.FindConfigGroup(hc)?.ActiveRoot;
            if (root != null && source.transform.IsChildOf(root.transform))
            {
                return root.GetComponent<TintRendererGroup>();
            }
        }
        return null;
    }

    private void RebuildRageAttacks()
    {
        // The rage group is null only when all four rage objects are unset.
        if (_rageNormal == null && _rageAlternate == null && _rageWall == null && _rageUp == null)
        {
            RageAttacks = null;
            return;
        }
        RageAttacks = new HeroController.ConfigGroup
        {
            Config = CrestData.Moveset.HeroConfig,
            NormalSlashObject = _rageNormal,
            AlternateSlashObject = _rageAlternate,
            WallSlashObject = _rageWall,
            UpSlashObject = _rageUp,
        };
        RageAttacks.Setup();
    }

    /// <summary>
    /// Rewrites each activateOnSlash array in the clone so its entries refer to clones rather than
    /// to the original hero objects.
    /// </summary>
    private void RebindActivateOnSlashTargets(HeroController hc, GameObject clone)
    {
        if (ActivateOnSlashField is null)
        {
            return;
        }
        foreach (NailAttackBase attack in clone.GetComponentsInChildren<NailAttackBase>(true))
        {
            if (ActivateOnSlashField.GetValue(attack) is not GameObject[] targets)
            {
                continue;
            }
            var rebuilt = new GameObject[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                GameObject? target = targets[i];
                // Null entries and targets inside this clone were copied along with it, so they
                // are kept as they are.
                if (target == null || target.transform.IsChildOf(clone.transform))
                {
                    rebuilt[i] = target!;
                    continue;
                }
                // A target that is already cloned, this clone's own source included, points at
                // that clone and keeps the resting state recorded for it.
                if (_cloneBySource.TryGetValue(target, out GameObject? cloned) && cloned != null)
                {
                    rebuilt[i] = cloned;
                    continue;
                }
                // Any other target is cloned as well, starts inactive and rests inactive, so it
                // stays off until a slash turns it on.
                GameObject childClone = CloneOnce(hc, target, clone.name + "_" + target.name);
                childClone.SetActive(false);
                _restActiveByClone[childClone] = false;
                rebuilt[i] = childClone;
            }
            ActivateOnSlashField.SetValue(attack, rebuilt);
        }
    }

    private void EnsureOverrideAnimationLibrary()
    {
        if (_overrideAnimLibrary != null)
        {
            return;
        }
        var host = new GameObject(CrestData.name + "_OverrideAnimations");
        UnityEngine.Object.DontDestroyOnLoad(host);
        _overrideAnimLibrary = host.AddComponent<tk2dSpriteAnimation>();
        _overrideAnimLibrary.clips = [];
    }

    /// <summary>
    /// Skips null clips and clips with no name, since merging and lookups match clips by name.
    /// </summary>
    private static void AddValidClips(List<tk2dSpriteAnimationClip> target, IEnumerable<tk2dSpriteAnimationClip> clips)
    {
        foreach (tk2dSpriteAnimationClip clip in clips)
        {
            if (clip is not null && !string.IsNullOrEmpty(clip.name))
            {
                target.Add(clip);
            }
        }
    }
}
