using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HutongGames.PlayMaker;
using Needleforge.Data;

namespace CrestComposition;

/// <summary>
/// Borrows the bind of another mod's Needleforge crest named "Void": its bind event, its special
/// directional bind, its HUD spool and its focus gate.
/// </summary>
internal sealed class VoidBindBridge
{
    private const string VoidCrestName = "Void";
    private const string FocusGateTypeName = "VoidCrest.VoidFocus";
    private const string FocusGateMethodName = "IsFocusEnabled";

    /// <summary>
    /// One bridge per Void crest, so selecting Void again is not seen as a change of outcome.
    /// </summary>
    private static VoidBindBridge? _bridge;
    private static bool _focusGatePatched;

    public CrestData Crest { get; }
    public UniqueBindEvent SpecialBind => Crest.uniqueBindEvent;

    private VoidBindBridge(CrestData crest)
    {
        Crest = crest;
    }

    /// <summary>
    /// Null when no Needleforge crest named Void, with a special bind, is loaded. The Void mod's
    /// focus gate is patched on the first successful resolve.
    /// </summary>
    public static VoidBindBridge? Resolve(ManualLogSource logger)
    {
        CrestData? crest = AttackSourceCatalog.FindNeedleforgeCrest(VoidCrestName);
        if (crest?.uniqueBindEvent == null)
        {
            return null;
        }
        if (_bridge == null || !ReferenceEquals(_bridge.Crest, crest))
        {
            _bridge = new VoidBindBridge(crest);
        }
        PatchFocusGateOnce(logger);
        return _bridge;
    }

    public void StartBind(FsmInt healAmount, FsmInt bindAmount, FsmFloat bindTime, PlayMakerFSM fsm)
    {
        Crest.BindEvent?.Invoke(healAmount, bindAmount, bindTime, fsm);
    }

    public void SetSpoolVisible(bool visible)
    {
        if (Crest.HudFrameRoot != null)
        {
            Crest.HudFrameRoot.SetActive(visible);
        }
    }

    public static bool IsDirectionPressed(HeroController hc, UniqueBindDirection direction)
    {
        HeroActions actions = hc.inputHandler.inputActions;
        return direction switch
        {
            UniqueBindDirection.Up => actions.Up.IsPressed,
            UniqueBindDirection.Down => actions.Down.IsPressed,
            UniqueBindDirection.Left => actions.Left.IsPressed,
            UniqueBindDirection.Right => actions.Right.IsPressed,
            _ => false,
        };
    }

    private static void PatchFocusGateOnce(ManualLogSource logger)
    {
        if (_focusGatePatched)
        {
            return;
        }
        MethodInfo? focusGate = AccessTools.Method(AccessTools.TypeByName(FocusGateTypeName), FocusGateMethodName);
        if (focusGate == null)
        {
            logger?.LogWarning("[CrestComposition] Could not find the Void focus gate; focus stays as the Void mod sets it.");
            return;
        }
        _focusGatePatched = true;
        CrestCompositionPatches.PatchVoidFocusGate(focusGate);
    }
}
