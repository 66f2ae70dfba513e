// Stand-in for the host: UnityEngine's object model (objects, hierarchy, components, messages,
// coroutines, Instantiate/Destroy), its math value types, and a frame loop the tests drive by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly List<Object> _pendingDestroy = new();
    internal bool destroyed;

    public virtual string name { get; set; }

    // Destroyed objects compare equal to null, like Unity's overloaded operators.
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object obj) => Alive(obj);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
    private static bool Alive(Object obj) => obj is not null && !obj.destroyed;

    // Deferred to the end of the current (or next) StandInPlayerLoop.Step.
    public static void Destroy(Object obj)
    {
        if (Alive(obj)) _pendingDestroy.Add(obj);
    }

    public static void DontDestroyOnLoad(Object obj) { }

    internal static void FlushDestroys()
    {
        while (_pendingDestroy.Count > 0)
        {
            Object[] batch = _pendingDestroy.ToArray();
            _pendingDestroy.Clear();
            foreach (Object obj in batch) obj.DestroyNow();
        }
    }

    internal virtual void DestroyNow() => destroyed = true;

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, (position, rotation));

    private static T Clone<T>(T original, Transform parent, (Vector3 position, Quaternion rotation)? pose) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        GameObject root = GameObject.CopyTree(source, parent, map);
        root.name = source.name + "(Clone)";
        if (pose is { } p) root.transform.SetLocalPositionAndRotation(p.position, p.rotation);
        foreach ((Object from, Object to) in map)
        {
            if (from is Component component && component is not Transform) CopyFields(component, (Component)to, map);
        }
        GameObject.SyncTree(root);
        return (T)map[original];
    }

    // Copies what Unity serializes: public or [SerializeField] fields, not [NonSerialized],
    // readonly or delegate fields, declared below MonoBehaviour/Behaviour/Component.
    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(Fields))
            {
                if ((field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && !field.IsInitOnly
                    && !field.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }
    }

    // References into the copied hierarchy point at the copies; arrays and lists of them are new.
    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        Type type = value?.GetType();
        if (value is Object obj) return map.TryGetValue(obj, out Object copy) ? copy : obj;
        if (value is Array array && typeof(Object).IsAssignableFrom(type.GetElementType()))
        {
            var result = (Array)array.Clone();
            for (int i = 0; i < result.Length; i++) result.SetValue(Remap(array.GetValue(i), map), i);
            return result;
        }
        if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
        {
            var result = (IList)Activator.CreateInstance(type);
            foreach (object item in list) result.Add(Remap(item, map));
            return result;
        }
        return value;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Live.Add(this);
    }

    public Transform transform { get; }
    public GameObject gameObject => this;
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy =>
        activeSelf && (transform.parentNode is null || transform.parentNode.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        SyncTree(this);
    }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.Sync();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

    // Calls the method on every MonoBehaviour here, passing the value when it takes a parameter.
    public void SendMessage(string methodName, object value, SendMessageOptions options)
    {
        bool received = false;
        foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
        {
            MethodInfo method = MonoBehaviour.FindMethod(behaviour.GetType(), methodName, 1);
            if (method is null) continue;
            method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null,
                method.GetParameters().Length == 1 ? new[] { value } : null, null);
            received = true;
        }
        // This stub throws when no receiver is found under RequireReceiver. Unity only logs an
        // error and carries on.
        if (!received && options == SendMessageOptions.RequireReceiver)
            throw new InvalidOperationException($"SendMessage {methodName} has no receiver on '{name}'.");
    }

    // Depth-first, self first, children in order (a snapshot per level).
    internal IEnumerable<GameObject> Tree(bool includeInactive = true)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (Transform child in transform.children.ToArray())
        {
            foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    // Runs Awake/OnEnable/OnDisable wherever the active state no longer matches.
    internal static void SyncTree(GameObject root)
    {
        foreach (GameObject g in root.Tree())
        {
            foreach (MonoBehaviour behaviour in g.components.OfType<MonoBehaviour>().ToArray()) behaviour.Sync();
        }
    }

    internal static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
        Transform from = source.transform, to = copy.transform;
        map[source] = copy;
        map[from] = to;
        to.parentNode = parent;
        parent?.children.Add(to);
        to.SetLocalPositionAndRotation(from.localPosition, from.localRotation);
        to.localScale = from.localScale;
        foreach (Component component in source.components)
        {
            if (component is Transform) continue;
            var clone = (Component)Activator.CreateInstance(component.GetType(), true);
            clone.gameObject = copy;
            if (component is Behaviour behaviour) ((Behaviour)clone).isEnabled = behaviour.isEnabled;
            copy.components.Add(clone);
            map[component] = clone;
        }
        foreach (Transform child in from.children.ToArray()) CopyTree(child.gameObject, to, map);
        return copy;
    }

    internal override void DestroyNow()
    {
        if (destroyed) return;
        List<GameObject> tree = Tree().ToList();
        foreach (GameObject g in tree)
        {
            foreach (Component component in g.components.ToArray()) component.DestroyNow();
        }
        transform.parentNode?.children.Remove(transform);
        transform.parentNode = null;
        foreach (GameObject g in tree)
        {
            g.destroyed = true;
            Live.Remove(g);
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public void SendMessage(string methodName, object value, SendMessageOptions options) =>
        gameObject.SendMessage(methodName, value, options);

    internal override void DestroyNow()
    {
        if (destroyed) return;
        (this as MonoBehaviour)?.Shutdown();
        destroyed = true;
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    internal bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            isEnabled = value;
            (this as MonoBehaviour)?.Sync();
        }
    }
}

public class MonoBehaviour : Behaviour
{
    private const BindingFlags Methods = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
    private readonly List<(Stack<IEnumerator> stack, int frame)> _coroutines = new();
    private bool _awoken, _running, _started;

    // Runs to the first yield now, then one step per frame; a yielded IEnumerator runs nested.
    public void StartCoroutine(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        var entry = (stack, StandInPlayerLoop.FrameCount);
        _coroutines.Add(entry);
        if (!Advance(stack)) _coroutines.Remove(entry);
    }

    public void StopAllCoroutines() => _coroutines.Clear();

    /// <summary>
    /// Any yielded value other than an IEnumerator, including null, only makes the coroutine wait
    /// one frame. Unity instead honors wait objects such as WaitForSeconds. StartCoroutine here
    /// also returns nothing, where Unity returns a Coroutine.
    /// </summary>
    private static bool Advance(Stack<IEnumerator> stack)
    {
        while (stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            if (!top.MoveNext()) stack.Pop();
            else if (top.Current is IEnumerator nested) stack.Push(nested);
            else return true;
        }
        return false;
    }

    internal static MethodInfo FindMethod(Type type, string name, int maxParameters)
    {
        for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (MethodInfo method in t.GetMethods(Methods))
            {
                if (method.Name == name && method.GetParameters().Length <= maxParameters) return method;
            }
        }
        return null;
    }

    private void Send(string message)
    {
        if (!_messages.TryGetValue((GetType(), message), out MethodInfo method))
            _messages[(GetType(), message)] = method = FindMethod(GetType(), message, 0);
        method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    internal void Sync()
    {
        if (destroyed) return;
        if (!gameObject.activeInHierarchy) _coroutines.Clear();
        else if (!_awoken)
        {
            _awoken = true;
            Send("Awake");
        }
        bool on = !destroyed && enabled && gameObject.activeInHierarchy;
        if (on && !_running)
        {
            _running = true;
            Send("OnEnable");
        }
        else if (!on && _running)
        {
            _running = false;
            Send("OnDisable");
        }
    }

    internal void Shutdown()
    {
        if (_running)
        {
            _running = false;
            Send("OnDisable");
        }
        if (_awoken) Send("OnDestroy");
        _coroutines.Clear();
    }

    internal void RunStart()
    {
        if (!_running || _started) return;
        _started = true;
        Send("Start");
    }

    internal void RunMessage(string message)
    {
        if (_running && _started) Send(message);
    }

    // Coroutines started during this frame wait for the next one.
    internal void RunCoroutines()
    {
        foreach (var entry in _coroutines.ToArray())
        {
            if (gameObject.activeInHierarchy && entry.frame < StandInPlayerLoop.FrameCount
                && _coroutines.Contains(entry) && !Advance(entry.stack))
            {
                _coroutines.Remove(entry);
            }
        }
    }
}

public sealed class Transform : Component
{
    internal Transform parentNode;
    internal readonly List<Transform> children = new();

    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => parentNode; set => SetParent(value); }
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public int GetSiblingIndex() => parentNode?.children.IndexOf(this) ?? 0;

    public bool IsChildOf(Transform ancestor)
    {
        for (Transform t = this; t is not null; t = t.parentNode)
        {
            if (ReferenceEquals(t, ancestor)) return true;
        }
        return false;
    }

    // '/'-separated path of direct children matched by exact name, inactive ones included.
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.children.Find(child => child.name == part);
            if (current is null) return null;
        }
        return current;
    }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        parentNode?.children.Remove(this);
        parentNode = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            localRotation = parent is null ? worldRotation : Inverse(parent.rotation) * worldRotation;
            Vector3 s = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(worldScale.x / s.x, worldScale.y / s.y, worldScale.z / s.z);
        }
        GameObject.SyncTree(gameObject);
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        this.localPosition = localPosition;
        this.localRotation = localRotation;
    }

    public Vector3 position
    {
        get => parentNode is null ? localPosition : parentNode.TransformPoint(localPosition);
        set => localPosition = parentNode is null ? value : parentNode.InverseTransformPoint(value);
    }

    public Quaternion rotation => parentNode is null ? localRotation : parentNode.rotation * localRotation;

    public Vector3 lossyScale => parentNode is null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);

    // Scale, then rotation, then position, through every parent.
    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 p = localRotation * Vector3.Scale(localScale, point) + localPosition;
        return parentNode is null ? p : parentNode.TransformPoint(p);
    }

    private Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 p = Inverse(localRotation) * ((parentNode is null ? point : parentNode.InverseTransformPoint(point)) - localPosition);
        return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
    }

    private static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
}

public class SpriteRenderer : Component
{
    public Color color = Color.white;
}

public class AudioClip : Object { }

public class AudioSource : Behaviour
{
    public AudioClip clip;

    public AudioClip lastPlayed { get; private set; }

    /// <summary>
    /// PlayOneShot plays nothing in this stub. It only records the clip in lastPlayed, a member
    /// Unity's AudioSource does not have, so tests can read which clip was requested.
    /// </summary>
    public void PlayOneShot(AudioClip clip) => lastPlayed = clip;
}

public class Rigidbody2D : Component
{
    /// <summary>
    /// No physics runs in this stub, so linearVelocity is only stored and never moves the object,
    /// unlike Unity's simulated Rigidbody2D.
    /// </summary>
    public Vector2 linearVelocity { get; set; }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// CreateInstance only constructs the object in this stub and sends no messages. Unity's
    /// ScriptableObject.CreateInstance calls Awake and OnEnable on the new instance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

// The frame loop: Start, Update, coroutines, LateUpdate, then the deferred Destroys.
public static class StandInPlayerLoop
{
    public static int FrameCount;

    public static void Step()
    {
        FrameCount++;
        foreach (MonoBehaviour behaviour in Behaviours()) behaviour.RunStart();
        foreach (MonoBehaviour behaviour in Behaviours()) behaviour.RunMessage("Update");
        foreach (MonoBehaviour behaviour in Behaviours()) behaviour.RunCoroutines();
        foreach (MonoBehaviour behaviour in Behaviours()) behaviour.RunMessage("LateUpdate");
        Object.FlushDestroys();
    }

    private static MonoBehaviour[] Behaviours() =>
        GameObject.Live.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
}

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => default;
}

public record struct Vector3(float x, float y, float z = 0f)
{
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    // Unity's order: around z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new(q.x, q.y, q.z), t = 2f * Cross(u, v);
        return v + q.w * t + Cross(u, t);
    }

    private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    private static Quaternion Axis(float ax, float ay, float az, float degrees)
    {
        float half = degrees * Mathf.Deg2Rad / 2f, s = MathF.Sin(half);
        return new(ax * s, ay * s, az * s, MathF.Cos(half));
    }
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
    public static Color red => new(1f, 0f, 0f);
    public static Color green => new(0f, 1f, 0f);
    public static Color blue => new(0f, 0f, 1f);
}

public static class Mathf
{
    public const float Rad2Deg = 180f / MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
}

public static class Random
{
    /// <summary>
    /// The generator is seeded with a fixed value, so every run draws the same sequence. Unity
    /// seeds its Random differently on each launch.
    /// </summary>
    private static readonly System.Random _rng = new(12345);

    public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);

    // max is exclusive; an empty range gives min.
    public static int Range(int min, int max) => max > min ? _rng.Next(min, max) : min;
}
