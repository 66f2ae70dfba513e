// Stand-in for the Void Crest mod: a Needleforge crest "Void" with its own bind, a down-direction
// special bind, a HUD spool, and the focus gate the library patches.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Needleforge;
using Needleforge.Data;
using UnityEngine;

namespace VoidCrest;

public class VoidCrestPlugin : MonoBehaviour
{
    public static CrestData Crest;
    public static int BindEventCount;
    public static int SpecialBindCount;

    private void Awake()
    {
        if (Crest != null)
        {
            return;
        }
        Crest = NeedleforgePlugin.AddCrest("Void");
        Crest.BindEvent = (healAmount, bindAmount, bindTime, fsm) =>
        {
            healAmount.Value = 1;
            bindAmount.Value = 1;
            bindTime.Value = 0.5f;
            BindEventCount++;
        };
        Crest.uniqueBindEvent = new UniqueBindEvent
        {
            Direction = UniqueBindDirection.Down,
            lambdaMethod = finish =>
            {
                SpecialBindCount++;
                StartCoroutine(FinishNextFrame(finish));
            },
        };
        Crest.HudFrameRoot = new GameObject("Void Spool");
        Crest.ToolCrest.hasCustomAction = true;
        Crest.ToolCrest.customButtonCombo = new InventoryItemComboButtonPromptDisplay.Display
        {
            ActionName = "Void Focus",
            IsHold = true,
        };
    }

    private static IEnumerator FinishNextFrame(Action finish)
    {
        yield return null;
        finish();
    }
}

public static class VoidFocus
{
    // The focus gate: true while the Void crest is equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsFocusEnabled() => VoidCrestPlugin.Crest != null && VoidCrestPlugin.Crest.IsEquipped;
}
