/*
 * Chooses which vanilla crest's bind behaviour runs when the host crest binds, or an optional
 * "Void" outcome supplied by VoidBindBridge. The constructor takes over the crest's bind-start and
 * bind-complete callbacks. InitializeOnHeroStart patches the hero's Bind FSM with extra
 * transitions and a first-action check in "Which Crest?". That check can redirect to a void
 * special state or to a quick craft. ApplyOutcome records the choice, replaces the Bind slot clips
 * and refreshes the hero's config group. The stored outcome then decides how bind start adjusts
 * heal and bind amounts, and what bind completion and enemy damage trigger.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace CrestComposition;

/// <summary>
/// Selects the vanilla crest mode activated by the host crest's bind triggers. Movement,
/// appearance, moveset attacks and downslash effects remain independent of this selection.
/// </summary>
public sealed class BindOutcomeComposer
{
    private const string BindSharedState = "Bind Shared";
    private const string QuickCraftStartState = "Quick Craft Start";
    private const string EndBindState = "End Bind";

    private readonly CrestComposerContext _context;
    /// <summary>
    /// While Void is active this holds Hunter, the base type that ApplyBindOutcome stores alongside
    /// the bridge.
    /// </summary>
    private VanillaCrestType _activeOutcome;
    private VoidBindBridge? _voidBind;

    public VanillaCrestType ActiveOutcome => _activeOutcome;
    /// <summary>
    /// A non-null bridge takes precedence, because _activeOutcome only reads Hunter while Void is
    /// active.
    /// </summary>
    public string ActiveOutcomeId => _voidBind != null ? "Void" : _activeOutcome.ToString();
    internal bool IsVoidActive => _voidBind != null;

    /// <summary>
    /// Event names are prefixed with the crest name, so each composed crest's transitions stay
    /// distinct within the shared Bind FSM.
    /// </summary>
    private string RageBindEvent => _context.CrestData.name + " RAGE BIND";
    private string QuickCraftEvent => _context.CrestData.name + " QUICK CRAFT";
    private string VoidSpecialEvent => _context.CrestData.name + " VOID SPECIAL";

    internal BindOutcomeComposer(
        CrestComposerContext context,
        VanillaCrestType initialOutcome)
    {
        _context = context;
        _activeOutcome = initialOutcome;
        // Assigning these callbacks replaces whatever the CrestData held before.
        context.CrestData.BindEvent = HandleBindStarted;
        context.CrestData.BindCompleteEvent = HandleBindCompleted;
    }

    internal void InitializeOnHeroAwake()
    {
        // Re-applies the stored outcome together with the current bridge. If
        // HeroController.instance is still null, ApplyOutcome only records the values.
        ApplyOutcome(_activeOutcome, _voidBind);
    }

    internal void InitializeOnHeroStart(HeroController hc)
    {
        PlayMakerFSM? bind = hc.gameObject.GetFsmPreprocessed("Bind");
        FsmState? rageBindState = bind?.GetState(_context.CrestData.name + " Bind");
        FsmState? whichCrestState = bind?.GetState("Which Crest?");
        // If any of the three FSM pieces is missing, nothing is patched. Binding then runs only
        // through the BindEvent callbacks.
        if (bind == null || rageBindState == null || whichCrestState == null)
        {
            _context.Logger?.LogError(
                $"[CrestComposition] Could not find the bind states for "
                + $"'{_context.CrestData.name}'.");
            return;
        }

        // HandleBindStarted fires RageBindEvent for the Warrior outcome, which sends the crest's
        // own bind state to the shared bind state.
        rageBindState.AddTransition(RageBindEvent, BindSharedState);
        whichCrestState.AddTransition(QuickCraftEvent, QuickCraftStartState);
        // The void special state is added whenever the bridge resolves, whatever the current
        // outcome is. A later switch to Void therefore needs no further FSM changes.
        AddVoidSpecialBind(bind, whichCrestState);
        if (_voidBind != null)
        {
            SyncVoidButtonHint();
        }

        FsmBool wasUpPressed = bind.GetBoolVariable("Was Up Pressed");
        FsmBool isBinding = bind.GetBoolVariable("Is Binding");
        // Inserted at index 0 so the check runs before the state's existing actions. Void takes
        // priority over the Toolmaster quick craft. Quick craft needs up held and a successful
        // tool replenish, and it sets Is Binding before firing its event.
        whichCrestState.InsertMethod(
            () =>
            {
                if (_voidBind != null && _context.CrestData.IsEquipped
                    && VoidBindBridge.IsDirectionPressed(hc, _voidBind.SpecialBind.Direction))
                {
                    bind.Fsm.Event(VoidSpecialEvent);
                    // Returning here keeps a void bind from also triggering a quick craft.
                    return;
                }

                if (_activeOutcome == VanillaCrestType.Toolmaster
                    && _context.CrestData.IsEquipped && wasUpPressed.Value
                    && ToolItemManager.TryReplenishTools(
                        false,
                        ToolItemManager.ReplenishMethod.QuickCraft))
                {
                    isBinding.Value = true;
                    bind.Fsm.Event(QuickCraftEvent);
                }
            },
            0);
    }

    /// <summary>
    /// Returns the vanilla catalog names, plus "Void" only when the bridge resolves.
    /// ApplyBindOutcome(string) accepts exactly these strings.
    /// </summary>
    public List<string> GetAvailableOutcomes()
    {
        var outcomes = new List<string>();
        foreach (VanillaCrestType crestType in VanillaCrestCatalog.All.Keys)
        {
            outcomes.Add(crestType.ToString());
        }

        if (VoidBindBridge.Resolve(_context.Logger) != null)
        {
            outcomes.Add("Void");
        }
        return outcomes;
    }

    public void ApplyBindOutcome(VanillaCrestType crestType)
    {
        ApplyOutcome(crestType, null);
    }

    public void ApplyBindOutcome(string outcomeId)
    {
        // "Void" with no bridge available leaves voidBind null and falls through to the enum parse
        // below.
        VoidBindBridge? voidBind = string.Equals(outcomeId, "Void", StringComparison.Ordinal)
            ? VoidBindBridge.Resolve(_context.Logger)
            : null;
        if (voidBind != null)
        {
            ApplyOutcome(VanillaCrestType.Hunter, voidBind);
            return;
        }

        // Enum.TryParse also accepts numeric strings, even ones that match no defined member. The
        // catalog check rejects any value that is not a key of VanillaCrestCatalog.All.
        if (Enum.TryParse(outcomeId, out VanillaCrestType crestType)
            && VanillaCrestCatalog.All.ContainsKey(crestType))
        {
            ApplyOutcome(crestType, null);
            return;
        }

        _context.Logger?.LogWarning(
            $"[CrestComposition] Bind outcome '{outcomeId}' is not available; using Hunter.");
        ApplyOutcome(VanillaCrestType.Hunter, null);
    }

    private void ApplyOutcome(VanillaCrestType crestType, VoidBindBridge? voidBind)
    {
        // Computed before the fields change. The outcome counts as changed when either the crest
        // type or the bridge instance differs.
        bool outcomeChanged = _activeOutcome != crestType || !ReferenceEquals(_voidBind, voidBind);
        VoidBindBridge? previousVoidBind = _voidBind;
        _activeOutcome = crestType;
        _voidBind = voidBind;
        HeroController? hc = HeroController.instance;
        // Without a hero, only the choice is stored. The rest happens the next time ApplyOutcome
        // runs with a hero present.
        if (hc == null)
        {
            return;
        }

        // The button hint is synced when entering Void, leaving Void, or switching between
        // bridges.
        if (voidBind != null || previousVoidBind != null)
        {
            SyncVoidButtonHint();
        }
        // Leaving Void while the custom crest is equipped hides the previous bridge's spool.
        if (voidBind == null && previousVoidBind != null && _context.IsCustomCrestEquipped(hc))
        {
            previousVoidBind.SetSpoolVisible(false);
        }

        // The Bind slot clips are always replaced. Warrior keeps clips starting with "Rage Bind",
        // Spell keeps clips starting with "BindCharge", and every other type's filter rejects all
        // names.
        _context.SetSlotClips(
            AttackSlot.Bind,
            CrestComposerContext.CollectClips(hc, new AttackSource(crestType), GetClipFilter(crestType)));
        // Before the hero's Start has run, only the animations are rebuilt. The crest state reset
        // and the config refresh are skipped.
        if (!hc.didStart)
        {
            _context.RebuildAnimations();
            return;
        }
        // The crest state is reset only when the outcome really changed and the custom crest is
        // equipped. Reapplying the same outcome leaves the current crest state untouched.
        if (outcomeChanged && _context.IsCustomCrestEquipped(hc))
        {
            hc.ResetAllCrestState();
        }
        _context.RefreshConfigGroup(hc);
        _context.Logger?.LogInfo(
            $"[CrestComposition] Applied bind outcome '{ActiveOutcomeId}' to "
            + $"'{_context.CrestData.name}'.");
    }

    /// <summary>
    /// Reaper is the one selected outcome that acts on damage rather than at bind start. Its
    /// orbs spawn from the hit enemy.
    /// </summary>
    internal void HandleEnemyDamaged(HealthManager enemy, HitInstance hit)
    {
        HeroController? hc = HeroController.instance;
        // Orbs are paid only when every one of these holds: Reaper outcome, crest equipped, hero
        // in reaper mode, a hit that generates silk, and an enemy that gives silk and is neither
        // Tinker nor Boss. The hit must also be a nail attack, or a generic attack carrying the
        // nail tag.
        if (_activeOutcome != VanillaCrestType.Reaper || hc == null
            || !_context.CrestData.IsEquipped || !hc.ReaperState.IsInReaperMode
            || hit.SilkGeneration == HitSilkGeneration.None
            || enemy.DoNotGiveSilk || enemy.enemyType == HealthManager.EnemyTypes.Tinker
            || enemy.enemyType == HealthManager.EnemyTypes.Boss
            || (hit.AttackType != AttackTypes.Nail
                && !(hit.AttackType == AttackTypes.Generic && hit.IsNailTag)))
        {
            return;
        }

        // A Normal tier pays hc.GetReaperPayout(), Reduced pays 1 and any other tier pays 0, which
        // spawns nothing.
        int orbCount = GetReaperOrbCount(hc, enemy);
        if (orbCount > 0)
        {
            SpawnReaperOrbs(enemy, hit, orbCount);
        }
    }

    private void AddVoidSpecialBind(PlayMakerFSM bind, FsmState whichCrestState)
    {
        VoidBindBridge? voidBind = VoidBindBridge.Resolve(_context.Logger);
        if (voidBind == null)
        {
            return;
        }

        // The state is named after the crest. It runs the bridge's lambda, then moves to End Bind
        // on FINISHED.
        FsmState specialState = bind.AddState(_context.CrestData.name + " Void Special");
        specialState.AddLambdaMethod(voidBind.SpecialBind.lambdaMethod);
        specialState.AddTransition("FINISHED", EndBindState);
        whichCrestState.AddTransition(VoidSpecialEvent, specialState.Name);
    }

    private void SyncVoidButtonHint()
    {
        ToolCrest? carrier = _context.CrestData.ToolCrest;
        if (carrier == null)
        {
            return;
        }

        ToolCrest? source = _voidBind?.Crest.ToolCrest;
        // The carrier copies the custom-action flag and button combo from the void crest. When
        // Void is inactive they fall back to false and the default display.
        carrier.hasCustomAction = source != null && source.hasCustomAction;
        carrier.customButtonCombo = source != null
            ? source.customButtonCombo
            : default(InventoryItemComboButtonPromptDisplay.Display);
    }

    private void HandleBindStarted(
        FsmInt healAmount,
        FsmInt bindAmount,
        FsmFloat bindTime,
        PlayMakerFSM fsm)
    {
        // A void bind replaces all of the per-outcome adjustments below.
        if (_voidBind != null)
        {
            _voidBind.StartBind(healAmount, bindAmount, bindTime, fsm);
            return;
        }

        switch (_activeOutcome)
        {
            case VanillaCrestType.Warrior:
                // Warrior hides the silk antic visuals and sets heal 0, bind 1 and 0.2 s. It then
                // fires RageBindEvent to route into the shared bind state; rage itself starts on
                // completion.
                DeactivateFsmObjects(
                    fsm,
                    "Warrior_Bind_antic_silk",
                    "Bind Silk",
                    "Pt Charge");
                healAmount.Value = 0;
                bindAmount.Value = 1;
                bindTime.Value = 0.2f;
                fsm.GetFloatVariable("Quick Bind Effect Delay").Value = 0f;
                fsm.GetBoolVariable("Is Warrior Equipped").Value = true;
                fsm.Fsm.Event(RageBindEvent);
                break;

            case VanillaCrestType.Witch:
                DeactivateFsmObjects(
                    fsm,
                    "Whip_Bind_silk_antic",
                    "Witch Bind",
                    "Witch Bind Maggot Cleanse",
                    "Bind Silk",
                    "Pt Charge");
                // Witch heals 4 with the multibind tool equipped, otherwise 3.
                healAmount.Value = GlobalSettings.Gameplay.MultibindTool.IsEquipped ? 4 : 3;
                bindAmount.Value = 1;
                bindTime.Value = 0.2f;
                fsm.GetFloatVariable("Quick Bind Effect Delay").Value = 0f;
                fsm.GetBoolVariable("Is Witch Equipped").Value = true;
                break;

            case VanillaCrestType.Spell:
                // Deactivating and then reactivating the Shaman antic object switches it off and
                // on, so a copy that is already active is re-enabled.
                DeactivateFsmObjects(fsm, "Shaman_Bind_antic_silk");
                SetFsmObjectActive(fsm, "Shaman_Bind_antic_silk", true);
                fsm.GetBoolVariable("Is Shaman Equipped").Value = true;
                fsm.GetFloatVariable("Quick Bind Effect Delay").Value = 0.3f;
                fsm.GetStringVariable("Air BindCharge Anim").Value = "BindCharge Air";
                fsm.GetStringVariable("Ground BindCharge Anim").Value = "BindCharge Ground";
                ApplyMultibind(healAmount, bindAmount, bindTime);
                break;

            // Every other outcome keeps the FSM's own values unless the multibind tool is
            // equipped.
            default:
                ApplyMultibind(healAmount, bindAmount, bindTime);
                break;
        }
    }

    private void HandleBindCompleted()
    {
        HeroController? hc = HeroController.instance;
        if (hc == null)
        {
            return;
        }

        // Only Warrior and Reaper have completion effects. Every other outcome does nothing here.
        switch (_activeOutcome)
        {
            case VanillaCrestType.Warrior:
                StartRage(hc);
                break;
            case VanillaCrestType.Reaper:
                StartReaperMode(hc);
                break;
        }
    }

    private static void StartRage(HeroController hc)
    {
        // Frost relief and the vignette are applied only when not already raging. A repeated bind
        // still resets the state struct and restarts both timers. The heal timer is the rage
        // duration plus the grace time.
        if (!hc.warriorState.IsInRageMode)
        {
            hc.AddFrost(-15f);
            StatusVignette.AddStatus(StatusVignette.StatusTypes.Warrior);
        }

        hc.warriorState = default(HeroController.WarriorCrestStateInfo);
        hc.warriorState.IsInRageMode = true;
        hc.warriorState.RageEffectTimeLeft = GlobalSettings.Gameplay.WarriorRageDuration;
        hc.warriorState.RageHealTimeLeft =
            GlobalSettings.Gameplay.WarriorRageDuration
            + GlobalSettings.Gameplay.WarriorRageGraceTime;
        hc.RestartWarriorRageEffect();

        BrightnessEffect brightnessEffect =
            hc.gm.cameraCtrl.GetComponent<BrightnessEffect>();
        brightnessEffect.ExtraEffectFadeTo(1.15f, 1.15f, 0f, 0f);
        brightnessEffect.ExtraEffectFadeTo(1f, 1f, 2f, 0.3f);
        EventRegister.SendEvent(EventRegisterEvents.WarriorRageStarted);
    }

    private static void StartReaperMode(HeroController hc)
    {
        hc.reaperState.IsInReaperMode = true;
        hc.reaperState.ReaperModeDurationLeft = GlobalSettings.Gameplay.ReaperModeDuration;
        // Toggling the effect object off and on restarts it even if it was already active.
        if (hc.reaperModeEffect)
        {
            hc.reaperModeEffect.gameObject.SetActive(false);
            hc.reaperModeEffect.gameObject.SetActive(true);
        }
    }

    private static int GetReaperOrbCount(HeroController hc, HealthManager enemy)
    {
        switch (enemy.reaperBundles)
        {
            case HealthManager.ReaperBundleTiers.Normal:
                return hc.GetReaperPayout();
            case HealthManager.ReaperBundleTiers.Reduced:
                return 1;
            default:
                return 0;
        }
    }

    private static void SpawnReaperOrbs(HealthManager enemy, HitInstance hit, int orbCount)
    {
        float degrees;
        float minAngle;
        float maxAngle;
        // With an aim object, the spread is centred on the direction from the enemy to that
        // object, ±45°. For example, an aim object straight above gives atan2(1, 0) = 90°, so orbs
        // fly between 45° and 135°.
        if (enemy.flingSilkOrbsAimObject != null)
        {
            Vector3 midPoint =
                enemy.flingSilkOrbsAimObject.transform.position
                - enemy.transform.position;
            degrees = Mathf.Atan2(midPoint.y, midPoint.x) * Mathf.Rad2Deg;
            minAngle = degrees - 45f;
            maxAngle = degrees + 45f;
        }
        else if (enemy.flingSilkOrbsDown)
        {
            degrees = 270f;
            minAngle = 225f;
            maxAngle = 315f;
        }
        else
        {
            // Otherwise the hit direction's cardinal index picks the centre: 1 gives 90°, 2 gives
            // 180°, 3 gives 270°, and any other value gives 0°. The 0° case uses 315–415, a range
            // that straddles 0° by running past 360°.
            switch (DirectionUtils.GetCardinalDirection(hit.GetActualDirection(enemy.transform)))
            {
                case 2:
                    degrees = 180f;
                    minAngle = 125f;
                    maxAngle = 225f;
                    break;
                case 1:
                    degrees = 90f;
                    minAngle = 45f;
                    maxAngle = 135f;
                    break;
                case 3:
                    degrees = 270f;
                    minAngle = 225f;
                    maxAngle = 315f;
                    break;
                default:
                    degrees = 0f;
                    minAngle = 315f;
                    maxAngle = 415f;
                    break;
            }
        }

        // Equal minimum and maximum amounts make exactly orbCount orbs spawn.
        FlingUtils.SpawnAndFling(
            new FlingUtils.Config
            {
                Prefab = GlobalSettings.Gameplay.ReaperBundlePrefab,
                AmountMin = orbCount,
                AmountMax = orbCount,
                SpeedMin = 25f,
                SpeedMax = 50f,
                AngleMin = minAngle,
                AngleMax = maxAngle
            },
            enemy.transform,
            enemy.effectOrigin);

        SpawnReapHitEffect(enemy, degrees);
    }

    /// <summary>
    /// Replays Reaper's original impact flair using the hit direction.
    /// </summary>
    private static void SpawnReapHitEffect(HealthManager enemy, float degrees)
    {
        GameObject prefab = GlobalSettings.Effects.ReapHitEffectPrefab;
        if (!prefab)
        {
            return;
        }

        Vector2 scale;
        float rotation;
        // The centre angle's cardinal direction sets the orientation. Index 1 rotates the effect
        // 90°, 2 mirrors it on x, 3 rotates it 90° and flips it on y, and any other value leaves
        // it unchanged.
        switch (DirectionUtils.GetCardinalDirection(degrees))
        {
            case 1:
                scale = new Vector2(1f, 1f);
                rotation = 90f;
                break;
            case 2:
                scale = new Vector2(-1f, 1f);
                rotation = 0f;
                break;
            case 3:
                scale = new Vector2(1f, -1f);
                rotation = 90f;
                break;
            default:
                scale = new Vector2(1f, 1f);
                rotation = 0f;
                break;
        }

        GameObject effect = prefab.Spawn(enemy.transform.TransformPoint(enemy.effectOrigin));
        effect.transform.SetRotation2D(rotation);
        // The effect keeps its existing z scale; only x and y are overwritten.
        effect.transform.localScale = scale.ToVector3(effect.transform.localScale.z);
    }

    private static void ApplyMultibind(
        FsmInt healAmount,
        FsmInt bindAmount,
        FsmFloat bindTime)
    {
        // With the multibind tool, heal and bind are both 2 and the time is 0.8 s. Without it, the
        // values passed in stay as they are.
        if (GlobalSettings.Gameplay.MultibindTool.IsEquipped)
        {
            healAmount.Value = 2;
            bindAmount.Value = 2;
            bindTime.Value = 0.8f;
        }
    }

    private static void DeactivateFsmObjects(PlayMakerFSM fsm, params string[] variableNames)
    {
        foreach (string variableName in variableNames)
        {
            SetFsmObjectActive(fsm, variableName, false);
        }
    }

    private static void SetFsmObjectActive(
        PlayMakerFSM fsm,
        string variableName,
        bool active)
    {
        // A missing variable or a null object is skipped silently.
        GameObject? gameObject = fsm.FsmVariables.FindFsmGameObject(variableName)?.Value;
        if (gameObject != null)
        {
            gameObject.SetActive(active);
        }
    }

    private static Predicate<string> GetClipFilter(VanillaCrestType crestType)
    {
        // Only Warrior and Spell keep any bind clips. Every other type gets a filter that rejects
        // every clip name.
        return crestType switch
        {
            VanillaCrestType.Warrior => clipName =>
                clipName.StartsWith("Rage Bind", StringComparison.Ordinal),
            VanillaCrestType.Spell => clipName =>
                clipName.StartsWith("BindCharge", StringComparison.Ordinal),
            _ => _ => false,
        };
    }
}
