// Stand-in for the Silksong.FsmUtil mod library: extension methods that find, add and copy
// PlayMaker states, transitions, actions and variables, plus the LambdaAction they add.
using System;
using HutongGames.PlayMaker;
using Silksong.FsmUtil.Actions;
using UnityEngine;

namespace Silksong.FsmUtil
{
    public static class FsmUtil
    {
        public static PlayMakerFSM GetFsmPreprocessed(this GameObject go, string fsmName)
        {
            foreach (PlayMakerFSM fsm in go.GetComponents<PlayMakerFSM>())
            {
                if (fsm.FsmName != fsmName)
                    continue;
                if (!fsm.Fsm.preprocessed)
                    fsm.Preprocess();
                return fsm;
            }
            return null;
        }

        public static FsmState GetState(this PlayMakerFSM fsm, string stateName) => fsm.Fsm.GetState(stateName);

        public static FsmState AddState(this PlayMakerFSM fsm, string stateName)
        {
            var state = new FsmState(fsm.Fsm) { Name = stateName };
            fsm.Fsm.States = [.. fsm.Fsm.States, state];
            return state;
        }

        // Actions are copied memberwise; transitions become new objects with the same targets.
        public static FsmState CopyState(this PlayMakerFSM fsm, string fromState, string toState)
        {
            FsmState from = fsm.GetState(fromState);
            FsmState copy = fsm.AddState(toState);
            copy.Actions = Array.ConvertAll(from.Actions, a => a?.Copy());
            copy.Transitions = Array.ConvertAll(from.Transitions, t => new FsmTransition
            {
                FsmEvent = t.FsmEvent, ToState = t.ToState, ToFsmState = t.ToFsmState
            });
            copy.SaveActions();
            return copy;
        }

        public static void AddTransition(this FsmState state, string eventName, string toState) =>
            state.Transitions = [.. state.Transitions, NewTransition(eventName, toState)];

        public static void AddGlobalTransition(this PlayMakerFSM fsm, string eventName, string toState) =>
            fsm.Fsm.GlobalTransitions = [.. fsm.Fsm.GlobalTransitions, NewTransition(eventName, toState)];

        public static void AddAction(this FsmState state, FsmStateAction action) =>
            InsertAction(state, action, state.Actions.Length);

        public static void AddMethod(this FsmState state, Action method) =>
            state.AddLambdaMethod(finish => { method(); finish(); });

        public static void InsertMethod(this FsmState state, Action method, int index) =>
            InsertAction(state, new LambdaAction { Method = finish => { method(); finish(); } }, index);

        public static void AddLambdaMethod(this FsmState state, Action<Action> method) =>
            state.AddAction(new LambdaAction { Method = method });

        public static FsmGameObject GetGameObjectVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.GameObjectVariables, (v, a) => v.GameObjectVariables = a);

        public static FsmObject GetObjectVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.ObjectVariables, (v, a) => v.ObjectVariables = a);

        public static FsmInt GetIntVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.IntVariables, (v, a) => v.IntVariables = a);

        public static FsmFloat GetFloatVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.FloatVariables, (v, a) => v.FloatVariables = a);

        public static FsmBool GetBoolVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.BoolVariables, (v, a) => v.BoolVariables = a);

        public static FsmString GetStringVariable(this PlayMakerFSM fsm, string name) =>
            GetOrAdd(fsm, name, v => v.StringVariables, (v, a) => v.StringVariables = a);

        private static FsmTransition NewTransition(string eventName, string toState) =>
            new() { FsmEvent = FsmEvent.GetFsmEvent(eventName), ToState = toState };

        // Edits also update the state's saved action data, so a later Preprocess keeps them.
        private static void InsertAction(FsmState state, FsmStateAction action, int index)
        {
            state.Actions = [.. state.Actions[..index], action, .. state.Actions[index..]];
            state.SaveActions();
        }

        private static T GetOrAdd<T>(PlayMakerFSM fsm, string name, Func<FsmVariables, T[]> get,
            Action<FsmVariables, T[]> set) where T : NamedVariable, new()
        {
            FsmVariables variables = fsm.FsmVariables;
            T variable = Array.Find(get(variables), v => v.Name == name);
            if (variable == null)
            {
                variable = new T { Name = name };
                set(variables, [.. get(variables), variable]);
            }
            return variable;
        }
    }
}

namespace Silksong.FsmUtil.Actions
{
    // Runs a delegate on state entry; the delegate gets Finish to call now or later.
    public class LambdaAction : FsmStateAction
    {
        public Action<Action> Method;

        public override void OnEnter() => Method(Finish);
    }
}
