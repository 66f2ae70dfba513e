/*
 * These tests check that assigning one attack slot of a composed crest from a named source
 * installs that source's slash objects, config values and animation clips on the hero, while the
 * source's vanilla objects stay inactive. Each test builds a fresh scene with Scene.Compose,
 * giving a label and optional crest types. It then calls a Composer setter and drives the hero, an
 * Fsm event or StandInPlayerLoop.Step, reading results from Slots, Config, CloneNamed and Log.
 * Clone names in the asserts join the source and the vanilla object name with an underscore, as in
 * "Warrior_RageSlash".
 */
using CrestComposition;
using GlobalEnums;
using UnityEngine;
using Xunit;

namespace CrestComposition.Tests;

public class AttackSlotTests
{
    [Fact]
    public void J3_SwapsTheNeutralAttack()
    {
        Composed s = Scene.Compose("J3");

        s.Composer.SetNeutralAttack(VanillaCrestType.Warrior);

        HeroControllerConfig warrior = s.Vanilla(VanillaCrestType.Warrior);
        Assert.Equal("Warrior_Slash", s.Slots.NormalSlashObject.name);
        Assert.Equal("Warrior_AltSlash", s.Slots.AlternateSlashObject.name);
        Assert.Equal("Warrior_WallSlash", s.Slots.WallSlashObject.name);
        Assert.Equal("Warrior_TauntSlash", s.Slots.TauntSlash.name);
        Assert.Equal("Warrior_ChargeSlash", s.Slots.ChargeSlash.name);
        // Warrior's rage variant is a clone that is active, while a clone from another source,
        // Hunter_Slash, exists but stays inactive.
        Assert.True(s.CloneNamed("Warrior_RageSlash").activeSelf);
        Assert.False(s.CloneNamed("Hunter_Slash").activeSelf);
        Assert.Equal(warrior.AttackDuration, s.Config.AttackDuration);
        Assert.Equal(warrior.chargeSlashChain, s.Config.chargeSlashChain);
        Assert.Equal(warrior.wallSlashSlowdown, s.Config.wallSlashSlowdown);
        // Assert.Same requires the very same clip instance as Warrior's library, not an equal
        // copy.
        Assert.Same(warrior.heroAnimOverrideLib.GetClipByName("Taunt"), s.Config.heroAnimOverrideLib.GetClipByName("Taunt"));
        Assert.Same(s.Config, s.Hero.crestConfig);
    }

    [Fact]
    public void J4_SwapsTheUpAttack()
    {
        Composed s = Scene.Compose("J4");

        s.Composer.SetUpAttack(VanillaCrestType.Warrior);
        Assert.Equal("Warrior_UpSlash", s.Slots.UpSlashObject.name);
        Assert.Equal("Warrior_AltUpSlash", s.Slots.AltUpSlashObject.name);
        Assert.True(s.CloneNamed("Warrior_RageUpSlash").activeSelf);
        Assert.Same(s.Vanilla(VanillaCrestType.Warrior).heroAnimOverrideLib.GetClipByName("UpSlash"),
            s.Config.heroAnimOverrideLib.GetClipByName("UpSlash"));

        // The up attack can also be set by string id. Switching away from Warrior must deactivate
        // Warrior's rage up-slash clone.
        s.Composer.SetUpAttack("Needle");
        Assert.Equal("Needle_UpSlash", s.Slots.UpSlashObject.name);
        Assert.False(s.CloneNamed("Warrior_RageUpSlash").activeSelf);
    }

    [Fact]
    public void J5_SwapsTheDownAttack()
    {
        Composed s = Scene.Compose("J5");

        s.Composer.SetDownAttack(VanillaCrestType.Toolmaster);
        HeroControllerConfig toolmaster = s.Vanilla(VanillaCrestType.Toolmaster);
        Assert.Equal(HeroControllerConfig.DownSlashTypes.DownSpike, s.Config.downSlashType);
        Assert.Equal(toolmaster.downspikeTime, s.Config.downspikeTime);
        // The expected velocity uses downspikeSpeed on both axes, negated. For example, a speed of
        // 20 gives (-20, -20).
        Assert.Equal(new Vector2(-toolmaster.downspikeSpeed, -toolmaster.downspikeSpeed), s.Config.downspikeVelocity);
        Assert.Equal("Toolmaster_DownSpike", s.Slots.DownSlashObject.name);

        s.Composer.SetDownAttack(VanillaCrestType.Reaper);
        Assert.Equal(HeroControllerConfig.DownSlashTypes.Slash, s.Config.downSlashType);
        Assert.Equal("Reaper_DownSlashAlt", s.Slots.AltDownSlashObject.name);

        s.Composer.SetDownAttack(VanillaCrestType.Witch);
        // Witch's down attack gives the Custom type. After a downward attack, the Witch clone and
        // its followup clone are active, while the vanilla Witch object is not.
        Assert.Equal(HeroControllerConfig.DownSlashTypes.Custom, s.Config.downSlashType);
        s.Hero.Attack(AttackDirection.downward);
        GameObject followup = s.CloneNamed("Witch_Followup Slash");
        Assert.True(s.CloneNamed("Witch_DownSlash").activeSelf);
        Assert.True(followup.activeSelf);
        Assert.False(VanillaCrestCatalog.FindVanillaConfigGroup(s.Hero, VanillaCrestType.Witch).DownSlashObject.activeSelf);
        Assert.Same(s.Vanilla(VanillaCrestType.Witch).heroAnimOverrideLib.GetClipByName("Followup Slash"),
            s.Config.heroAnimOverrideLib.GetClipByName("Followup Slash"));

        // A CANCEL event on the crest_attacks Fsm must deactivate the followup clone.
        s.Fsm("crest_attacks").SendEvent("CANCEL");
        Assert.False(followup.activeSelf);
    }

    [Fact]
    public void J6_SwapsTheDashAttack()
    {
        Composed s = Scene.Compose("J6");

        s.Composer.SetDashAttack(VanillaCrestType.Witch);
        Assert.Equal("Witch_DashStab", s.Slots.DashStab.name);
        Assert.Equal("Witch_DashStabAlt", s.Slots.DashStabAlt.name);
        Assert.Equal(2, s.Config.dashStabSteps);
        Assert.Equal(s.Vanilla(VanillaCrestType.Witch).DashStabTime, s.Config.DashStabTime);

        // The dash attack is triggered through the Sprint Fsm. The Stab child must activate on the
        // clone only, and the Fsm's Attack Steps must take Witch's step count of 2.
        s.Fsm("Sprint").SendEvent("DASH ATTACK");

        Assert.True(s.Slots.DashStab.transform.Find("Stab").gameObject.activeSelf);
        Assert.False(VanillaCrestCatalog.FindVanillaConfigGroup(s.Hero, VanillaCrestType.Witch).DashStab.transform.Find("Stab").gameObject.activeSelf);
        Assert.Equal(2, s.Fsm("Sprint").FsmVariables.FindFsmInt("Attack Steps").Value);
    }

    [Fact]
    public void NeedleforgeDashStepsPickTheirChildAndSound()
    {
        Composed s = Scene.Compose("Needle dash");

        s.Composer.SetDashAttack("Needle");
        s.Fsm("Sprint").SendEvent("DASH ATTACK");

        GameObject step = s.Slots.DashStab.transform.Find("Step 1").gameObject;
        Assert.Equal("Needle_DashStab", s.Slots.DashStab.name);
        Assert.True(step.activeSelf);
        // The step child's AudioSource must have been handed Scene.NeedleDashSound. The stub's
        // lastPlayed records exactly that argument.
        Assert.Same(Scene.NeedleDashSound, step.GetComponent<AudioSource>().lastPlayed);

        // After switching the same slot to Toolmaster, the dash object has a Stab child again
        // instead of Needle's Step 1.
        s.Composer.SetDashAttack(VanillaCrestType.Toolmaster);
        s.Fsm("Sprint").SendEvent("DASH ATTACK");
        Assert.True(s.Slots.DashStab.transform.Find("Stab").gameObject.activeSelf);
    }

    [Fact]
    public void AnUnknownDashIdAfterAwakeIsRefused()
    {
        Composed s = Scene.Compose("Dash refused");
        s.Composer.SetDashAttack(VanillaCrestType.Reaper);

        // An unknown id is refused: Reaper stays the active dash, the slot keeps Reaper's clone,
        // and the log holds the exact warning text.
        s.Composer.SetDashAttack("Nowhere");

        Assert.Equal("Reaper", s.Composer.DashAttacks.ActiveDashAttack);
        Assert.Equal("Reaper_DashStab", s.Slots.DashStab.name);
        Assert.Contains("Warning: [CrestComposition] Dash source 'Nowhere' is not available; keeping 'Reaper'.", s.Log);
    }

    [Fact]
    public void J7_ChargedSlashDispatchesToTheNeutralSource()
    {
        Composed s = Scene.Compose("J7", VanillaCrestType.Warrior);

        // NAIL ART must activate the Warrior clone rather than the hero's own Charge Slash Warrior
        // under Attacks, and the composer's self check must report success.
        s.Fsm("Nail Arts").SendEvent("NAIL ART");
        Assert.True(s.CloneNamed("Warrior_ChargeSlash").activeSelf);
        Assert.False(s.Hero.transform.Find("Attacks/Charge Slash Warrior").gameObject.activeSelf);
        Assert.True(s.Composer.NeutralAttacks.LastSelfCheckPassed);

        s.Composer.SetNeutralAttack("Needle");
        s.Fsm("Nail Arts").SendEvent("NAIL ART");
        Assert.Equal("Needle_ChargeSlash", s.Slots.ChargeSlash.name);
        Assert.True(s.Slots.ChargeSlash.activeSelf);
    }

    [Fact]
    public void J10_AttackTimeHooks()
    {
        Composed s = Scene.Compose("J10", VanillaCrestType.Warrior, VanillaCrestType.Reaper);

        // With Warrior then Reaper passed to Compose, an upward attack takes Reaper's
        // AttackDuration and a normal attack takes Warrior's.
        s.Hero.Attack(AttackDirection.upward);
        Assert.Equal(s.Vanilla(VanillaCrestType.Reaper).AttackDuration, s.Hero.attackDuration);
        s.Hero.Attack(AttackDirection.normal);
        Assert.Equal(s.Vanilla(VanillaCrestType.Warrior).AttackDuration, s.Hero.attackDuration);

        s.Hero.warriorState.IsInRageMode = true;
        // Rage mode is honored after UpdateConfig, which swaps normalSlash to the Warrior rage
        // clone.
        s.Hero.UpdateConfig();
        Assert.Equal("Warrior_RageSlash", s.Hero.normalSlash.name);

        s.Composer.SetBindOutcome(VanillaCrestType.Wanderer);
        // With the Wanderer bind outcome, silk 8 is not lucky and silk 9 is, so the boundary lies
        // between those two values.
        s.Hero.playerData.silk = 8;
        Assert.False(s.Hero.IsWandererLucky);
        s.Hero.playerData.silk = 9;
        Assert.True(s.Hero.IsWandererLucky);

        s.Composer.SetDashAttack(VanillaCrestType.Wanderer);
        // A positive combo window timer makes the next normal attack use the Wanderer combo slash
        // clone. normalSlash.slashCount must then stay unchanged.
        s.Hero.wandererDashComboWindowTimer = 0.5f;
        int slashes = s.Hero.normalSlash.slashCount;
        s.Hero.Attack(AttackDirection.normal);
        Assert.True(s.CloneNamed("Wanderer_Wanderer Combo Slash").activeSelf);
        Assert.Equal(slashes, s.Hero.normalSlash.slashCount);
    }

    [Fact]
    public void J12_BorrowedAttacksCarryTheirEffects()
    {
        Composed s = Scene.Compose("J12");
        s.Composer.SetNeutralAttack("Needle");

        s.Hero.Attack(AttackDirection.normal);
        // One frame after the attack, the slot object carries Needle's colors: red on the
        // tk2dSprite and green on the SpriteRenderer.
        StandInPlayerLoop.Step();
        Assert.Equal(Color.red, s.Slots.NormalSlashObject.GetComponent<tk2dSprite>().color);
        Assert.Equal(Color.green, s.Slots.NormalSlashObject.GetComponent<SpriteRenderer>().color);

        s.Slots.ChargeSlash.SetActive(true);
        // Twelve frames with the charge slash active let it run its steps and deactivate itself.
        for (int frame = 0; frame < 12; frame++)
        {
            StandInPlayerLoop.Step();
        }
        Transform charge = s.Slots.ChargeSlash.transform;
        Assert.Equal(1, charge.GetChild(0).GetComponent<NailSlash>().slashCount);
        Assert.Equal(1, charge.GetChild(1).GetComponent<NailSlash>().slashCount);
        Assert.Equal(Color.blue, charge.GetChild(0).GetComponent<tk2dSprite>().color);
        Assert.False(s.Slots.ChargeSlash.activeSelf);
        // Each cloned step counts one slash, while step 0 in Needle's own moveset stays at 0, so
        // the borrowed source object is never driven.
        Assert.Equal(0, Scene.Needle.Moveset.ChargedSlash.Steps[0].GameObject.GetComponent<NailSlash>().slashCount);
    }
}
