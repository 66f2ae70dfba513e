/*
 * Audits a freshly copied FSM branch and its cloned attack objects for references that still lead
 * into vanilla crest objects. Verify passes each enabled action of each copied state to
 * AuditAction. AuditAction reflects over the action's instance fields, sends FsmGameObject values
 * (bare, owner-default or in arrays) to AuditFsmGameObject, flags direct GameObject and Component
 * fields, and checks the ToolCrest used by CheckIfCrestEquipped. AuditClonedAttackObject then
 * checks the activateOnSlash targets of each NailAttackBase under each clone. All checks append to
 * one shared violation list, and Verify returns true only when that list ends empty.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Inspects a newly cloned FSM branch after copying and variable remapping.
///
/// This check intentionally runs against the specific copied states and cloned
/// attack objects rather than auditing every possible cross-mod extension point.
/// The goal is to catch incomplete fixes immediately: every vanilla FSM variable
/// remap and per-source clone must have been applied before this returns.
/// </summary>
public static class FsmBranchSelfCheck
{
    /// <summary>
    /// Public and non-public fields are both read, so private serialized action fields are audited
    /// too. DeclaredOnly is added where this is used, so each type in the inheritance chain yields
    /// only its own fields and none is visited twice.
    /// </summary>
    private const BindingFlags InstanceFieldFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public static bool Verify(
        string crestName,
        IReadOnlyList<FsmState> copiedStates,
        IReadOnlyList<GameObject> clonedAttackObjects,
        IReadOnlyList<Transform> vanillaActiveRoots,
        ToolCrest customToolCrest,
        ManualLogSource logger)
    {
        List<string> violations = new List<string>();
        // Ordinal comparison makes the match exact and case-sensitive. Any audited FsmGameObject
        // whose Name is in this set counts as a remap that was never applied.
        HashSet<string> forbiddenVarSet = new HashSet<string>(
            VanillaCrestCatalog.AllVanillaCrestAttackVariables,
            System.StringComparer.Ordinal);

        foreach (FsmState state in copiedStates)
        {
            // Null states, and states without an action array, are skipped without being counted
            // as violations.
            if (state == null || state.Actions == null) continue;

            for (int actionIndex = 0; actionIndex < state.Actions.Length; actionIndex++)
            {
                FsmStateAction action = state.Actions[actionIndex];
                // Disabled actions are not audited, so a stale reference inside one is not
                // reported.
                if (action == null || !action.Enabled) continue;

                AuditAction(
                    state.Name,
                    actionIndex,
                    action,
                    forbiddenVarSet,
                    vanillaActiveRoots,
                    customToolCrest,
                    violations);
            }
        }

        // Clone objects are audited separately because their activateOnSlash arrays live on
        // components, not in FSM actions.
        foreach (GameObject clone in clonedAttackObjects)
        {
            if (clone == null) continue;
            AuditClonedAttackObject(clone, vanillaActiveRoots, violations);
        }

        // The counts in the message are the sizes of the lists passed in, including any null
        // entries skipped above.
        if (violations.Count == 0)
        {
            // A null logger only suppresses output; the pass or fail result is still returned.
            logger?.LogInfo(
                $"[CrestComposition] Self-check passed for '{crestName}': " +
                $"{copiedStates.Count} copied FSM states and {clonedAttackObjects.Count} " +
                "cloned attack objects verified with 0 vanilla references.");
            return true;
        }

        // A header line with the total is logged first, then one line per violation in the order
        // they were found.
        logger?.LogError(
            $"[CrestComposition] Self-check FAILED for '{crestName}' with {violations.Count} violation(s):");
        foreach (string violation in violations)
            logger?.LogError($"  - {violation}");

        return false;
    }

    /// <summary>
    /// This is read once at type initialization. If it is null, AuditClonedAttackObject returns at
    /// once and clone objects go unchecked.
    /// </summary>
    private static readonly FieldInfo _activateOnSlashField = CrestComposerContext.ActivateOnSlashField;

    private static void AuditAction(
        string stateName,
        int actionIndex,
        FsmStateAction action,
        HashSet<string> forbiddenVarSet,
        IReadOnlyList<Transform> vanillaActiveRoots,
        ToolCrest customToolCrest,
        List<string> violations)
    {
        System.Type actionType = action.GetType();
        // Every violation from this action starts with this prefix, for example "State 'X'
        // action[3] (TypeName)".
        string context = $"State '{stateName}' action[{actionIndex}] ({actionType.Name})";

        // This action branches on a ToolCrest object rather than scene state, so it
        // has a dedicated ToolCrest invariant in addition to the generic walk below.
        if (action is CheckIfCrestEquipped crestEquippedCheck)
        {
            // A null Crest, or a value that is not a ToolCrest, gives null here and is not
            // flagged.
            ToolCrest checkedCrest = crestEquippedCheck.Crest?.Value as ToolCrest;
            // The comparison is by reference, so a different ToolCrest instance with the same name
            // still counts as a violation.
            if (checkedCrest != null && !ReferenceEquals(checkedCrest, customToolCrest))
            {
                violations.Add(
                    context +
                    $" checks vanilla ToolCrest '{checkedCrest.name}' instead of '{customToolCrest?.name}'.");
            }
        }

        // Walk the copied instance, including declared action-base fields, and
        // require every Unity/PlayMaker reference to live inside the composed crest.
        for (System.Type type = actionType;
             type != null && type != typeof(object) && type != typeof(FsmStateAction);
             type = type.BaseType)
        {
            // The loop stops before FsmStateAction and object, so fields declared on the action
            // base class itself are not audited.
            foreach (FieldInfo field in type.GetFields(
                BindingFlags.DeclaredOnly | InstanceFieldFlags))
            {
                object value = field.GetValue(action);
                if (value == null) continue;

                // Each branch ends with continue, so a value is audited by its first matching type
                // only.
                if (value is FsmGameObject fsmGo)
                {
                    AuditFsmGameObject(
                        context,
                        field.Name,
                        fsmGo,
                        forbiddenVarSet,
                        vanillaActiveRoots,
                        violations);
                    continue;
                }

                // Only SpecifyGameObject carries its own object; other owner options hold no
                // explicit target to audit.
                if (value is FsmOwnerDefault ownerDefault &&
                    ownerDefault.OwnerOption == OwnerDefaultOption.SpecifyGameObject &&
                    ownerDefault.GameObject != null)
                {
                    AuditFsmGameObject(
                        context,
                        field.Name + ".GameObject",
                        ownerDefault.GameObject,
                        forbiddenVarSet,
                        vanillaActiveRoots,
                        violations);
                    continue;
                }

                // The copier rebinds FsmGameObject arrays too, so their items are audited alike.
                if (value is FsmGameObject[] fsmGoArray)
                {
                    for (int i = 0; i < fsmGoArray.Length; i++)
                    {
                        // Null array slots are skipped, while the index reported in the violation
                        // keeps each slot's real position.
                        if (fsmGoArray[i] == null) continue;
                        AuditFsmGameObject(
                            context,
                            $"{field.Name}[{i}]",
                            fsmGoArray[i],
                            forbiddenVarSet,
                            vanillaActiveRoots,
                            violations);
                    }
                    continue;
                }

                if (value is GameObject unityGameObject)
                {
                    // The `is` test also matches destroyed Unity objects. The overloaded != null
                    // check skips those.
                    if (unityGameObject != null &&
                        IsUnderAnyVanillaRoot(unityGameObject.transform, vanillaActiveRoots, out string vanillaRoot))
                    {
                        violations.Add(
                            context +
                            $" field '{field.Name}' points directly to GameObject '{unityGameObject.name}' under vanilla root '{vanillaRoot}'.");
                    }
                    continue;
                }

                // A Component is judged by its transform's place in the hierarchy, so a Transform
                // field is covered here too.
                if (value is Component unityComponent &&
                    unityComponent != null &&
                    IsUnderAnyVanillaRoot(unityComponent.transform, vanillaActiveRoots, out string vanillaRootFromComponent))
                {
                    violations.Add(
                        context +
                        $" field '{field.Name}' points directly to Component '{unityComponent.GetType().Name}' under vanilla root '{vanillaRootFromComponent}'.");
                }
            }
        }
    }

    /// <summary>
    /// One field can add two violations: one for a forbidden variable name and one for a value
    /// under a vanilla root.
    /// </summary>
    private static void AuditFsmGameObject(
        string context,
        string fieldName,
        FsmGameObject fsmGo,
        HashSet<string> forbiddenVarSet,
        IReadOnlyList<Transform> vanillaActiveRoots,
        List<string> violations)
    {
        // Values with a null or empty Name are never reported by name; only their object is
        // checked below.
        if (!string.IsNullOrEmpty(fsmGo.Name) && forbiddenVarSet.Contains(fsmGo.Name))
        {
            violations.Add(
                context +
                $" field '{fieldName}' still references vanilla FSM variable '{fsmGo.Name}'.");
        }

        if (fsmGo.Value != null &&
            IsUnderAnyVanillaRoot(fsmGo.Value.transform, vanillaActiveRoots, out string vanillaRoot))
        {
            violations.Add(
                context +
                $" field '{fieldName}' (var '{fsmGo.Name}') points to GameObject '{fsmGo.Value.name}' under vanilla root '{vanillaRoot}'.");
        }
    }

    private static void AuditClonedAttackObject(
        GameObject clone,
        IReadOnlyList<Transform> vanillaActiveRoots,
        List<string> violations)
    {
        // Without the reflected activateOnSlash field there is nothing to read, so the whole audit
        // of this clone is skipped.
        if (_activateOnSlashField == null)
            return;

        // Passing true includes inactive children, so disabled attack parts are audited as well.
        foreach (NailAttackBase nailAttack in clone.GetComponentsInChildren<NailAttackBase>(true))
        {
            if (nailAttack == null) continue;

            // A null field value, or a value that is not a GameObject array, fails the pattern and
            // the component is skipped.
            if (_activateOnSlashField.GetValue(nailAttack) is not GameObject[] activateOnSlash)
                continue;

            for (int i = 0; i < activateOnSlash.Length; i++)
            {
                GameObject target = activateOnSlash[i];
                if (target == null) continue;

                if (IsUnderAnyVanillaRoot(target.transform, vanillaActiveRoots, out string vanillaRoot))
                {
                    violations.Add(
                        $"Cloned attack '{clone.name}' has activateOnSlash[{i}] pointing to '{target.name}' " +
                        $"under vanilla root '{vanillaRoot}'.");
                }
            }
        }
    }

    /// <summary>
    /// Reports whether the candidate sits at or below any root. Transform.IsChildOf is also true
    /// when the candidate is the root itself.
    /// </summary>
    private static bool IsUnderAnyVanillaRoot(
        Transform candidate,
        IReadOnlyList<Transform> vanillaActiveRoots,
        out string matchedRootName)
    {
        // The out value is set before any return, so callers get an empty name on every false
        // result.
        matchedRootName = string.Empty;

        if (candidate == null)
            return false;

        foreach (Transform root in vanillaActiveRoots)
        {
            if (root == null) continue;

            // The first matching root in list order wins. For example, Warrior_Cloak/Slash under
            // root Warrior_Cloak returns true with "Warrior_Cloak".
            if (candidate.IsChildOf(root))
            {
                matchedRootName = root.name;
                return true;
            }
        }

        return false;
    }
}
