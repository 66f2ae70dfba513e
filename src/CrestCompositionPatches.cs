/*
 * Uses Harmony to forward HeroController and HealthManager events into CrestMovesetComposer: hero
 * Awake and Start, attacks, config updates, Wanderer luck and damage taken. EnsureApplied patches
 * the attributed methods once and stores the logger. PatchVoidFocusGate patches a method supplied
 * at run time and does nothing until EnsureApplied has created the Harmony instance. The Awake and
 * Start hooks are ordered after Needleforge's patches, so the composer sees Needleforge's setup
 * already in place.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CrestComposition;

[HarmonyPatch]
internal static class CrestCompositionPatches
{
    private const string HarmonyId = "com.obnedor.silksong.crestcomposition";
    private const string NeedleforgeHarmonyId = "io.github.needleforge";

    /// <summary>
    /// Non-null once patching has run, which makes EnsureApplied idempotent.
    /// </summary>
    private static Harmony? _harmony;
    private static ManualLogSource? _logger;

    internal static void EnsureApplied(ManualLogSource logger)
    {
        if (_harmony is not null)
        {
            return;
        }
        _logger = logger;
        _harmony = new Harmony(HarmonyId);
        _harmony.PatchAll(typeof(CrestCompositionPatches));
    }

    internal static void PatchVoidFocusGate(MethodInfo focusGate)
    {
        _harmony?.Patch(
            focusGate,
            postfix: new HarmonyMethod(typeof(CrestCompositionPatches), nameof(AfterVoidFocusEnabled)));
    }

    /// <summary>
    /// Only widens the result: focus stays enabled when the original allowed it, and is also
    /// enabled when the composer reports a void binding.
    /// </summary>
    private static void AfterVoidFocusEnabled(ref bool __result)
    {
        __result = __result || CrestMovesetComposer.IsVoidBinding(HeroController.instance);
    }

    [HarmonyPatch(typeof(HeroController), "Awake")]
    [HarmonyPostfix]
    [HarmonyAfter(NeedleforgeHarmonyId)]
    private static void AfterHeroAwake()
    {
        CrestMovesetComposer.InitializeAllOnHeroAwake();
    }

    [HarmonyPatch(typeof(HeroController), "Start")]
    [HarmonyPrefix]
    [HarmonyAfter(NeedleforgeHarmonyId)]
    private static void BeforeHeroStart(HeroController __instance)
    {
        CrestMovesetComposer.InitializeAllOnHeroStart(__instance);
    }

    [HarmonyPatch(typeof(HeroController), "Attack", new[] { typeof(GlobalEnums.AttackDirection) })]
    [HarmonyPrefix]
    private static void BeforeAttack(HeroController __instance, GlobalEnums.AttackDirection attackDir)
    {
        CrestMovesetComposer.ApplyAttackTiming(__instance, attackDir);
    }

    /// <summary>
    /// Starts the Wanderer combo when an attack is requested.
    /// </summary>
    [HarmonyPatch(typeof(HeroController), "Attack", new[] { typeof(GlobalEnums.AttackDirection) })]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddWandererComboCheck(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator)
    {
        // Finds the first load of the combo timer field and requires the instruction before it to
        // load this.
        FieldInfo comboTimer = AccessTools.Field(typeof(HeroController), "wandererDashComboWindowTimer");
        List<CodeInstruction> code = new(instructions);
        int loadTimer = code.FindIndex(instruction => instruction.LoadsField(comboTimer));
        // An index below 1 covers both a missing field load (-1) and a load at the very start,
        // where no preceding instruction exists.
        if (loadTimer < 1 || code[loadTimer - 1].opcode != OpCodes.Ldarg_0)
        {
            _logger?.LogWarning("[CrestComposition] HeroController.Attack has changed; the Wanderer combo will not start.");
            return code;
        }

        CodeInstruction original = code[loadTimer - 1];
        Label continueOriginal = generator.DefineLabel();
        // Labels move to the inserted load, so any jump that targeted the original instruction now
        // runs the combo check first.
        CodeInstruction loadHero = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(original);
        original.labels.Add(continueOriginal);

        // Inserts: load this, call TryStartWandererCombo, return if it gave true, otherwise branch
        // to the original instruction and continue unchanged.
        code.InsertRange(loadTimer - 1, new[]
        {
            loadHero,
            new CodeInstruction(
                OpCodes.Call,
                AccessTools.Method(typeof(CrestMovesetComposer), nameof(CrestMovesetComposer.TryStartWandererCombo))),
            new CodeInstruction(OpCodes.Brfalse, continueOriginal),
            new CodeInstruction(OpCodes.Ret),
        });
        return code;
    }

    [HarmonyPatch(typeof(HeroController), "UpdateConfig")]
    [HarmonyPostfix]
    private static void AfterUpdateConfig(HeroController __instance)
    {
        CrestMovesetComposer.ApplyRageAttacks(__instance);
    }

    /// <summary>
    /// Adds Wanderer's random-damage behaviour to custom move sets.
    /// </summary>
    [HarmonyPatch(typeof(HeroController), "IsWandererLucky", MethodType.Getter)]
    [HarmonyPostfix]
    private static void AfterIsWandererLucky(HeroController __instance, ref bool __result)
    {
        __result = __result || CrestMovesetComposer.HasWandererLuck(__instance);
    }

    /// <summary>
    /// Observes damage dealt through HealthManager, following its forwarded damage receiver.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "TakeDamage", new[] { typeof(HitInstance) })]
    [HarmonyPrefix]
    private static void BeforeTakeDamage(HealthManager __instance, out int __state)
    {
        // Records the hit points of the receiver that actually takes the damage, for comparison in
        // the postfix.
        __state = GetDamageTarget(__instance).hp;
    }

    [HarmonyPatch(typeof(HealthManager), "TakeDamage", new[] { typeof(HitInstance) })]
    [HarmonyPostfix]
    private static void AfterTakeDamage(HealthManager __instance, HitInstance hitInstance, int __state)
    {
        // Notifies only when those hit points actually fell, so hits that deal no damage are not
        // reported.
        if (GetDamageTarget(__instance).hp < __state)
        {
            CrestMovesetComposer.NotifyEnemyDamaged(__instance, hitInstance);
        }
    }

    private static HealthManager GetDamageTarget(HealthManager enemy)
    {
        // Follows a single forwarding step only; a receiver's own SendDamageTo is not followed
        // further.
        return enemy.SendDamageTo != null ? enemy.SendDamageTo : enemy;
    }
}
