// Stand-in for the game's hero prefab: the "Hero" object with every vanilla crest's config group,
// attack objects and animation library, the shared attack objects, and the hero's PlayMaker FSMs.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using UnityEngine;

public static class HeroFactory
{
    private static readonly string[] Crests = ["Hunter", "Warrior", "Reaper", "Wanderer", "Witch", "Toolmaster", "Spell"];

    private static readonly string[] CommonClips =
        ["Slash", "SlashAlt", "WallSlash", "Taunt", "Charge Slash", "UpSlash", "UpSlashAlt", "Dash Attack", "Dash Attack Antic", "Idle"];

    private static readonly Dictionary<string, string[]> ExtraClips = new()
    {
        ["Hunter"] = ["DownSpike Antic", "DownSpike"],
        ["Warrior"] = ["DownSlash", "Rage Bind", "Rage Bind Burst"],
        ["Reaper"] = ["DownSlash", "DownSlashAlt"],
        ["Wanderer"] = ["DownSlash", "Wanderer Combo"],
        ["Witch"] = ["DownSlash", "Followup Slash"],
        ["Toolmaster"] = ["DownSpike Antic", "DownSpike"],
        ["Spell"] = ["DownSlash", "Shaman Cast", "BindCharge Ground", "BindCharge Air"],
    };

    // Down-attack children of each crest's root; the first is the primary down slash.
    private static readonly Dictionary<string, string[]> DownChildren = new()
    {
        ["Hunter"] = ["DownSpike"],
        ["Warrior"] = ["DownSlash"],
        ["Reaper"] = ["DownSlash", "DownSlashAlt"],
        ["Wanderer"] = ["DownSlash"],
        ["Witch"] = ["DownSlash", "Followup Slash"],
        ["Toolmaster"] = ["DownSpike"],
        ["Spell"] = ["DownSlash", "Shaman_blade_cast_effect DownSlash"],
    };

    // Attack objects directly under "Attacks", with the crest whose animation library they use.
    private static readonly (string Name, string Crest)[] SharedAttacks =
    [
        ("Charge Slash Warrior", "Warrior"), ("Charge Slash Reaper", "Reaper"), ("Charge Slash Witch", "Witch"),
        ("Charge Slash Shaman", "Spell"), ("Wanderer Combo Slash", "Wanderer"),
    ];

    private static readonly string[] BindEffects =
    [
        "Warrior_Bind_antic_silk", "Bind Silk", "Pt Charge", "Whip_Bind_silk_antic", "Witch Bind",
        "Witch Bind Maggot Cleanse", "Shaman_Bind_antic_silk",
    ];

    private static readonly FieldInfo ActivateOnSlash =
        typeof(NailAttackBase).GetField("activateOnSlash", BindingFlags.Instance | BindingFlags.NonPublic);

    // One ToolCrest per vanilla crest, shared by every hero the factory builds.
    private static readonly IReadOnlyDictionary<string, ToolCrest> VanillaCrests = Crests.ToDictionary(name => name, name =>
    {
        ToolCrest crest = ScriptableObject.CreateInstance<ToolCrest>();
        crest.name = name;
        return crest;
    });

    // Builds the hero inactive, then activates it so Awake (and its patches) runs once with
    // everything in place. Start runs on the next StandInPlayerLoop.Step.
    public static HeroController CreateHero()
    {
        var hero = new GameObject("Hero");
        hero.SetActive(false);
        Transform attacks = NewChild("Attacks", hero.transform).transform;
        NewChild("Sprite", hero.transform);

        HeroController.ConfigGroup[] groups = Crests.Select((crest, i) => BuildCrest(hero.transform, attacks, crest, i)).ToArray();
        HeroController.ConfigGroup rage = BuildRageGroup(attacks, groups[1]);
        foreach ((string name, string crest) in SharedAttacks)
            NewAttack(name, attacks, Library(groups, crest), false);

        var hc = hero.AddComponent<HeroController>();
        hc.configs = groups;
        hc.specialConfigs = [rage];
        hc.crestConfig = groups[0].Config;
        hc.AnimCtrl = hero.AddComponent<HeroAnimationController>();
        hc.inputHandler = hero.AddComponent<InputHandler>();
        hc.NailImbuement = hero.AddComponent<HeroNailImbuement>();
        hc.reaperModeEffect = NewChild("Reaper Mode Effect", hero.transform, false);
        hc.gm = BuildGameManager();

        BuildNailArts(hero, attacks);
        hc.sprintFSM = BuildSprint(hero, attacks);
        hc.crestAttacksFSM = BuildCrestAttacks(hero, attacks);
        BuildBind(hero);

        hc.SetConfigGroup(groups[0], groups[0]);
        PlayerData.instance.CurrentCrestID = "Hunter";
        hero.SetActive(true);
        return hc;
    }

    private static HeroController.ConfigGroup BuildCrest(Transform hero, Transform attacks, string crest, int i)
    {
        var library = NewChild(crest + " Anim", hero).AddComponent<tk2dSpriteAnimation>();
        library.clips = [.. CommonClips.Concat(ExtraClips[crest]).Select(name => new tk2dSpriteAnimationClip(name))];

        // Distinct numbers per crest, so tests can tell whose values were copied.
        bool spikes = crest is "Hunter" or "Toolmaster";
        var config = ScriptableObject.CreateInstance<HeroControllerConfig>();
        config.name = i == 0 ? "Default" : crest + "Attack";
        config.heroAnimOverrideLib = library;
        config.downSlashType = spikes ? HeroControllerConfig.DownSlashTypes.DownSpike
            : crest is "Witch" or "Spell" ? HeroControllerConfig.DownSlashTypes.Custom
            : HeroControllerConfig.DownSlashTypes.Slash;
        config.downSlashEvent = crest == "Witch" ? "WITCH DOWNSLASH" : crest == "Spell" ? "SHAMAN DOWNSLASH" : "";
        config.canTurnWhileSlashing = i % 2 == 0;
        config.wallSlashSlowdown = 0.5f + 0.05f * i;
        config.chargeSlashChain = 1 + i;
        config.chargeSlashLungeSpeed = 20f + i;
        config.chargeSlashLungeDeceleration = 0.8f + 0.01f * i;
        config.chargeSlashRecoils = i % 2 == 1;
        config.dashStabSteps = crest == "Witch" ? 2 : 1;
        config.downspikeAnticTime = 0.1f + 0.01f * i;
        config.downspikeTime = 0.25f + 0.01f * i;
        config.downspikeRecoveryTime = 0.15f + 0.01f * i;
        config.downspikeThrusts = spikes;
        config.downspikeSpeed = 30f - i;
        config.downspikeVelocity = new Vector2(-config.downspikeSpeed, -config.downspikeSpeed);
        config.downspikeBurstEffect = spikes ? NewChild(crest + " Downspike Burst", hero, false) : null;
        config.SetStandInTimings(0.35f + 0.01f * i, 0.1f + 0.01f * i, 0.4f + 0.01f * i, 1.5f + 0.1f * i,
            0.2f + 0.01f * i, 0.2f + 0.02f * i, 30f + i, 10f + i, i % 2 == 1);

        Transform root = NewChild(crest + "_Cloak", attacks, i == 0).transform;
        GameObject Attack(string name, bool active = true) => NewAttack(name, root, library, active);
        var group = new HeroController.ConfigGroup
        {
            ActiveRoot = root.gameObject,
            Config = config,
            NormalSlashObject = Attack("Slash"),
            AlternateSlashObject = Attack("AltSlash"),
            WallSlashObject = Attack("WallSlash"),
            TauntSlash = Attack("TauntSlash"),
            UpSlashObject = Attack("UpSlash"),
            AltUpSlashObject = Attack("AltUpSlash"),
            DashStab = Attack("DashStab"),
            DashStabAlt = Attack("DashStabAlt"),
            // Swung by ActivateHeroChargeSlash, so it rests inactive.
            ChargeSlash = crest is "Hunter" or "Wanderer" or "Toolmaster" ? Attack("ChargeSlash", false) : null,
        };

        // The dash's "Stab" child is what the Sprint FSM finds and switches on.
        var sound = new AudioClip { name = crest + " Dash Sound" };
        group.DashStab.AddComponent<AudioSource>().clip = sound;
        NewAttack("Stab", group.DashStab.transform, library, false).AddComponent<AudioSource>().clip = sound;

        // Down children the crest_attacks FSM switches on rest inactive.
        foreach (string name in DownChildren[crest])
        {
            if (name.StartsWith("Shaman_blade"))
                NewChild(name, root, false);
            else
                Attack(name, crest is not ("Witch" or "Spell")).AddComponent<HeroDownAttack>();
        }
        group.DownSlashObject = root.Find(DownChildren[crest][0]).gameObject;
        group.AltDownSlashObject = crest == "Reaper" ? root.Find("DownSlashAlt").gameObject
            : crest == "Wanderer" ? group.DownSlashObject : null;
        if (crest == "Reaper")
            ActivateOnSlash.SetValue(group.NormalSlashObject.GetComponent<NailSlash>(), new[] { NewChild("Reaper Slash Effect", root, false) });
        if (crest == "Spell")
            ActivateOnSlash.SetValue(group.DownSlashObject.GetComponent<NailSlash>(), new[] { root.Find("Shaman_blade_cast_effect DownSlash").gameObject });

        group.Setup();
        return group;
    }

    private static HeroController.ConfigGroup BuildRageGroup(Transform attacks, HeroController.ConfigGroup warrior)
    {
        Transform root = NewChild("Warrior_Rage_Cloak", attacks, false).transform;
        tk2dSpriteAnimation library = warrior.Config.heroAnimOverrideLib;
        var rage = new HeroController.ConfigGroup
        {
            ActiveRoot = root.gameObject,
            Config = warrior.Config,
            NormalSlashObject = NewAttack("Slash", root, library),
            AlternateSlashObject = NewAttack("AltSlash", root, library),
            WallSlashObject = NewAttack("WallSlash", root, library),
            UpSlashObject = NewAttack("UpSlash", root, library),
        };
        rage.Setup();
        return rage;
    }

    private static GameManager BuildGameManager()
    {
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        GameObject camera = NewChild("CameraController", gm.transform);
        gm.cameraCtrl = camera.AddComponent<CameraController>();
        camera.AddComponent<BrightnessEffect>();
        return gm;
    }

    private static void BuildNailArts(GameObject hero, Transform attacks)
    {
        PlayMakerFSM fsm = NewFsm(hero, "Nail Arts", "Which Crest?", "Charge Slash", "Warrior Charge Slash",
            "Reaper Charge Slash", "Witch Charge Slash", "Shaman Charge Slash", "Set Finished", "Regain Partial Control");
        On(fsm, "Idle", "NAIL ART", "Which Crest?");
        foreach (string crest in Crests)
        {
            Do(fsm, "Which Crest?", Check(crest, trueEvent: crest));
            On(fsm, "Which Crest?", crest, crest is "Hunter" or "Wanderer" or "Toolmaster" ? "Charge Slash" : ChargeName(crest) + " Charge Slash");
        }
        Do(fsm, "Charge Slash", new ActivateHeroChargeSlash());
        On(fsm, "Charge Slash", "FINISHED", "Set Finished");
        foreach (string crest in new[] { "Warrior", "Reaper", "Witch", "Spell" })
        {
            string state = ChargeName(crest) + " Charge Slash", variable = "Charge Slash " + ChargeName(crest);
            fsm.GetGameObjectVariable(variable).Value = attacks.Find(variable).gameObject;
            Do(fsm, state, Check(crest, falseEvent: "CANCEL"), Activate(fsm, variable));
            On(fsm, state, "FINISHED", "Set Finished");
            On(fsm, state, "CANCEL", "Regain Partial Control");
        }
        On(fsm, "Set Finished", "FINISHED", "Regain Partial Control");
        On(fsm, "Regain Partial Control", "FINISHED", "Idle");
    }

    private static PlayMakerFSM BuildSprint(GameObject hero, Transform attacks)
    {
        string[] regains = ["Regain Control Normal", "Regain Control To Idle", "Continue Sprint?", "Continue Sprint? 2"];
        PlayMakerFSM fsm = NewFsm(hero, "Sprint",
            ["Which Crest?", .. Crests.Select(crest => crest + " Dash"), "Set Attack Multiple", "Attack Dash Start", "To Wanderer Combo", .. regains]);
        foreach (string variable in new[] { "Dash Stab", "Dash Stab Alt", "Dash Stab Crt", "Wanderer Combo Slash" })
            fsm.GetGameObjectVariable(variable);
        fsm.GetGameObjectVariable("Wanderer Combo Slash").Value = attacks.Find("Wanderer Combo Slash").gameObject;
        fsm.GetObjectVariable("Clip");
        fsm.GetIntVariable("Attack Step");
        fsm.GetIntVariable("Attack Steps");
        fsm.GetFloatVariable("Attack Speed");
        fsm.GetFloatVariable("Attack Time");

        On(fsm, "Idle", "DASH ATTACK", "Which Crest?");
        foreach (string crest in Crests)
        {
            Do(fsm, "Which Crest?", Check(crest, trueEvent: crest));
            On(fsm, "Which Crest?", crest, crest + " Dash");
            Do(fsm, crest + " Dash", Check(crest, falseEvent: "CANCEL"));
            On(fsm, crest + " Dash", "FINISHED", "Set Attack Multiple");
            On(fsm, crest + " Dash", "CANCEL", "Regain Control Normal");
        }
        Do(fsm, "Set Attack Multiple",
            new SetStringValue { stringVariable = fsm.GetStringVariable("Attack Child Name"), stringValue = new FsmString { Value = "Stab" } },
            new FindChild
            {
                gameObject = Target(fsm, "Dash Stab"),
                childName = fsm.GetStringVariable("Attack Child Name"),
                storeResult = fsm.GetGameObjectVariable("Dash Stab Crt"),
            });
        On(fsm, "Set Attack Multiple", "FINISHED", "Attack Dash Start");
        Do(fsm, "Attack Dash Start",
            new PlayAudioEvent { gameObject = Target(fsm, "Dash Stab Crt"), audioClip = fsm.GetObjectVariable("Clip") },
            Activate(fsm, "Dash Stab Crt"));
        On(fsm, "Attack Dash Start", "FINISHED", "Regain Control Normal");
        Do(fsm, "To Wanderer Combo", Activate(fsm, "Wanderer Combo Slash"));
        On(fsm, "To Wanderer Combo", "FINISHED", "Regain Control To Idle");
        foreach (string state in regains)
            On(fsm, state, "FINISHED", "Idle");
        return fsm;
    }

    private static PlayMakerFSM BuildCrestAttacks(GameObject hero, Transform attacks)
    {
        PlayMakerFSM fsm = NewFsm(hero, "crest_attacks", "Witch Antic", "Witch Followup", "Shaman Antic", "End", "Cancel");
        fsm.GetGameObjectVariable("Witch DownSlash").Value = attacks.Find("Witch_Cloak/DownSlash").gameObject;
        fsm.GetGameObjectVariable("Witch Followup Slash").Value = attacks.Find("Witch_Cloak/Followup Slash").gameObject;
        fsm.GetGameObjectVariable("Shaman DownSlash").Value = attacks.Find("Spell_Cloak/DownSlash").gameObject;
        On(fsm, "Idle", "WITCH DOWNSLASH", "Witch Antic");
        On(fsm, "Idle", "SHAMAN DOWNSLASH", "Shaman Antic");
        Do(fsm, "Witch Antic", Check("Witch", falseEvent: "CANCEL"), Activate(fsm, "Witch DownSlash"));
        On(fsm, "Witch Antic", "FINISHED", "Witch Followup");
        On(fsm, "Witch Antic", "CANCEL", "Cancel");
        Do(fsm, "Witch Followup", Activate(fsm, "Witch Followup Slash"));
        On(fsm, "Witch Followup", "FINISHED", "End");
        Do(fsm, "Shaman Antic", Activate(fsm, "Shaman DownSlash"));
        On(fsm, "Shaman Antic", "FINISHED", "End");
        On(fsm, "End", "FINISHED", "Idle");
        On(fsm, "Cancel", "FINISHED", "Idle");
        fsm.AddGlobalTransition("CANCEL", "Cancel");
        return fsm;
    }

    private static void BuildBind(GameObject hero)
    {
        PlayMakerFSM fsm = NewFsm(hero, "Bind", "Bind Start", "Which Crest?", "Bind Shared", "Quick Craft Start", "End Bind");
        fsm.GetIntVariable("Heal Amount").Value = 3;
        fsm.GetIntVariable("Bind Amount").Value = 1;
        fsm.GetFloatVariable("Bind Time").Value = 1.2f;
        fsm.GetFloatVariable("Quick Bind Effect Delay");
        foreach (string variable in new[] { "Was Up Pressed", "Is Binding", "Is Warrior Equipped", "Is Witch Equipped", "Is Shaman Equipped" })
            fsm.GetBoolVariable(variable);
        fsm.GetStringVariable("Air BindCharge Anim");
        fsm.GetStringVariable("Ground BindCharge Anim");
        Transform effects = NewChild("Bind Effects", hero.transform).transform;
        foreach (string effect in BindEffects)
            fsm.GetGameObjectVariable(effect).Value = NewChild(effect, effects);

        On(fsm, "Idle", "BIND", "Bind Start");
        Do(fsm, "Bind Start", new SetHeroBinding { binding = true }, SetBool(fsm, "Is Binding", true));
        On(fsm, "Bind Start", "FINISHED", "Which Crest?");
        On(fsm, "Which Crest?", "FINISHED", "Bind Shared");
        On(fsm, "Bind Shared", "FINISHED", "End Bind");
        On(fsm, "Quick Craft Start", "FINISHED", "End Bind");
        Do(fsm, "End Bind", new SetHeroBinding { binding = false }, SetBool(fsm, "Is Binding", false));
        On(fsm, "End Bind", "FINISHED", "Idle");
    }

    // ---- small builders ----

    private static string ChargeName(string crest) => crest == "Spell" ? "Shaman" : crest;

    private static tk2dSpriteAnimation Library(HeroController.ConfigGroup[] groups, string crest) =>
        groups[System.Array.IndexOf(Crests, crest)].Config.heroAnimOverrideLib;

    private static GameObject NewChild(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.transform.SetParent(parent, false);
        return go;
    }

    // An attack object: NailSlash + DamageEnemies + tk2dSprite + an animator on the crest's library.
    private static GameObject NewAttack(string name, Transform parent, tk2dSpriteAnimation library, bool active = true)
    {
        GameObject go = NewChild(name, parent, active);
        go.AddComponent<NailSlash>();
        go.AddComponent<DamageEnemies>();
        go.AddComponent<tk2dSprite>();
        go.AddComponent<tk2dSpriteAnimator>().Library = library;
        return go;
    }

    // An FSM whose start state "Idle" has no actions, plus the given states.
    private static PlayMakerFSM NewFsm(GameObject hero, string name, params string[] states)
    {
        // The game's hero FSMs hold many more states, actions and variables; these FSMs keep only
        // the states and variables named by the callers, and most states have no actions.
        var fsm = hero.AddComponent<PlayMakerFSM>();
        fsm.FsmName = name;
        fsm.Fsm.StartState = "Idle";
        foreach (string state in states.Prepend("Idle"))
            fsm.AddState(state);
        return fsm;
    }

    private static void On(PlayMakerFSM fsm, string state, string eventName, string toState) =>
        fsm.GetState(state).AddTransition(eventName, toState);

    private static void Do(PlayMakerFSM fsm, string state, params FsmStateAction[] actions)
    {
        foreach (FsmStateAction action in actions)
            fsm.GetState(state).AddAction(action);
    }

    private static CheckIfCrestEquipped Check(string crest, string trueEvent = null, string falseEvent = null) => new()
    {
        Crest = new FsmObject { Value = VanillaCrests[crest] },
        trueEvent = trueEvent != null ? FsmEvent.GetFsmEvent(trueEvent) : null,
        falseEvent = falseEvent != null ? FsmEvent.GetFsmEvent(falseEvent) : null,
    };

    private static FsmOwnerDefault Target(PlayMakerFSM fsm, string variable) =>
        new() { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = fsm.GetGameObjectVariable(variable) };

    private static ActivateGameObject Activate(PlayMakerFSM fsm, string variable) =>
        new() { gameObject = Target(fsm, variable), activate = new FsmBool { Value = true } };

    private static SetBoolValue SetBool(PlayMakerFSM fsm, string variable, bool value) =>
        new() { boolVariable = fsm.GetBoolVariable(variable), boolValue = new FsmBool { Value = value } };
}
