using System.Collections.Generic;
using Needleforge.Data;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Up Attack composer.
///
/// Clones every source's <see cref="HeroController.ConfigGroup.UpSlashObject"/> and
/// <see cref="HeroController.ConfigGroup.AltUpSlashObject"/>, plus the Warrior
/// crest's Rage up attack, and installs the selected source's set.
/// </summary>
public sealed class UpAttackComposer
{
    private readonly CrestComposerContext _context;
    /// <summary>
    /// Holds one entry per source whose ConfigGroup was found. The value is null when that source
    /// lacks the object, so key presence, not a non-null value, marks a source as available.
    /// </summary>
    private readonly Dictionary<string, GameObject> _upBySource = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, GameObject> _altUpBySource = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Filled only for Warrior sources.
    /// </summary>
    private readonly Dictionary<string, GameObject> _rageUpBySource = new(System.StringComparer.Ordinal);
    private string _activeUpAttack;
    private readonly List<GameObject> _slotClones = new();

    private static readonly HashSet<string> _clipNames = new(VanillaCrestCatalog.UpAttackAnimationClips, System.StringComparer.Ordinal);

    public string ActiveUpAttack => _activeUpAttack;

    /// <summary>
    /// Not validated until InitializeOnHeroAwake, which falls back to Hunter.
    /// </summary>
    internal UpAttackComposer(CrestComposerContext context, string initialUpAttack)
    {
        _context = context;
        _activeUpAttack = initialUpAttack;
    }

    /// <summary>
    /// Clone and install the deterministic initial up-attack set. Rage Mode uses
    /// only the selected Warrior variant, not every vanilla Crest's variant.
    /// </summary>
    internal void InitializeOnHeroAwake()
    {
        HeroController hc = HeroController.instance;
        HeroController.ConfigGroup config = _context.CrestData.Moveset.ConfigGroup;
        // Returning early leaves the previous clone pool and config untouched.
        if (hc == null || config == null || config.ActiveRoot == null)
        {
            _context.Logger?.LogError(
                $"[CrestComposition] Cannot initialize up-attack clones for '{_context.CrestData.name}': " +
                "HeroController, ConfigGroup, or ActiveRoot is null.");
            return;
        }

        _upBySource.Clear();
        _altUpBySource.Clear();
        _rageUpBySource.Clear();
        _slotClones.Clear();

        // The built default up-attack objects are replaced by per-source
        // clones, so destroy them before applying the selected source.
        CrestComposerContext.DestroyDefaultAttack(config.UpSlashObject);
        CrestComposerContext.DestroyDefaultAttack(config.AltUpSlashObject);
        // Cleared so the config never points at the destroyed defaults.
        config.UpSlashObject = null;
        config.AltUpSlashObject = null;

        foreach (AttackSource source in _context.Sources)
        {
            HeroController.ConfigGroup sourceConfig = source.FindConfigGroup(hc);
            if (sourceConfig == null)
            {
                _context.Logger?.LogWarning(
                    $"[CrestComposition] Could not find a ConfigGroup for up-attack source '{source.Id}'.");
                continue;
            }

            // Clone every source's up attacks; Rage's upward variant remains Warrior-only.
            _upBySource[source.Id] = CloneSlot(hc, source.Id, sourceConfig.UpSlashObject, "UpSlash");
            _altUpBySource[source.Id] = CloneSlot(hc, source.Id, sourceConfig.AltUpSlashObject, "AltUpSlash");
            if (source.VanillaType == VanillaCrestType.Warrior)
            {
                HeroController.ConfigGroup rageWarriorGroup = VanillaCrestCatalog.FindWarriorRageGroup(hc);
                _rageUpBySource[source.Id] = CloneSlot(
                    hc,
                    source.Id,
                    rageWarriorGroup?.UpSlashObject,
                    "RageUpSlash");
            }
        }

        // A missing source must not crash the game or expose a half-applied
        // config; this fallback keeps initialization deterministic.
        if (!_upBySource.ContainsKey(_activeUpAttack))
        {
            // If Hunter is also missing, ApplyUpAttack returns early and both up slots stay null.
            _context.Logger?.LogWarning(
                $"[CrestComposition] Up-attack source '{_activeUpAttack}' is not available; using Hunter.");
            _activeUpAttack = nameof(VanillaCrestType.Hunter);
        }

        ApplyUpAttack(_activeUpAttack);
    }

    /// <summary>
    /// Install one source's up attack objects into the primary hero config group.
    /// </summary>
    public void ApplyUpAttack(string sourceId)
    {
        // Stored before the checks, so an id that fails them is still what ActiveUpAttack reports.
        _activeUpAttack = sourceId;
        HeroController hc = HeroController.instance;
        HeroController.ConfigGroup config = _context.CrestData.Moveset.ConfigGroup;
        AttackSource source = _context.FindSource(sourceId);

        // A source is accepted only if initialization found its ConfigGroup.
        if (hc == null || config == null || source == null || !_upBySource.ContainsKey(sourceId))
        {
            return;
        }

        // Cancel before replacing the slot instances, otherwise the old
        // FinishedSlash event can come back from a now-detached slash.
        if (hc.didStart && _context.IsCustomCrestEquipped(hc))
            hc.CancelAttack();

        _upBySource.TryGetValue(sourceId, out GameObject up);
        _altUpBySource.TryGetValue(sourceId, out GameObject altUp);
        // Missing keys yield null, so a non-Warrior source clears the Rage up attack.
        _rageUpBySource.TryGetValue(sourceId, out GameObject warriorRageUp);

        // Replace both up slots together so neither keeps pointing at the
        // previous source's instance.
        config.UpSlashObject = up;
        config.AltUpSlashObject = altUp;
        // Cached slash and damager components are cleared along with the objects, so none from the
        // previous source remain.
        config.UpSlash = null;
        config.UpSlashDamager = null;
        config.AltUpSlash = null;
        config.AltUpSlashDamager = null;
        _context.ActivateSelection(_slotClones, up, altUp, warriorRageUp);
        _context.SetRageUpAttack(warriorRageUp);

        _context.SetSlotClips(
            AttackSlot.Up,
            CrestComposerContext.CollectClips(hc, source, _clipNames.Contains));

        // Before the hero has started, only the animation set is rebuilt and nothing is logged.
        if (hc.didStart)
        {
            _context.RefreshConfigGroup(hc);
            _context.Logger?.LogInfo(
                $"[CrestComposition] Applied up attack '{sourceId}' to '{_context.CrestData.name}'.");
        }
        else
        {
            _context.RebuildAnimations();
        }
    }

    private GameObject CloneSlot(HeroController hc, string sourceId, GameObject source, string slotName)
    {
        if (source == null) return null;

        GameObject clone = _context.CloneOnce(
            hc,
            source,
            $"{sourceId}_{slotName}");
        _slotClones.Add(clone);
        return clone;
    }
}
