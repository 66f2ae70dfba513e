/*
 * Tests copying a branch of states inside a PlayMaker FSM, and the self-check that looks for
 * vanilla references left in copied states or cloned attacks. FsmBranchCopier.CopyBranch copies
 * from an entry state under a name prefix and stops at the given stop states. It also remaps
 * FsmGameObject variables by name and retargets crest checks. FsmBranchSelfCheck.Verify then walks
 * the states and clones, comparing them with the vanilla attack roots and the composed ToolCrest,
 * and the Verify helper returns its pass flag together with every logged line.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CrestComposition;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using Silksong.FsmUtil.Actions;
using UnityEngine;
using Xunit;

namespace CrestComposition.Tests;

public class FsmBranchTests
{
    /// <summary>
    /// Copying stops at these states, and transitions that reach them keep pointing at the original
    /// states.
    /// </summary>
    private static readonly string[] StopStates = ["Regain Control Normal"];

    private static (bool Passed, List<string> Log) Verify(Composed s, IReadOnlyList<FsmState> states, params GameObject[] clones)
    {
        // Log lines are captured through the ManualLogSource event so the tests can match exact
        // messages.
        var log = new List<string>();
        var logger = new ManualLogSource("Self-check");
        logger.LogEvent += (_, e) => log.Add(e.Data.ToString());
        bool passed = FsmBranchSelfCheck.Verify(s.Crest.name, states, clones,
            VanillaCrestCatalog.GetAllVanillaAttackRoots(s.Hero), s.Crest.ToolCrest, logger);
        return (passed, log);
    }

    [Fact]
    public void J14_CopiesABranchAndChecksIt()
    {
        Composed s = Scene.Compose("J14");
        PlayMakerFSM sprint = s.Fsm("Sprint");
        // The lambda added to the original lets the test check that copies drop LambdaAction
        // steps. The stab variable holds the Warrior dash stab clone and is passed as the remap
        // for the vanilla variable named Dash Stab.
        sprint.GetState("Set Attack Multiple").AddMethod(() => { });
        FsmGameObject stab = sprint.GetGameObjectVariable("J14 Dash Stab");
        stab.Value = s.CloneNamed("Warrior_DashStab");

        CopiedFsmBranch copy = FsmBranchCopier.CopyBranch(sprint, "Warrior Dash", "T", StopStates,
            new Dictionary<string, FsmGameObject> { ["Dash Stab"] = stab }, s.Crest.ToolCrest);

        // Copied states carry the T prefix. FINISHED on the copied entry leads to the copied next
        // state and CANCEL leads to the original stop state, while the original Warrior Dash still
        // leads to the original next state.
        Assert.Equal(["T Warrior Dash", "T Set Attack Multiple", "T Attack Dash Start"], copy.CopiedStates.Select(state => state.Name));
        Assert.Same(copy.StateMap["Set Attack Multiple"], copy.EntryState.Transitions.Single(t => t.EventName == "FINISHED").ToFsmState);
        Assert.Equal("Regain Control Normal", copy.EntryState.Transitions.Single(t => t.EventName == "CANCEL").ToState);
        Assert.Equal("Set Attack Multiple", sprint.GetState("Warrior Dash").Transitions.Single(t => t.EventName == "FINISHED").ToState);
        // The copied crest check names the composed crest, and the copied FindChild uses the
        // remapped variable while the original still uses Dash Stab.
        Assert.Same(s.Crest.ToolCrest, ((CheckIfCrestEquipped)copy.EntryState.Actions[0]).Crest.Value);
        FsmStateAction[] findStep = copy.StateMap["Set Attack Multiple"].Actions;
        Assert.DoesNotContain(findStep, action => action is LambdaAction);
        Assert.Same(stab, ((FindChild)findStep[1]).gameObject.GameObject);
        Assert.Equal("Dash Stab", ((FindChild)sprint.GetState("Set Attack Multiple").Actions[1]).gameObject.GameObject.Name);

        // The copy passes the self-check. The originals fail with one message for the vanilla
        // crest check and one for the vanilla variable.
        Assert.True(Verify(s, copy.CopiedStates).Passed);
        (bool passed, List<string> log) = Verify(s, [sprint.GetState("Warrior Dash"), sprint.GetState("Set Attack Multiple")]);
        Assert.False(passed);
        Assert.Contains(log, line => line.EndsWith("(CheckIfCrestEquipped) checks vanilla ToolCrest 'Warrior' instead of 'J14'."));
        Assert.Contains(log, line => line.EndsWith("field 'gameObject.GameObject' still references vanilla FSM variable 'Dash Stab'."));
    }

    [Fact]
    public void CopierStopsAtStopStatesAndReusesItsPrefix()
    {
        Composed s = Scene.Compose("Copier rules");
        PlayMakerFSM sprint = s.Fsm("Sprint");
        var remap = new Dictionary<string, FsmGameObject>();

        // Copying again with the same prefix returns the existing entry and adds no states. When
        // the entry is itself a stop state, it is still copied, but it is the only state copied.
        CopiedFsmBranch first = FsmBranchCopier.CopyBranch(sprint, "Set Attack Multiple", "P", ["Attack Dash Start"], remap, null);
        int stateCount = sprint.FsmStates.Length;
        CopiedFsmBranch again = FsmBranchCopier.CopyBranch(sprint, "Set Attack Multiple", "P", ["Attack Dash Start"], remap, null);
        Assert.Same(first.EntryState, again.EntryState);
        Assert.Equal(stateCount, sprint.FsmStates.Length);
        CopiedFsmBranch stopEntry = FsmBranchCopier.CopyBranch(
            sprint, "Attack Dash Start", "Q", ["Attack Dash Start", "Regain Control Normal"], remap, null);

        Assert.Equal(["P Set Attack Multiple"], first.CopiedStates.Select(state => state.Name));
        // Attack Dash Start is a stop state in this call, so the copy's transition targets the
        // original state.
        Assert.Same(sprint.GetState("Attack Dash Start"), first.EntryState.Transitions[0].ToFsmState);
        Assert.Equal(["Q Attack Dash Start"], stopEntry.CopiedStates.Select(state => state.Name));
        // An entry state that doesn't exist makes CopyBranch return null.
        Assert.Null(FsmBranchCopier.CopyBranch(sprint, "No Such State", "R", StopStates, remap, null));
        // With a predicate, copying a branch again under the same prefix still leaves the entry's
        // crest check on the composed crest.
        System.Predicate<ToolCrest> isWarrior = crest => crest.name == "Warrior";
        FsmBranchCopier.CopyBranch(sprint, "Warrior Dash", "W", StopStates, remap, s.Crest.ToolCrest, isWarrior);
        CopiedFsmBranch recopied = FsmBranchCopier.CopyBranch(sprint, "Warrior Dash", "W", StopStates, remap, s.Crest.ToolCrest, isWarrior);
        Assert.Same(s.Crest.ToolCrest, ((CheckIfCrestEquipped)recopied.EntryState.Actions[0]).Crest.Value);
    }

    [Fact]
    public void SelfCheckReportsEveryVanillaReferenceLeft()
    {
        Composed s = Scene.Compose("Self-check rules");
        PlayMakerFSM sprint = s.Fsm("Sprint");
        GameObject vanillaSlash = VanillaCrestCatalog.FindVanillaConfigGroup(s.Hero, VanillaCrestType.Reaper).NormalSlashObject;
        // Inline wraps a GameObject directly with no named variable, which is why the expected
        // message shows var ''.
        FsmOwnerDefault Inline(GameObject target) => new()
        {
            OwnerOption = OwnerDefaultOption.SpecifyGameObject,
            GameObject = new FsmGameObject { Value = target },
        };
        FsmState audit = sprint.AddState("Audit");
        // Action 0 activates the vanilla Reaper slash, action 1 disables it and action 2 activates
        // the clone. Only action 0 is expected in the report.
        audit.Actions =
        [
            new ActivateGameObject { gameObject = Inline(vanillaSlash) },
            new ActivateGameObject { gameObject = Inline(vanillaSlash), Enabled = false },
            new ActivateGameObject { gameObject = Inline(s.CloneNamed("Reaper_Slash")) },
        ];
        GameObject spellDownSlash = VanillaCrestCatalog.FindVanillaConfigGroup(s.Hero, VanillaCrestType.Spell).DownSlashObject;
        // Instantiate names this copy DownSlash(Clone), and the report says its activateOnSlash
        // targets the vanilla Spell effect. The composer's own Spell_DownSlash clone is expected
        // to produce no report line.
        GameObject strayClone = Object.Instantiate(spellDownSlash, s.Slots.ActiveRoot.transform);

        (bool passed, List<string> log) = Verify(s, [audit], s.CloneNamed("Spell_DownSlash"), strayClone);

        Assert.False(passed);
        // Three lines are expected: a first line, then one per finding, with the action at index 1
        // and the clone at index 2.
        Assert.Equal(3, log.Count);
        Assert.EndsWith("action[0] (ActivateGameObject) field 'gameObject.GameObject' (var '') points to GameObject 'Slash' under vanilla root 'Reaper_Cloak'.", log[1]);
        Assert.Equal("  - Cloned attack 'DownSlash(Clone)' has activateOnSlash[0] pointing to 'Shaman_blade_cast_effect DownSlash' under vanilla root 'Spell_Cloak'.", log[2]);
    }
}
