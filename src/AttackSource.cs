/*
 * Describes the crests whose moveset slots can be borrowed, and lists them. AttackSource wraps
 * either a vanilla crest type or a Needleforge CrestData. It resolves its config group through the
 * vanilla catalog or through the crest's own moveset. AttackSourceCatalog adds one source per
 * vanilla catalog key. It then reads Needleforge's private static crest list by reflection and
 * appends each crest that is not composed and whose name is not already an id. If that list cannot
 * be read, only the vanilla sources are returned and a warning is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Needleforge;
using Needleforge.Attacks;
using Needleforge.Data;

namespace CrestComposition;

/// <summary>
/// A crest whose moveset slots can be borrowed by another crest - a vanilla enum crest or any
/// crest loaded by Needleforge.
/// </summary>
public sealed class AttackSource
{
    private readonly CrestData? _crest;

    public string Id { get; }
    public VanillaCrestType? VanillaType { get; }
    public bool IsVanilla => VanillaType != null;

    /// <summary>
    /// False when the source has no playable dash-attack clip.
    /// </summary>
    public bool HasPlayableDashAttack
    {
        get
        {
            DashAttack? dash = _crest?.Moveset.DashSlash;
            if (dash == null)
            {
                // A source without a dash slash reports true, and that includes every vanilla
                // source, since those have no CrestData. Only a defined dash attack can fail this
                // check.
                return true;
            }

            // Every step needs a library that contains its named clip; a null or empty Steps array
            // counts as unplayable.
            return dash.Steps is { Length: > 0 } steps
                && Array.TrueForAll(steps, step =>
                    step.AnimLibrary != null
                    && step.AnimLibrary.GetClipByName(step.AnimName) != null);
        }
    }

    internal AttackSource(VanillaCrestType vanillaType)
    {
        // Vanilla ids are the enum names. A Needleforge crest with the same name is therefore
        // dropped by GetAvailable, and the vanilla entry wins.
        Id = vanillaType.ToString();
        VanillaType = vanillaType;
    }

    internal AttackSource(CrestData crest)
    {
        Id = crest.name;
        _crest = crest;
    }

    /// <summary>
    /// The moveset group this source exposes.
    /// </summary>
    public HeroController.ConfigGroup? FindConfigGroup(HeroController hc)
    {
        if (VanillaType != null)
        {
            return VanillaCrestCatalog.FindVanillaConfigGroup(hc, VanillaType.Value);
        }
        return _crest?.Moveset.ConfigGroup;
    }
}

/// <summary>
/// Discovers attack sources without disturbing Needleforge's own bookkeeping.
/// </summary>
public static class AttackSourceCatalog
{
    private static readonly System.Reflection.FieldInfo? _needleforgeCrestsField =
        typeof(NeedleforgePlugin).GetField(
            "newCrestData",
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static);

    /// <summary>
    /// Returns the first crest with an exact ordinal name match. It returns null when no crest
    /// matches or the reflected list is unavailable.
    /// </summary>
    internal static CrestData? FindNeedleforgeCrest(string crestName) =>
        _needleforgeCrestsField?.GetValue(null) is List<CrestData> crests
            ? crests.Find(crest => string.Equals(crest.name, crestName, StringComparison.Ordinal))
            : null;

    public static List<AttackSource> GetAvailable(ManualLogSource? logger = null)
    {
        var sources = new List<AttackSource>();
        foreach (VanillaCrestType crestType in VanillaCrestCatalog.All.Keys)
        {
            sources.Add(new AttackSource(crestType));
        }

        if (_needleforgeCrestsField?.GetValue(null) is not List<CrestData> crests)
        {
            logger?.LogWarning(
                "[CrestComposition] Could not read Needleforge's crest list; "
                + "only vanilla crests can be borrowed.");
            return sources;
        }

        foreach (CrestData crest in crests)
        {
            // Composed crests are left out. Ordinal name matching also drops any crest whose name
            // repeats an id already added, whether that id is vanilla or from an earlier
            // Needleforge crest.
            if (!CrestMovesetComposer.IsComposed(crest)
                && sources.FindIndex(source =>
                    string.Equals(source.Id, crest.name, StringComparison.Ordinal)) < 0)
            {
                sources.Add(new AttackSource(crest));
            }
        }

        return sources;
    }
}
