/*
 * Tests how a composed crest's bind behaves for each bind outcome, and how the Reaper outcome
 * flings silk orbs when hits land. Each test builds a scene with Scene.Compose and picks an
 * outcome through the composer. It then fires the Bind FSM through the Bind helper and checks the
 * FSM variables, hero state and global counters that the bind leaves behind. The Reaper tests use
 * Hit and Enemy: Enemy makes a fresh target, and Hit records every Rigidbody2D before the damage
 * so that only newly spawned orbs are measured. Tests that change global settings or shared plugin
 * objects put them back before they return.
 */
using System.Collections.Generic;
using System.Linq;
using CrestComposition;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using VoidCrest;
using Xunit;

namespace CrestComposition.Tests;

public class BindOutcomeTests
{
    /// <summary>
    /// Sends BIND to the Bind FSM and then reads the variables of that same FSM, so callers see
    /// whatever the event's handling has written by the time SendEvent returns.
    /// </summary>
    private static FsmVariables Bind(Composed s)
    {
        s.Fsm("Bind").SendEvent("BIND");
        return s.Fsm("Bind").FsmVariables;
    }

    [Fact]
    public void J8_WarriorOutcomeRageBinds()
    {
        Composed s = Scene.Compose("J8");
        // Assert.Equal compares order, so the outcome list must hold the seven vanilla crests in
        // this order with Void after them.
        Assert.Equal(["Hunter", "Warrior", "Reaper", "Wanderer", "Witch", "Toolmaster", "Spell", "Void"],
            s.Composer.BindOutcome.GetAvailableOutcomes());

        // The Warrior outcome is expected to heal nothing at bind time and use a Bind Time of 0.2.
        // Instead it starts rage mode with a RageHealTimeLeft of 12 and raises the
        // WarriorRageStarted event.
        s.Composer.SetBindOutcome(VanillaCrestType.Warrior);
        FsmVariables bind = Bind(s);

        Assert.Equal(0, bind.FindFsmInt("Heal Amount").Value);
        Assert.Equal(0.2f, bind.FindFsmFloat("Bind Time").Value);
        Assert.True(bind.FindFsmBool("Is Warrior Equipped").Value);
        Assert.False(bind.FindFsmGameObject("Warrior_Bind_antic_silk").Value.activeSelf);
        Assert.True(s.Hero.WarriorState.IsInRageMode);
        Assert.Equal(12f, s.Hero.WarriorState.RageHealTimeLeft);
        Assert.Contains(EventRegisterEvents.WarriorRageStarted, EventRegister.SentEvents);
    }

    [Fact]
    public void EachOutcomeWritesItsOwnBindValues()
    {
        Composed s = Scene.Compose("Bind values");
        // Warrior is bound first, so each later outcome must overwrite values that Warrior already
        // wrote into the same Bind FSM.
        s.Composer.SetBindOutcome(VanillaCrestType.Warrior);
        Bind(s);

        s.Composer.SetBindOutcome(VanillaCrestType.Witch);
        FsmVariables bind = Bind(s);
        Assert.Equal(3, bind.FindFsmInt("Heal Amount").Value);
        Assert.True(bind.FindFsmBool("Is Witch Equipped").Value);
        Assert.False(bind.FindFsmGameObject("Witch Bind").Value.activeSelf);

        s.Composer.SetBindOutcome(VanillaCrestType.Spell);
        bind = Bind(s);
        Assert.True(bind.FindFsmBool("Is Shaman Equipped").Value);
        // Spell sets the air charge animation name and, unlike Warrior and Witch, leaves its antic
        // object active.
        Assert.Equal("BindCharge Air", bind.FindFsmString("Air BindCharge Anim").Value);
        Assert.True(bind.FindFsmGameObject("Shaman_Bind_antic_silk").Value.activeSelf);

        // MultibindTool is global state, and the finally block unequips it again so later tests
        // don't start with it on. While it is equipped, a Hunter bind expects Heal Amount 2, Bind
        // Amount 2 and Bind Time 0.8.
        GlobalSettings.Gameplay.MultibindTool.IsEquipped = true;
        try
        {
            s.Composer.SetBindOutcome(VanillaCrestType.Hunter);
            bind = Bind(s);
            Assert.Equal(2, bind.FindFsmInt("Heal Amount").Value);
            Assert.Equal(2, bind.FindFsmInt("Bind Amount").Value);
            Assert.Equal(0.8f, bind.FindFsmFloat("Bind Time").Value);
        }
        finally
        {
            GlobalSettings.Gameplay.MultibindTool.IsEquipped = false;
        }
    }

    [Fact]
    public void ToolmasterOutcomeQuickCraftsOnlyWithUpHeld()
    {
        Composed s = Scene.Compose("Quick craft");
        int quickCrafts = 0;
        // AddMethod attaches a callback to Quick Craft Start, so quickCrafts counts how many times
        // the FSM enters that state.
        s.Fsm("Bind").GetState("Quick Craft Start").AddMethod(() => quickCrafts++);
        s.Composer.SetBindOutcome(VanillaCrestType.Toolmaster);
        PlayerData.instance.ToolsToReplenish = 1;

        // The first bind runs with Was Up Pressed unset and must not reach Quick Craft Start.
        // After the bool is set, the second bind must pass through it exactly once.
        Bind(s);
        Assert.Equal(0, quickCrafts);

        s.Fsm("Bind").GetBoolVariable("Was Up Pressed").Value = true;
        Bind(s);
        Assert.Equal(1, quickCrafts);
    }

    [Fact]
    public void UnknownOutcomeIdsFallBackToHunter()
    {
        Composed s = Scene.Compose("Outcome parse");

        // Both a numeric id and an unknown name are tried. Switching to Witch first means that
        // reading Hunter afterwards shows the fallback happened, rather than an earlier value
        // surviving.
        foreach (string id in new[] { "99", "Nowhere" })
        {
            s.Composer.SetBindOutcome(VanillaCrestType.Witch);
            s.Composer.SetBindOutcome(id);
            Assert.Equal("Hunter", s.Composer.BindOutcome.ActiveOutcomeId);
            Assert.Contains($"Warning: [CrestComposition] Bind outcome '{id}' is not available; using Hunter.", s.Log);
        }
        // A known id string resolves to the matching VanillaCrestType.
        s.Composer.SetBindOutcome("Spell");
        Assert.Equal(VanillaCrestType.Spell, s.Composer.BindOutcome.ActiveOutcome);
    }

    [Fact]
    public void J9_VoidOutcomeBorrowsTheVoidCrestsBind()
    {
        Composed s = Scene.Compose("J9");
        // Selecting Void gives the composed ToolCrest a custom action and copies the Void crest's
        // button combo onto it.
        s.Composer.SetBindOutcome("Void");
        Assert.Equal("Void", s.Composer.BindOutcome.ActiveOutcomeId);
        Assert.True(s.Crest.ToolCrest.hasCustomAction);
        Assert.Equal(VoidCrestPlugin.Crest.ToolCrest.customButtonCombo, s.Crest.ToolCrest.customButtonCombo);

        int specialBinds = VoidCrestPlugin.SpecialBindCount;
        // With Down held, the bind takes the special branch: the FSM sits in J9 Void Special, the
        // special-bind count rises by one and focus is on. After one StandInPlayerLoop.Step, the
        // FSM is back in Idle and focus is off.
        s.Hero.inputHandler.inputActions.Down.IsPressed = true;
        Bind(s);
        Assert.Equal("J9 Void Special", s.Fsm("Bind").ActiveStateName);
        Assert.Equal(specialBinds + 1, VoidCrestPlugin.SpecialBindCount);
        Assert.True(VoidFocus.IsFocusEnabled());
        StandInPlayerLoop.Step();
        Assert.Equal("Idle", s.Fsm("Bind").ActiveStateName);
        Assert.False(VoidFocus.IsFocusEnabled());

        int voidBinds = VoidCrestPlugin.BindEventCount;
        // Releasing Down gives the ordinary Void bind, with a Bind Time of 0.5 and one more bind
        // event.
        s.Hero.inputHandler.inputActions.Down.IsPressed = false;
        Assert.Equal(0.5f, Bind(s).FindFsmFloat("Bind Time").Value);
        Assert.Equal(voidBinds + 1, VoidCrestPlugin.BindEventCount);

        // Switching away from Void hides the Void crest's HUD frame and removes the custom action.
        // The last line shows that frame again because VoidCrestPlugin.Crest is static and shared
        // with other tests.
        s.Composer.SetBindOutcome(VanillaCrestType.Hunter);
        Assert.False(VoidCrestPlugin.Crest.HudFrameRoot.activeSelf);
        Assert.False(s.Crest.ToolCrest.hasCustomAction);
        VoidCrestPlugin.Crest.HudFrameRoot.SetActive(true);
    }

    /// <summary>Hits the enemy and returns the directions, in degrees, of the orbs it flung.</summary>
    private static List<float> Hit(HealthManager enemy, HitInstance hit)
    {
        // The existing bodies are recorded before the damage, so only objects created during
        // TakeDamage are counted, and the ReaperBundlePrefab object is filtered out. Each angle is
        // the velocity direction in degrees, moved into the range 0 to 360. For example, (0, -1)
        // gives -90, plus 360 is 270; (1, 0) gives 0, plus 360 is 360, and 360 % 360 is 0.
        var before = new HashSet<Rigidbody2D>(Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None));
        enemy.TakeDamage(hit);
        List<float> angles = Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None)
            .Where(orb => !before.Contains(orb) && orb.gameObject != GlobalSettings.Gameplay.ReaperBundlePrefab)
            .Select(orb => (Mathf.Atan2(orb.linearVelocity.y, orb.linearVelocity.x) * Mathf.Rad2Deg + 360f) % 360f)
            .ToList();
        return angles;
    }

    private static HealthManager Enemy()
    {
        // An hp of 20 is more than NailHit's 5 damage, so one hit leaves the enemy alive.
        HealthManager enemy = new GameObject("Enemy").AddComponent<HealthManager>();
        enemy.hp = 20;
        return enemy;
    }

    /// <summary>
    /// A shared nail hit aimed at 0 degrees. The tests derive variants with with expressions, which
    /// produce a changed copy and leave this value as it is.
    /// </summary>
    private static readonly HitInstance NailHit = new() { AttackType = AttackTypes.Nail, DamageDealt = 5, Direction = 0f };

    [Fact]
    public void J11_ReaperModeHitsFlingSilkOrbs()
    {
        Composed s = Scene.Compose("J11");
        s.Composer.SetBindOutcome(VanillaCrestType.Reaper);
        Bind(s);
        Assert.True(s.Hero.ReaperState.IsInReaperMode);
        List<float> angles = Hit(Enemy(), NailHit);

        // The number of new orbs must equal the hero's reaper payout. Every orb must fly inside
        // the arc that wraps through 0 degrees, from 315 round to 55.
        Assert.Equal(s.Hero.GetReaperPayout(), angles.Count);
        Assert.All(angles, angle => Assert.True(angle >= 315f || angle <= 55f, $"angle {angle}"));
        Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Reap Hit Effect(Clone)");
    }

    [Fact]
    public void ReaperOrbsFollowTheEnemyAndTheHit()
    {
        Composed s = Scene.Compose("Reaper rules");
        s.Composer.SetBindOutcome(VanillaCrestType.Reaper);
        Bind(s);
        // Orbs builds a fresh enemy for each case, applies one change, hits it and returns how
        // many orbs appeared.
        int Orbs(System.Action<HealthManager> setup, HitInstance hit)
        {
            HealthManager enemy = Enemy();
            setup(enemy);
            return Hit(enemy, hit).Count;
        }

        // Bosses, Tinker enemies, DoNotGiveSilk enemies and the None bundle tier give no orbs,
        // while the Reduced tier gives one.
        Assert.Equal(0, Orbs(enemy => enemy.enemyType = HealthManager.EnemyTypes.Boss, NailHit));
        Assert.Equal(0, Orbs(enemy => enemy.enemyType = HealthManager.EnemyTypes.Tinker, NailHit));
        Assert.Equal(0, Orbs(enemy => enemy.DoNotGiveSilk = true, NailHit));
        Assert.Equal(0, Orbs(enemy => enemy.reaperBundles = HealthManager.ReaperBundleTiers.None, NailHit));
        Assert.Equal(1, Orbs(enemy => enemy.reaperBundles = HealthManager.ReaperBundleTiers.Reduced, NailHit));
        // On the hit side, zero damage, a Spell attack type or no silk generation each give no
        // orbs. A Generic hit tagged as a nail hit still gives two.
        Assert.Equal(0, Orbs(_ => { }, NailHit with { DamageDealt = 0 }));
        Assert.Equal(0, Orbs(_ => { }, NailHit with { AttackType = AttackTypes.Spell }));
        Assert.Equal(0, Orbs(_ => { }, NailHit with { SilkGeneration = HitSilkGeneration.None }));
        Assert.Equal(2, Orbs(_ => { }, NailHit with { AttackType = AttackTypes.Generic, IsNailTag = true }));

        // An aim object straight above sends the orbs into 45 to 135 degrees, and
        // flingSilkOrbsDown sends them into 225 to 315. A hit Direction of 180 turns them into 125
        // to 225.
        HealthManager aimed = Enemy();
        aimed.flingSilkOrbsAimObject = new GameObject("Aim");
        aimed.flingSilkOrbsAimObject.transform.position = new Vector3(0f, 5f, 0f);
        Assert.All(Hit(aimed, NailHit), angle => Assert.InRange(angle, 45f, 135f));
        HealthManager down = Enemy();
        down.flingSilkOrbsDown = true;
        Assert.All(Hit(down, NailHit), angle => Assert.InRange(angle, 225f, 315f));
        Assert.All(Hit(Enemy(), NailHit with { Direction = 180f }), angle => Assert.InRange(angle, 125f, 225f));
    }
}
