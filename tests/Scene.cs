using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CrestComposition;
using Needleforge;
using Needleforge.Attacks;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;
using Xunit;

// The composer registry and the Harmony patches are process-wide: every test runs in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrestComposition.Tests;

/// <summary>A composed crest on a fresh stand-in hero, with what its composer logged.</summary>
internal sealed record Composed(CrestMovesetComposer Composer, CrestData Crest, HeroController Hero, List<string> Log)
{
    public HeroController.ConfigGroup Slots => Crest.Moveset.ConfigGroup;
    public HeroConfigNeedleforge Config => Crest.Moveset.HeroConfig;
    public PlayMakerFSM Fsm(string name) => Hero.gameObject.GetFsmPreprocessed(name);
    public HeroControllerConfig Vanilla(VanillaCrestType type) => VanillaCrestCatalog.FindVanillaConfigGroup(Hero, type).Config;
    public GameObject CloneNamed(string name) => Slots.ActiveRoot.transform.Find(name).gameObject;
}

internal static class Scene
{
    public static readonly CrestData Needle;
    public static readonly AudioClip NeedleDashSound = new() { name = "Needle Dash" };

    /// <summary>The host loads Needleforge, the Void crest mod and one crest with attacks of its own.</summary>
    static Scene()
    {
        new GameObject("Needleforge").AddComponent<NeedleforgePlugin>();
        new GameObject("Void Crest").AddComponent<VoidCrest.VoidCrestPlugin>();
        Needle = NeedleforgePlugin.AddCrest("Needle");
        var clips = new GameObject("Needle Anim").AddComponent<tk2dSpriteAnimation>();
        clips.clips = [new("Slash"), new("Dash Attack")];
        Needle.Moveset.HeroConfig.heroAnimOverrideLib = clips;
        Needle.Moveset.Slash = new AttackBase { Color = Color.red };
        Needle.Moveset.DashSlash = new DashAttack
        {
            Steps = [new() { AnimLibrary = clips, AnimName = "Dash Attack", Sound = NeedleDashSound }],
        };
        Needle.Moveset.ChargedSlash = new ChargedAttack { Steps = [new() { Color = Color.blue }, new()] };
        Needle.Moveset.RootTint = Color.green;
    }

    /// <summary>
    /// Composes a new crest, lets the hero wake (before which <paramref name="beforeHero"/> runs)
    /// and start, and equips the crest.
    /// </summary>
    public static Composed Compose(
        string name,
        VanillaCrestType neutral = VanillaCrestType.Hunter,
        VanillaCrestType up = VanillaCrestType.Hunter,
        VanillaCrestType down = VanillaCrestType.Hunter,
        Action<CrestMovesetComposer> beforeHero = null)
    {
        if (HeroController.instance != null)
        {
            UnityEngine.Object.Destroy(HeroController.instance.gameObject);
        }
        var log = new List<string>();
        var logger = new ManualLogSource(name);
        logger.LogEvent += (_, e) => log.Add($"{e.Level}: {e.Data}");
        CrestData crest = NeedleforgePlugin.AddCrest(name);
        var composer = new CrestMovesetComposer(crest, neutral, up, down, logger);
        beforeHero?.Invoke(composer);
        HeroController hero = HeroFactory.CreateHero();
        StandInPlayerLoop.Step();
        PlayerData.instance.CurrentCrestID = name;
        hero.crestConfig = crest.Moveset.HeroConfig;
        hero.UpdateConfig();
        return new Composed(composer, crest, hero, log);
    }
}
