// Stand-in for the host: PlayMaker's FSM runtime (PlayMakerFSM, Fsm, states, transitions, events,
// variables) and the few built-in actions the hero's FSMs use. The FSM really runs: events follow
// transitions, entering a state runs its actions, and FINISHED fires when all of them finish.
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

// PlayMakerFSM lives in the global namespace, as the library refers to it unqualified.
public class PlayMakerFSM : MonoBehaviour
{
    public PlayMakerFSM() => Fsm = new Fsm { Owner = this };

    public Fsm Fsm { get; }
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public FsmVariables FsmVariables => Fsm.Variables;
    public FsmState[] FsmStates => Fsm.States;
    public string ActiveStateName => Fsm.ActiveStateName;

    public void Preprocess() => Fsm.Preprocess();
    public void SendEvent(string eventName) => Fsm.Event(eventName);

    private void Start() => Fsm.Start();
    private void Update() => Fsm.Update();
}

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        private const int MaxNestedSwitches = 1000;
        private int depth, entry;
        private bool entering;

        public string Name { get; set; }
        public PlayMakerFSM Owner { get; set; }
        public GameObject GameObject => Owner != null ? Owner.gameObject : null;
        public FsmState[] States { get; set; } = [];
        public FsmTransition[] GlobalTransitions { get; set; } = [];
        public FsmVariables Variables { get; set; } = new();
        public string StartState { get; set; }
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name;
        public bool preprocessed;

        public void Preprocess()
        {
            foreach (FsmState state in States)
                state.LoadActions();
            preprocessed = true;
        }

        public FsmState GetState(string name) => Array.Find(States, s => s.Name == name);

        public void Start()
        {
            if (ActiveState == null && GetState(StartState) is FsmState start)
                Enter(start);
        }

        public void Event(FsmEvent fsmEvent) => Event(fsmEvent?.Name);

        // The active state's transition for the event, else a global one; else nothing happens.
        public void Event(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
                return;
            FsmTransition transition =
                Array.Find(ActiveState?.Transitions ?? [], t => t?.EventName == eventName)
                ?? Array.Find(GlobalTransitions, t => t?.EventName == eventName);
            if (transition == null)
                return;
            FsmState target = transition.ToFsmState != null && transition.ToFsmState.Name == transition.ToState
                ? transition.ToFsmState
                : GetState(transition.ToState);
            if (target != null)
                Enter(target);
        }

        public void Update()
        {
            FsmState state = ActiveState;
            int current = entry;
            foreach (FsmStateAction action in state?.Actions ?? [])
            {
                if (action == null || !action.Enabled || action.Finished)
                    continue;
                action.OnUpdate();
                if (current != entry)
                    return;
            }
        }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) =>
            ownerDefault == null ? null
            : ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject
            : ownerDefault.GameObject?.Value;

        // Exits the active state and enters the target. An action that switches state from its
        // OnEnter ends the loop here: the rest of the old state's actions never run.
        private void Enter(FsmState state)
        {
            if (++depth > MaxNestedSwitches)
            {
                depth--;
                throw new InvalidOperationException($"FSM '{Name}' switched state {MaxNestedSwitches} times without settling.");
            }
            try
            {
                FsmState old = ActiveState;
                int oldEntry = entry;
                foreach (FsmStateAction action in old?.Actions ?? [])
                {
                    if (action != null && action.Enabled && action.EntryId == oldEntry)
                        action.OnExit();
                }
                ActiveState = state;
                int current = ++entry;
                entering = true;
                foreach (FsmStateAction action in state.Actions)
                {
                    if (action == null || !action.Enabled)
                        continue;
                    action.Fsm = this;
                    action.State = state;
                    action.Finished = false;
                    action.EntryId = current;
                    action.OnEnter();
                    if (current != entry)
                        return;
                }
                entering = false;
                FinishIfDone();
            }
            finally
            {
                depth--;
            }
        }

        // Called by FsmStateAction.Finish; a finish from a state that is no longer active is ignored.
        internal void ActionFinished(FsmStateAction action)
        {
            if (action.EntryId == entry && action.State == ActiveState && !entering)
                FinishIfDone();
        }

        private void FinishIfDone()
        {
            if (Array.TrueForAll(ActiveState.Actions, a => a == null || !a.Enabled || a.Finished))
                Event(FsmEvent.Finished);
        }
    }

    public class FsmState
    {
        private FsmStateAction[] savedActions;

        public FsmState(Fsm fsm) => Fsm = fsm;

        public string Name { get; set; }
        public Fsm Fsm { get; set; }
        public FsmStateAction[] Actions { get; set; } = [];
        public FsmTransition[] Transitions { get; set; } = [];

        // The serialized action data: what Preprocess loads back.
        public void SaveActions() => savedActions = (FsmStateAction[])Actions.Clone();

        public void LoadActions()
        {
            if (savedActions != null)
                Actions = (FsmStateAction[])savedActions.Clone();
        }
    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }
        public string EventName => FsmEvent?.Name;
        public string ToState { get; set; }
        public FsmState ToFsmState { get; set; }
    }

    public class FsmEvent
    {
        private static readonly Dictionary<string, FsmEvent> events = new();

        private FsmEvent(string name) => Name = name;

        public string Name { get; }
        public static FsmEvent Finished => GetFsmEvent("FINISHED");

        public static FsmEvent GetFsmEvent(string name)
        {
            if (!events.TryGetValue(name, out FsmEvent fsmEvent))
                events[name] = fsmEvent = new FsmEvent(name);
            return fsmEvent;
        }
    }

    public abstract class FsmStateAction
    {
        internal int EntryId;

        public bool Enabled { get; set; } = true;
        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }
        public bool Finished { get; set; }

        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnExit() { }

        public void Finish()
        {
            if (Finished)
                return;
            Finished = true;
            Fsm?.ActionFinished(this);
        }

        public FsmStateAction Copy() => (FsmStateAction)MemberwiseClone();
    }

    // An empty name means an inline value rather than a reference to an FSM variable.
    public abstract class NamedVariable
    {
        private string name = "";

        public string Name { get => name; set => name = value; }
    }

    public class FsmGameObject : NamedVariable
    {
        public GameObject Value { get; set; }
    }

    public class FsmObject : NamedVariable
    {
        public UnityEngine.Object Value { get; set; }
    }

    public class FsmInt : NamedVariable
    {
        public int Value { get; set; }
    }

    public class FsmFloat : NamedVariable
    {
        public float Value { get; set; }
    }

    public class FsmBool : NamedVariable
    {
        public bool Value { get; set; }
    }

    public class FsmString : NamedVariable
    {
        public string Value { get; set; } = "";
    }

    public class FsmVariables
    {
        public FsmGameObject[] GameObjectVariables { get; set; } = [];
        public FsmObject[] ObjectVariables { get; set; } = [];
        public FsmInt[] IntVariables { get; set; } = [];
        public FsmFloat[] FloatVariables { get; set; } = [];
        public FsmBool[] BoolVariables { get; set; } = [];
        public FsmString[] StringVariables { get; set; } = [];

        public FsmGameObject FindFsmGameObject(string name) => Find(GameObjectVariables, name);
        public FsmObject FindFsmObject(string name) => Find(ObjectVariables, name);
        public FsmInt FindFsmInt(string name) => Find(IntVariables, name);
        public FsmFloat FindFsmFloat(string name) => Find(FloatVariables, name);
        public FsmBool FindFsmBool(string name) => Find(BoolVariables, name);
        public FsmString FindFsmString(string name) => Find(StringVariables, name);

        private static T Find<T>(T[] variables, string name) where T : NamedVariable =>
            Array.Find(variables, v => v.Name == name);
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>
    /// The real ActivateGameObject also has recursive, resetOnExit and everyFrame options; this
    /// stub has none of them, so it sets the flag once on entering the state and never restores it
    /// on exit.
    /// </summary>
    public class ActivateGameObject : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmBool activate;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            if (target != null)
                target.SetActive(activate.Value);
            Finish();
        }
    }

    public class FindChild : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString childName;
        public FsmGameObject storeResult;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            Transform child = target != null ? target.transform.Find(childName.Value) : null;
            storeResult.Value = child != null ? child.gameObject : null;
            Finish();
        }
    }

    public class PlayAudioEvent : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmObject audioClip;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            AudioSource source = target != null ? target.GetComponent<AudioSource>() : null;
            if (source != null)
                source.PlayOneShot(audioClip.Value as AudioClip);
            Finish();
        }
    }

    /// <summary>
    /// The real SetStringValue and SetBoolValue also offer an everyFrame option; here each copies
    /// its value once on entering the state and finishes at once.
    /// </summary>
    public class SetStringValue : FsmStateAction
    {
        public FsmString stringVariable;
        public FsmString stringValue;

        public override void OnEnter()
        {
            stringVariable.Value = stringValue.Value;
            Finish();
        }
    }

    public class SetBoolValue : FsmStateAction
    {
        public FsmBool boolVariable;
        public FsmBool boolValue;

        public override void OnEnter()
        {
            boolVariable.Value = boolValue.Value;
            Finish();
        }
    }
}
