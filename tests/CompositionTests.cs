/*
 * Tests composing a crest's moveset when the hero wakes. The tests cover slash slots taken from
 * chosen vanilla crests, cloned attack objects, fallbacks for unknown sources, a failing crest not
 * stopping the others, the source catalog and the merged animation override library. Scene.Compose
 * builds the scene, and the optional callbacks run on the composer before the hero wakes, so
 * settings made there apply to the first composition. Harmony patches are removed in finally
 * blocks so they cannot carry over into later tests.
 */
using System.Linq;
using CrestComposition;
using HarmonyLib;
using Needleforge;
using UnityEngine;
using Xunit;

namespace CrestComposition.Tests;

public class CompositionTests
{
    [Fact]
    public void J1_ComposesTheCrestAtHeroAwake()
    {
        // Neutral Warrior, up Reaper and down Witch are composed, with dash left on Hunter. The
        // moveset-initialized event must fire exactly once.
        int initialized = 0;
        Composed s = Scene.Compose("J1", VanillaCrestType.Warrior, VanillaCrestType.Reaper, VanillaCrestType.Witch,
            composer => composer.OnMovesetInitialized += () => initialized++);

        Assert.Equal(1, initialized);
        Assert.Equal("Warrior_Slash", s.Slots.NormalSlashObject.name);
        Assert.Equal("Reaper_UpSlash", s.Slots.UpSlashObject.name);
        Assert.Equal("Witch_DownSlash", s.Slots.DownSlashObject.name);
        Assert.Equal("Hunter_DashStab", s.Slots.DashStab.name);
        // The clone names under the active root are collected to check that none appears twice.
        // Only the Warrior slash clone is active; the Spell slash clone exists but stays off.
        string[] clones = Enumerable.Range(0, s.Slots.ActiveRoot.transform.childCount)
            .Select(i => s.Slots.ActiveRoot.transform.GetChild(i).name).ToArray();
        Assert.Equal(clones.Length, clones.Distinct().Count());
        Assert.Contains("Needle_Slash", clones);
        Assert.Contains("Spell_Shaman_blade_cast_effect DownSlash", clones);
        Assert.True(s.CloneNamed("Warrior_Slash").activeSelf);
        Assert.False(s.CloneNamed("Spell_Slash").activeSelf);
        // The charged, dash and down slash FSM edits must all be set, and the composer's
        // self-check must have passed.
        Assert.NotNull(s.Config.ChargedSlashFsmEdit);
        Assert.NotNull(s.Config.DashSlashFsmEdit);
        Assert.NotNull(s.Config.DownSlashFsmEdit);
        Assert.True(s.Composer.LastSelfCheckPassed);
    }

    [Fact]
    public void AnActivateOnSlashTargetThatIsAlreadyClonedKeepsItsState()
    {
        // The prefix runs before HeroController.Awake, so the Reaper alternate slash already
        // targets the Reaper normal slash when composition starts. The test expects the composer
        // to reuse that same clone as the normal slash and leave it active.
        var harmony = new Harmony("tests.activate-on-slash");
        harmony.Patch(AccessTools.Method(typeof(HeroController), "Awake"),
            prefix: new HarmonyMethod(typeof(CompositionTests), nameof(PointReaperAltSlashAtItsSlash)));
        try
        {
            Composed s = Scene.Compose("Slash targets", VanillaCrestType.Reaper);

            Assert.Same(s.CloneNamed("Reaper_Slash"), s.Slots.NormalSlashObject);
            Assert.True(s.Slots.NormalSlashObject.activeSelf);
        }
        finally
        {
            // UnpatchAll with this id removes only the patches made under this test's Harmony id.
            harmony.UnpatchAll("tests.activate-on-slash");
        }
    }

    /// <summary>
    /// Harmony passes the HeroController being woken in __instance. The private activateOnSlash
    /// field is set through reflection to an array holding only the normal slash.
    /// </summary>
    private static void PointReaperAltSlashAtItsSlash(HeroController __instance)
    {
        HeroController.ConfigGroup reaper = VanillaCrestCatalog.FindVanillaConfigGroup(__instance, VanillaCrestType.Reaper);
        AccessTools.Field(typeof(NailAttackBase), "activateOnSlash").SetValue(
            reaper.AlternateSlashObject.GetComponent<NailSlash>(), new[] { reaper.NormalSlashObject });
    }

    [Fact]
    public void UnknownInitialSourcesFallBackToHunter()
    {
        // 99 and 98 are cast to VanillaCrestType but are not available sources, and the dash id is
        // set before the hero wakes. Each falls back to Hunter and logs its own warning line.
        Composed s = Scene.Compose("Fallbacks", (VanillaCrestType)99, (VanillaCrestType)98,
            beforeHero: composer => composer.SetDashAttack("Nowhere"));

        Assert.Equal("Hunter", s.Composer.NeutralAttacks.ActiveNeutralAttack);
        Assert.Equal("Hunter", s.Composer.UpAttacks.ActiveUpAttack);
        Assert.Equal("Hunter", s.Composer.DashAttacks.ActiveDashAttack);
        Assert.Equal("Hunter_Slash", s.Slots.NormalSlashObject.name);
        Assert.Contains("Warning: [CrestComposition] Neutral-attack source '99' is not available; using Hunter.", s.Log);
        Assert.Contains("Warning: [CrestComposition] Up-attack source '98' is not available; using Hunter.", s.Log);
        Assert.Contains("Warning: [CrestComposition] Dash source 'Nowhere' is not available; using Hunter.", s.Log);
    }

    [Fact]
    public void OneFailingCrestDoesNotStopTheOthers()
    {
        Composed broken = null;
        // The beforeHero callback registers a second crest whose initialized handler throws, and
        // its log lines are captured through LogEvent. The broken crest's log must record the
        // failure while the Reaper crest still composes normally.
        Composed s = Scene.Compose("Survivor", VanillaCrestType.Reaper, beforeHero: _ =>
        {
            var crest = NeedleforgePlugin.AddCrest("Broken");
            var log = new System.Collections.Generic.List<string>();
            var logger = new BepInEx.Logging.ManualLogSource("Broken");
            logger.LogEvent += (_, e) => log.Add(e.Data.ToString());
            var composer = new CrestMovesetComposer(crest, VanillaCrestType.Hunter, VanillaCrestType.Hunter, VanillaCrestType.Hunter, logger);
            composer.OnMovesetInitialized += () => throw new System.InvalidOperationException("boom");
            broken = new Composed(composer, crest, null, log);
        });

        Assert.Contains(broken.Log, line => line.StartsWith("[CrestComposition] Composing 'Broken' failed at hero awake"));
        Assert.Equal("Reaper_Slash", s.Slots.NormalSlashObject.name);
    }

    [Fact]
    public void J2_ListsVanillaThenNeedleforgeSourcesOnce()
    {
        // A Needleforge crest also named Warrior checks de-duplication, and a crest driven by its
        // own composer must not be listed as a source. The value of Scene.Needle is discarded.
        NeedleforgePlugin.AddCrest("Warrior");
        var composed = NeedleforgePlugin.AddCrest("J2 composed");
        new CrestMovesetComposer(composed, VanillaCrestType.Hunter, VanillaCrestType.Hunter, VanillaCrestType.Hunter);
        _ = Scene.Needle;

        string[] ids = AttackSourceCatalog.GetAvailable().Select(source => source.Id).ToArray();

        // The first seven ids are the vanilla crests in a fixed order, Needle and Void come from
        // Needleforge, and Warrior appears only once.
        Assert.Equal(["Hunter", "Warrior", "Reaper", "Wanderer", "Witch", "Toolmaster", "Spell"], ids.Take(7));
        Assert.Contains("Needle", ids);
        Assert.Contains("Void", ids);
        Assert.Single(ids, "Warrior");
        Assert.DoesNotContain("J2 composed", ids);
    }

    [Fact]
    public void J13_OverrideLibraryLayersBaseThenSlotClips()
    {
        // The base list holds Slash, Idle and an unnamed clip. After composition, Warrior's own
        // Slash clip sits in slot 0 instead of the base Slash and the base Idle stays in slot 1. A
        // lookup by name must return that same slot-0 clip.
        var baseSlash = new tk2dSpriteAnimationClip("Slash");
        var baseIdle = new tk2dSpriteAnimationClip("Idle");
        Composed s = Scene.Compose("J13", VanillaCrestType.Warrior, down: VanillaCrestType.Spell,
            beforeHero: composer => composer.SetBaseOverrideClips([baseSlash, baseIdle, new tk2dSpriteAnimationClip("")]));
        tk2dSpriteAnimation library = s.Config.heroAnimOverrideLib;
        Assert.Same(s.Vanilla(VanillaCrestType.Warrior).heroAnimOverrideLib.GetClipByName("Slash"), library.clips[0]);
        Assert.Same(baseIdle, library.clips[1]);
        Assert.Same(library.clips[0], library.GetClipByName("Slash"));

        // Changing the neutral source, bind outcome and base clips rebuilds the library, so it is
        // read again. Base Idle now comes first, Slash comes from Reaper, DownSlash comes from
        // Spell as the down source and BindCharge Air comes from Spell as the bind outcome.
        // Warrior's Rage Bind is gone, and no clip name repeats.
        s.Composer.SetNeutralAttack(VanillaCrestType.Reaper);
        s.Composer.SetBindOutcome(VanillaCrestType.Spell);
        s.Composer.SetBaseOverrideClips([baseIdle]);

        library = s.Config.heroAnimOverrideLib;
        tk2dSpriteAnimation reaper = s.Vanilla(VanillaCrestType.Reaper).heroAnimOverrideLib;
        tk2dSpriteAnimation spell = s.Vanilla(VanillaCrestType.Spell).heroAnimOverrideLib;
        Assert.Same(baseIdle, library.clips[0]);
        Assert.Same(reaper.GetClipByName("Slash"), library.GetClipByName("Slash"));
        Assert.Same(spell.GetClipByName("DownSlash"), library.GetClipByName("DownSlash"));
        Assert.Same(spell.GetClipByName("BindCharge Air"), library.GetClipByName("BindCharge Air"));
        Assert.Null(library.GetClipByName("Rage Bind"));
        Assert.Equal(library.clips.Length, library.clips.Select(clip => clip.name).Distinct().Count());
    }
}
