// A calling mod composes its crest, and the host plays it: the game, Needleforge and the Void
// crest mod are the stand-ins from stubs/.
using System;
using System.Linq;
using BepInEx.Logging;
using CrestComposition;
using GlobalEnums;
using Needleforge;
using Needleforge.Attacks;
using Needleforge.Data;
using Silksong.FsmUtil;
using UnityEngine;

var logger = new ManualLogSource("Example");

// Host: BepInEx loads Needleforge.
new GameObject("Needleforge").AddComponent<NeedleforgePlugin>();

// Another mod's crest with attacks of its own.
CrestData needle = NeedleforgePlugin.AddCrest("Needle");
var needleClips = new GameObject("Needle Anim").AddComponent<tk2dSpriteAnimation>();
needleClips.clips = [new("Slash"), new("Dash Attack")];
needle.Moveset.HeroConfig.heroAnimOverrideLib = needleClips;
needle.Moveset.Slash = new AttackBase { Color = Color.red };
needle.Moveset.DashSlash = new DashAttack
{
    Steps = [new() { AnimLibrary = needleClips, AnimName = "Dash Attack", Sound = new AudioClip { name = "Needle Dash" } }],
};

// The calling mod composes its own crest.
CrestData crest = NeedleforgePlugin.AddCrest("Composed");
var composer = new CrestMovesetComposer(crest, VanillaCrestType.Warrior, VanillaCrestType.Reaper, VanillaCrestType.Witch, logger);
composer.OnMovesetInitialized += () => Console.WriteLine("> moveset initialized");
Console.WriteLine("> sources: " + string.Join(", ", AttackSourceCatalog.GetAvailable(logger).Select(source => source.Id)));
composer.SetBindOutcome("Void");
Console.WriteLine($"> no Void crest loaded yet: outcome {composer.BindOutcome.ActiveOutcomeId}");

// Host: BepInEx loads the Void crest mod.
new GameObject("Void Crest").AddComponent<VoidCrest.VoidCrestPlugin>();

// Host: the hero wakes and starts, and the player equips the composed crest.
HeroController hc = HeroFactory.CreateHero();
StandInPlayerLoop.Step();
PlayerData.instance.CurrentCrestID = crest.name;
hc.crestConfig = crest.Moveset.HeroConfig;
hc.UpdateConfig();
HeroController.ConfigGroup slots = crest.Moveset.ConfigGroup;
PlayMakerFSM Fsm(string name) => hc.gameObject.GetFsmPreprocessed(name);
void Show(string what) => Console.WriteLine($"> {what}");
Show($"slots: {slots.NormalSlashObject.name}, {slots.UpSlashObject.name}, {slots.DownSlashObject.name}, {slots.DashStab.name}; self-checks passed: {composer.LastSelfCheckPassed}");

// Neutral: the other mod's slash keeps its colour; Warrior's charged slash runs in its copied branch.
composer.SetNeutralAttack("Needle");
hc.Attack(AttackDirection.normal);
Show($"neutral {slots.NormalSlashObject.name}, colour {slots.NormalSlashObject.GetComponent<tk2dSprite>().color}");
composer.SetNeutralAttack(VanillaCrestType.Warrior);
Fsm("Nail Arts").SendEvent("NAIL ART");
Show($"charged slash {slots.ChargeSlash.name} active: {slots.ChargeSlash.activeSelf}; attack duration {crest.Moveset.HeroConfig.AttackDuration}");

// Up and down: Spell's down slash goes through its copied crest_attacks branch.
composer.SetUpAttack(VanillaCrestType.Wanderer);
composer.SetDownAttack(VanillaCrestType.Spell);
hc.Attack(AttackDirection.downward);
Show($"up {slots.UpSlashObject.name}; down {slots.DownSlashObject.name} active: {slots.DownSlashObject.activeSelf}");

// Dash: the other mod's dash, then a harmless mistake.
composer.SetDashAttack("Needle");
Fsm("Sprint").SendEvent("DASH ATTACK");
GameObject step = slots.DashStab.transform.GetChild(0).gameObject;
Show($"dash {slots.DashStab.name}, {step.name} active: {step.activeSelf}, sound {step.GetComponent<AudioSource>().lastPlayed?.name}");
composer.SetDashAttack("Nail of Nowhere");
Show($"dash stays {composer.DashAttacks.ActiveDashAttack}");

// Bind outcomes: Warrior's rage, then the Void crest's special bind with down held.
composer.SetBindOutcome(VanillaCrestType.Warrior);
Fsm("Bind").SendEvent("BIND");
Show($"Warrior bind: rage {hc.WarriorState.IsInRageMode}, bind time {Fsm("Bind").FsmVariables.FindFsmFloat("Bind Time").Value}");
Show("outcomes: " + string.Join(", ", composer.BindOutcome.GetAvailableOutcomes()));
composer.SetBindOutcome("Void");
hc.inputHandler.inputActions.Down.IsPressed = true;
Fsm("Bind").SendEvent("BIND");
Show($"Void bind: {composer.BindOutcome.ActiveOutcomeId}, state {Fsm("Bind").ActiveStateName}, focus {VoidCrest.VoidFocus.IsFocusEnabled()}");
StandInPlayerLoop.Step();
Show($"after a frame: state {Fsm("Bind").ActiveStateName}, special binds {VoidCrest.VoidCrestPlugin.SpecialBindCount}");

// Reaper: a nail hit in Reaper mode flings silk orbs.
composer.SetBindOutcome(VanillaCrestType.Reaper);
hc.inputHandler.inputActions.Down.IsPressed = false;
Fsm("Bind").SendEvent("BIND");
var enemy = new GameObject("Enemy").AddComponent<HealthManager>();
enemy.hp = 10;
enemy.TakeDamage(new HitInstance { AttackType = AttackTypes.Nail, DamageDealt = 3, Direction = 0f });
int orbs = UnityEngine.Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None).Count(orb => orb.name.EndsWith("(Clone)"));
Show($"Reaper mode {hc.ReaperState.IsInReaperMode}, Void spool shown: {VoidCrest.VoidCrestPlugin.Crest.HudFrameRoot.activeSelf}; orbs flung: {orbs}");
Show("override clips: " + string.Join(", ", crest.Moveset.HeroConfig.heroAnimOverrideLib.clips.Select(clip => clip.name)));
