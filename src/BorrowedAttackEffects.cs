/*
 * Copies Needleforge-driven behaviour from a source attack object onto a clone of it. CarryOver
 * pairs NailAttackBase components by their order in the two hierarchies. It finds the Needleforge
 * AttackBase objects subscribed to each source attack's AttackStarting event, then subscribes
 * matching handlers on the clone that apply the attack colour and any camera shake or screen
 * flash. It also adds BorrowedChargedTrigger, which replays a charged attack's steps on the clone
 * when it is enabled, and BorrowedRootTint, which copies a root tint colour every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TeamCherry.SharedUtils;
using UnityEngine;
using Needleforge.Attacks;
using Needleforge.Components;

namespace CrestComposition;

internal static class BorrowedAttackEffects
{
    /// <summary>
    /// The event is read through its field by reflection. GetValue yields the combined delegate, or
    /// null when nothing is subscribed.
    /// </summary>
    private static readonly FieldInfo? _attackStartingField =
        typeof(NailAttackBase).GetField(
            "AttackStarting",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

    /// <summary>
    /// Carries the source's Needleforge start effects, charged-attack trigger and root tint
    /// over to a cloned attack.
    /// </summary>
    public static void CarryOver(GameObject source, GameObject clone, TintRendererGroup? rootTint)
    {
        NailAttackBase[] sourceAttacks = source.GetComponentsInChildren<NailAttackBase>(true);
        NailAttackBase[] cloneAttacks = clone.GetComponentsInChildren<NailAttackBase>(true);
        // Components are paired by index, and the loop stops at the end of the shorter array.
        for (int i = 0; i < sourceAttacks.Length && i < cloneAttacks.Length; i++)
        {
            foreach (AttackBase attack in FindNeedleforgeAttacks(sourceAttacks[i]))
            {
                AddStartEffects(cloneAttacks[i], attack);
            }
        }

        ChargedAttackAutoTrigger? trigger =
            source.GetComponent<ChargedAttackAutoTrigger>();
        if (trigger != null && trigger.attack != null)
        {
            BorrowedChargedTrigger borrowed = clone.AddComponent<BorrowedChargedTrigger>();
            borrowed.Source = trigger.attack;
        }

        if (rootTint != null)
        {
            BorrowedRootTint tint = clone.AddComponent<BorrowedRootTint>();
            tint.Source = rootTint;
        }
    }

    /// <summary>
    /// Recovers the Needleforge attacks whose handlers are subscribed to the source attack's
    /// AttackStarting event.
    /// </summary>
    private static HashSet<AttackBase> FindNeedleforgeAttacks(NailAttackBase sourceAttack)
    {
        var attacks = new HashSet<AttackBase>();
        if (_attackStartingField?.GetValue(sourceAttack) is not Delegate starting)
        {
            return attacks;
        }

        foreach (Delegate handler in starting.GetInvocationList())
        {
            // Handlers whose target is not an AttackBase are ignored. The HashSet ensures an
            // attack subscribed more than once is carried over only once.
            if (handler.Target is AttackBase attack)
            {
                attacks.Add(attack);
            }
        }
        return attacks;
    }

    private static void AddStartEffects(NailAttackBase cloneAttack, AttackBase attack)
    {
        // Both components are looked up once, here. Components added to the clone later are not
        // seen by the handler.
        DamageEnemies? damager = cloneAttack.GetComponent<DamageEnemies>();
        tk2dSprite? sprite = cloneAttack.GetComponent<tk2dSprite>();

        cloneAttack.AttackStarting += () =>
        {
            // The colour is applied only when no nail element is imbued, so element tints take
            // precedence.
            if (damager != null && sprite != null
                && damager.NailElement == NailElements.None)
            {
                sprite.color = attack.Color;
            }
        };

        if (attack is not ChargedAttack.Step step)
        {
            return;
        }

        // The parent is captured now, and the screen-effect messages go to the clone attack's
        // parent.
        Transform parent = cloneAttack.transform.parent;
        cloneAttack.AttackStarting += () => SendScreenEffects(parent, step);
    }

    private static void SendScreenEffects(Transform parent, ChargedAttack.Step step)
    {
        if (step.CameraShakeIndex.HasValue)
        {
            // DontRequireReceiver keeps a parent without a matching method from raising an error.
            parent.SendMessage("DoCameraShake", step.CameraShakeIndex.Value,
                SendMessageOptions.DontRequireReceiver);
        }
        if (step.ScreenFlashIndex.HasValue)
        {
            parent.SendMessage("DoScreenFlash", step.ScreenFlashIndex.Value,
                SendMessageOptions.DontRequireReceiver);
        }
    }
}

internal sealed class BorrowedChargedTrigger : MonoBehaviour
{
    public ChargedAttack? Source;

    private void OnEnable()
    {
        // Replay starts only when the attack plays on activation and has at least one step.
        if (Source is { PlayOnActivation: true, Steps.Length: > 0 })
        {
            StartCoroutine(PlaySteps(Source));
        }
    }

    private void OnDisable()
    {
        // Stopping on disable means the next enable replays from the first step.
        StopAllCoroutines();
    }

    private IEnumerator PlaySteps(ChargedAttack attack)
    {
        // The first step waits one frame after enabling.
        yield return null;
        foreach (ChargedAttack.Step step in attack.Steps)
        {
            // Steps whose clone cannot be found are skipped, and the next step is tried.
            NailSlash? slash = FindClonedStep(step);
            if (slash == null)
            {
                continue;
            }

            slash.StartSlash();
            // Waiting one frame after StartSlash lets the animator start before Playing is polled.
            yield return null;
            tk2dSpriteAnimator animator = slash.GetComponent<tk2dSpriteAnimator>();
            while (animator != null && animator.Playing && animator.CurrentClip != null)
            {
                yield return null;
            }
            // When steps are not played in sequence, only the first step that was found plays.
            if (!attack.PlayStepsInSequence)
            {
                break;
            }
        }

        if (attack.DisableAfterLastStep)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Finds the cloned step by the sibling index of the source step's object.
    /// </summary>
    private NailSlash? FindClonedStep(ChargedAttack.Step step)
    {
        if (step.GameObject == null)
        {
            return null;
        }
        // The clone's children are assumed to share the source step's sibling index. An index at
        // or past the child count yields null.
        int index = step.GameObject.transform.GetSiblingIndex();
        return index < transform.childCount
            ? transform.GetChild(index).GetComponent<NailSlash>()
            : null;
    }
}

/// <summary>
/// Reapplies the source root tint's color to the clone's renderers each frame while no nail
/// imbuement is active.
/// </summary>
internal sealed class BorrowedRootTint : MonoBehaviour
{
    public TintRendererGroup? Source;
    private SpriteRenderer[] _sprites = System.Array.Empty<SpriteRenderer>();
    private IVertexColor[] _vertexColors = System.Array.Empty<IVertexColor>();

    private void OnEnable()
    {
        // Renderers are cached on enable, so ones added later are not tinted until the next
        // enable.
        _sprites = GetComponentsInChildren<SpriteRenderer>(true);
        _vertexColors = GetComponentsInChildren<IVertexColor>(true);
    }

    private void LateUpdate()
    {
        HeroController? hc = HeroController.instance;
        if (Source == null || hc == null || hc.NailImbuement.CurrentElement != NailElements.None)
        {
            return;
        }

        Color rgb = Source.Color;
        foreach (SpriteRenderer sprite in _sprites)
        {
            // Each renderer keeps its own alpha; only the RGB comes from the source tint.
            rgb.a = sprite.color.a;
            sprite.color = rgb;
        }
        foreach (IVertexColor vertexColor in _vertexColors)
        {
            rgb.a = vertexColor.VertexColor.a;
            vertexColor.VertexColor = rgb;
        }
    }
}
