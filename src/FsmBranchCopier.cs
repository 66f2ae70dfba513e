using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Silksong.FsmUtil;
using Silksong.FsmUtil.Actions;

namespace CrestComposition;

/// <summary>
/// Read-only record of one copied branch: the copied entry state, every
/// copied state, and the original-name to copied-state mapping.
/// </summary>
public sealed class CopiedFsmBranch
{
    public FsmState EntryState { get; }

    public IReadOnlyList<FsmState> CopiedStates { get; }

    public IReadOnlyDictionary<string, FsmState> StateMap { get; }

    public CopiedFsmBranch(
        FsmState entryState,
        List<FsmState> copiedStates,
        Dictionary<string, FsmState> stateMap)
    {
        EntryState = entryState;
        CopiedStates = copiedStates;
        StateMap = stateMap;
    }
}

/// <summary>
/// Copies the branch of states reachable from an entry state into the same
/// FSM under prefixed names, redirects the copies' transitions into the
/// copied branch, strips lambda actions, and rebinds crest and GameObject
/// references on the copied actions.
/// </summary>
public static class FsmBranchCopier
{
    private const BindingFlags InstanceFieldFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Copies the branch reachable from entryStateName into the destination FSM.
    /// </summary>
    public static CopiedFsmBranch CopyBranch(
        PlayMakerFSM fsm,
        string entryStateName,
        string statePrefix,
        IReadOnlyCollection<string> stopStates,
        IReadOnlyDictionary<string, FsmGameObject> variableRemap,
        ToolCrest customToolCrest,
        Predicate<ToolCrest>? isSourceCrest = null)
    {
        // A null result means nothing was copied. DownAttackComposer logs it and skips the crest.
        if (fsm == null || string.IsNullOrEmpty(entryStateName))
            return null;

        //Preprocess the fsm if it is not already preprocessed
        if (fsm.Fsm != null && !fsm.Fsm.preprocessed)
        {
            fsm.Preprocess();
        }

        // A missing entry state also returns null, so the entry lookup at the end can never miss.
        if (fsm.GetState(entryStateName) == null)
            return null;

        // Breadth-first discovery of the reachable states, stopping at the
        // stop states.
        var discoveredNames = DiscoverReachableStateNames(
            fsm, entryStateName, stopStates);

        // ---- Copy each state under a unique prefixed name ---------------
        var nameMap = new Dictionary<string, FsmState>(StringComparer.Ordinal);
        var copiedStates = new List<FsmState>(discoveredNames.Count);

        // The names are in breadth-first order with the entry state first. Names without a
        // matching state were already dropped during discovery.
        foreach (var originalName in discoveredNames)
        {
            // Reusing an existing copy means a second call with the same prefix adds no duplicate
            // states. Remapping and rebinding then run again on the existing copies.
            var prefixedName = statePrefix + " " + originalName;

            // Reuse the copied state if it already exists
            var copiedState = fsm.GetState(prefixedName) ?? fsm.CopyState(originalName, prefixedName);

            // The map is keyed by original name, which is what the original transitions still
            // hold.
            nameMap[originalName] = copiedState;
            copiedStates.Add(copiedState);
        }

        // ---- Remap transitions, strip lambdas, rebind custom objects ----
        foreach (var copiedState in copiedStates)
        {
            // All states are copied before any is remapped, because a transition may target a
            // state that is copied later in the list.
            RemapStateTransitions(fsm, copiedState, nameMap);
            RemoveCopiedLambdas(copiedState);
            RebindStateActions(copiedState, variableRemap, customToolCrest,isSourceCrest);
        }

        return new CopiedFsmBranch(
            nameMap[entryStateName],
            copiedStates,
            nameMap);
    }

    // ====================================================================
    // DISCOVERY & REMAP
    // ====================================================================

    private static List<string> DiscoverReachableStateNames(
        PlayMakerFSM fsm,
        string entryStateName,
        IReadOnlyCollection<string> stopStates)
    {
        var stopSet = new HashSet<string>(stopStates, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        var ordered = new List<string>();

        // The entry state is marked visited first, so loops back to it are not queued again. It is
        // copied even if it is itself a stop state.
        visited.Add(entryStateName);
        queue.Enqueue(entryStateName);

        while (queue.Count > 0)
        {
            var stateName = queue.Dequeue();
            var state = fsm.GetState(stateName);
            // Targets that do not exist are skipped and not copied.
            if (state == null)
                continue;

            ordered.Add(stateName);

            if (state.Transitions == null)
                continue;

            foreach (var transition in state.Transitions)
            {
                if (transition == null || string.IsNullOrEmpty(transition.ToState))
                    continue;

                var target = transition.ToState;
                // Stop states are never queued, so transitions into them keep their original
                // targets.
                if (stopSet.Contains(target))
                    continue;

                if (visited.Add(target))
                {
                    queue.Enqueue(target);
                }
            }
        }

        return ordered;
    }

    private static void RemapStateTransitions(
        PlayMakerFSM fsm,
        FsmState copiedState,
        IReadOnlyDictionary<string, FsmState> copiedByOriginalName)
    {
        if (copiedState.Transitions == null)
            return;

        foreach (var transition in copiedState.Transitions)
        {
            if (transition == null || string.IsNullOrEmpty(transition.ToState))
                continue;

            if (copiedByOriginalName.TryGetValue(transition.ToState, out var remappedState))
            {
                // Redirect into the copied branch.
                transition.ToState = remappedState.Name;
                // Both the name and the cached state are set so that the two agree.
                transition.ToFsmState = remappedState;
            }
            else
            {
                // Target lies outside the branch; resolve it to the existing
                // state.
                var targetState = fsm.GetState(transition.ToState);
                // A target that does not exist is left unchanged.
                if (targetState != null)
                {
                    transition.ToFsmState = targetState;
                }
            }
        }
    }

    /// <summary>
    /// Lambda actions copied from the original states are removed from the
    /// copies.
    /// </summary>
    private static void RemoveCopiedLambdas(FsmState copiedState)
    {
        var actions = copiedState.Actions;
        if (actions == null)
            return;

        // Copies never keep a LambdaAction, including ones added to the source state by other
        // edits.
        var hasLambda = Array.Exists(
            actions,
            action => action is LambdaAction);

        if (!hasLambda)
            return;

        copiedState.Actions = Array.FindAll(
            actions,
            action => action is not LambdaAction);

        // The new action array is saved back into the state's serialized action data.
        copiedState.SaveActions();
    }

    // ====================================================================
    // CUSTOM OBJECT REBINDING — ALL ACTIONS ON COPIED STATES
    // ====================================================================

    /// <summary>
    /// Rewrites every action on a copied state:
    ///   - CheckIfCrestEquipped.Crest        -> the custom ToolCrest, or null
    ///                                          when a source-crest predicate
    ///                                          is given and the current crest
    ///                                          neither matches it nor is the
    ///                                          custom ToolCrest already
    ///   - every FsmGameObject, FsmOwnerDefault (SpecifyGameObject) and
    ///     FsmGameObject[] field whose variable name is in the remap is
    ///     replaced by the remapped variable
    /// </summary>
    private static void RebindStateActions(
        FsmState copiedState,
        IReadOnlyDictionary<string, FsmGameObject> variableRemap,
        ToolCrest customToolCrest,
        Predicate<ToolCrest>? isSourceCrest)
    {
        if (copiedState.Actions == null)
            return;

        foreach (var action in copiedState.Actions)
        {
            if (action == null)
                continue;

            if (action is CheckIfCrestEquipped checkIfCrestEquipped &&
                customToolCrest != null)
            {
                // Without a predicate, the custom crest is always used. With a predicate, a crest
                // that fails it or is missing becomes null. A copy reused from an earlier call
                // already holds the custom crest and keeps it.
                var shouldRebindCrest =
                    isSourceCrest == null ||
                    (checkIfCrestEquipped.Crest?.Value is ToolCrest currentCrest &&
                     (currentCrest == customToolCrest || isSourceCrest(currentCrest)));

                // A new FsmObject is assigned instead of setting Value, so an instance shared with
                // another action would not be changed.
                checkIfCrestEquipped.Crest = new FsmObject
                {
                    Value = shouldRebindCrest ? customToolCrest : null
                };
            }

            // Generically rewrite every variable reference in the action,
            // including embedded FsmOwnerDefault objects.
            RebindObjectFields(action, variableRemap);
        }
    }

    private static void RebindObjectFields(
        object target,
        IReadOnlyDictionary<string, FsmGameObject> variableRemap)
    {
        // DeclaredOnly, together with walking the base types, reaches private fields of base
        // classes. The walk stops at FsmStateAction, so that class's own fields are never touched.
        for (var type = target.GetType();
             type != null && type != typeof(object) && type != typeof(FsmStateAction);
             type = type.BaseType!)
        {
            foreach (var field in type.GetFields(InstanceFieldFlags | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(target);
                if (value == null)
                    continue;

                if (value is FsmGameObject fsmGameObject)
                {
                    // Only named variables can match. Values set inline have no name and keep
                    // their object.
                    if (!string.IsNullOrEmpty(fsmGameObject.Name) &&
                        variableRemap.TryGetValue(fsmGameObject.Name, out var remappedVariable))
                    {
                        field.SetValue(target, remappedVariable);
                    }

                    continue;
                }

                if (value is FsmOwnerDefault ownerDefault)
                {
                    if (ownerDefault.OwnerOption == OwnerDefaultOption.SpecifyGameObject &&
                        ownerDefault.GameObject != null &&
                        !string.IsNullOrEmpty(ownerDefault.GameObject.Name) &&
                        variableRemap.TryGetValue(
                            ownerDefault.GameObject.Name,
                            out var remappedVariable))
                    {
                        // A new FsmOwnerDefault is assigned instead of editing the existing one,
                        // so an instance shared with another action would not be changed.
                        var replacement = new FsmOwnerDefault
                        {
                            OwnerOption = OwnerDefaultOption.SpecifyGameObject,
                            GameObject = remappedVariable
                        };

                        field.SetValue(target, replacement);
                    }

                    continue;
                }

                if (value is FsmGameObject[] gameObjectArray)
                {
                    for (var i = 0; i < gameObjectArray.Length; i++)
                    {
                        var item = gameObjectArray[i];
                        if (item != null &&
                            !string.IsNullOrEmpty(item.Name) &&
                            variableRemap.TryGetValue(item.Name, out var remappedVariable))
                        {
                            gameObjectArray[i] = remappedVariable;
                        }
                    }
                }
            }
        }
    }
}
