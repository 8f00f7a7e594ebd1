// Stand-in for UnityEngine's object model (not Unity's code): objects with Unity's null semantics,
// game objects, components, transforms, behaviours and the static engine loop that drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.ScheduleDestroy(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }

        // Game objects and components destroy their hierarchy; plain assets are only marked.
        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate(original, parent, worldPositionStays, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate(original, null, false, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate(original, parent, false, true, (position, rotation));
        public static Object Instantiate(Object original) => Instantiate(original, null, false, false);

        // The copy is parented before it wakes, so a copy under an inactive parent stays asleep.
        static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool parented, (Vector3, Quaternion)? pose = null)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component component)
                return ((GameObject)Instantiate(component.gameObject, parent, worldPositionStays, parented, pose)).GetComponent(component.GetType());
            if (original is not GameObject go)
            {
                var asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            var clone = go.CloneHierarchy(null, map);
            clone.name = go.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component copied && copied is not Transform)
                    Remap(copied, map);
            if (parented) clone.transform.SetParent(parent, worldPositionStays, false);
            if (pose is var (position, rotation)) clone.transform.SetPositionAndRotation(position, rotation);
            clone.ActivateTree();
            return clone;
        }

        // A plain copy of an asset; assets with arrays override this to copy them.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(id), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, ++nextId);
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            var type = copy.GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            foreach (var field in fields)
            {
                var value = field.GetValue(copy);
                if (value is Object obj && map.TryGetValue(obj, out var mapped)) field.SetValue(copy, mapped);
                else if (value is Array array && !field.FieldType.GetElementType()!.IsValueType)
                {
                    var cloneArray = (Array)array.Clone();
                    for (int i = 0; i < cloneArray.Length; i++)
                        if (cloneArray.GetValue(i) is Object item && map.TryGetValue(item, out var m)) cloneArray.SetValue(m, i);
                    field.SetValue(copy, cloneArray);
                }
                else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var cloneList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) cloneList.Add(item is Object o && map.TryGetValue(o, out var m) ? m : item);
                    field.SetValue(copy, cloneList);
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Own(type)).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.Objects.SelectMany(o => o.Own(typeof(T))).Cast<T>().Concat(Engine.Assets.OfType<T>()).Where(o => o).Distinct().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool activeSelf_ = true;
        internal bool awakened, persistent;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Every object reports the one active scene here, unlike Unity, where an object reports
        /// the scene it belongs to, which for DontDestroyOnLoad objects is a separate scene.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            this.components.Add(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            this.components[0].gameObject = this;
            Engine.Objects.Add(this);
            awakened = true;
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool wasActive = activeInHierarchy;
            activeSelf_ = value;
            if (!wasActive && activeInHierarchy) ActivateTree();
            else if (wasActive && !activeInHierarchy) DeactivateTree();
        }

        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var b in components.ToArray().OfType<Behaviour>()) b.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.ActivateTree();
        }

        void DeactivateTree()
        {
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.DeactivateTree();
            foreach (var b in components.ToArray().OfType<Behaviour>()) b.Sleep();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return null;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.TakeOver(transform);
                components[0] = replacement;
                return replacement;
            }
            foreach (var required in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (var t in new[] { required.m_Type0, required.m_Type1 })
                    if (t != null && !GetComponent(t)) AddComponent(t);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        internal IEnumerable<Component> Own(Type type) => components.Where(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(Type type) => Own(type).FirstOrDefault();
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public bool TryGetComponent(Type type, out Component component) => component = GetComponent(type);
        public Component[] GetComponents(Type type) => Own(type).ToArray();
        public T[] GetComponents<T>() => Own(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Own(typeof(T)).Cast<T>()); }

        IEnumerable<GameObject> Tree(bool includeInactive) =>
            includeInactive || activeInHierarchy
                ? new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree(includeInactive)))
                : Enumerable.Empty<GameObject>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own(typeof(T))).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own(type)).ToArray();

        IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestry(false).SelectMany(g => g.Own(type)).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestry(includeInactive).SelectMany(g => g.Own(typeof(T))).Cast<T>().ToArray();

        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// The options argument is ignored, so a message that no component handles passes silently,
        /// while Unity logs an error for it under RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var b in components.ToArray().OfType<MonoBehaviour>())
                if (b) Engine.Send(b, methodName, value);
        }

        /// <summary>
        /// The name is matched whole against every active object, so a path such as "Parent/Child"
        /// finds nothing here, unlike Unity, where Find accepts a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(o => o.activeInHierarchy && o.name == name);

        internal GameObject CloneHierarchy(Transform parent, Dictionary<Object, Object> map)
        {
            var clone = (GameObject)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(clone, Engine.NextCloneId());
            typeof(GameObject).GetField(nameof(components), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(clone, new List<Component>());
            clone.awakened = false;
            map[this] = clone;
            Engine.Objects.Add(clone);
            foreach (var component in components.Where(c => c))
            {
                var copy = component.CloneComponent();
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[component] = copy;
            }
            var transformCopy = clone.transform;
            transformCopy.children.Clear();
            transformCopy.parentTransform = parent;
            parent?.children.Add(transformCopy);
            foreach (var child in transform.children) child.gameObject.CloneHierarchy(transformCopy, map);
            clone.awakened = true;
            return clone;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            var own = transform;
            Engine.Objects.Remove(this);
            foreach (var child in own.children.ToArray()) child.gameObject.DestroyNow();
            // The transform goes last, so OnDestroy still sees the object whole.
            foreach (var component in components.Where(c => c != own).ToArray()) component.Teardown();
            own.parentTransform?.children.Remove(own);
            own.Teardown();
            destroyed = true;
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go?.transform;
        public new string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);

        internal virtual Component CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, Engine.NextCloneId());
            return copy;
        }

        internal virtual void Teardown()
        {
            destroyed = true;
            go?.components.Remove(this);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { go?.DestroyNow(); return; }
            if (this is Behaviour b) b.Sleep();
            Teardown();
        }
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        internal bool awoken, enabledCalled, started;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (!awoken || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) { if (!enabledCalled) { enabledCalled = true; Engine.Send(this, "OnEnable"); } }
                else if (enabledCalled) { enabledCalled = false; Engine.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => this && enabled_ && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (destroyed || !gameObject.awakened || !gameObject.activeInHierarchy) return;
            if (!awoken) { awoken = true; Engine.Register(this); Engine.Send(this, "Awake"); }
            if (!destroyed && enabled_ && !enabledCalled && gameObject.activeInHierarchy) { enabledCalled = true; Engine.Send(this, "OnEnable"); }
        }

        internal void Sleep()
        {
            if (enabledCalled) { enabledCalled = false; Engine.Send(this, "OnDisable"); }
            (this as MonoBehaviour)?.StopAllCoroutines();
        }

        internal override void Teardown()
        {
            bool wasAwake = awoken;
            base.Teardown();
            if (wasAwake) Engine.Send(this, "OnDestroy", null, true);
        }

        internal override Component CloneComponent()
        {
            var copy = (Behaviour)base.CloneComponent();
            copy.awoken = copy.enabledCalled = copy.started = false;
            return copy;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub throws when the behaviour is not active and enabled, whereas Unity logs
            // this message as an error and returns null without throwing.
            if (!isActiveAndEnabled) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var coroutine = new Coroutine(this, routine);
            routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => StopCoroutine(routines.FirstOrDefault(r => r.Root == routine));
        public void StopAllCoroutines() { foreach (var r in routines.ToArray()) r.Done = true; routines.Clear(); }


        internal override Component CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            typeof(MonoBehaviour).GetField(nameof(routines), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, new List<Coroutine>());
            return copy;
        }
    }

    public class YieldInstruction { }
    // A running coroutine: a stack of enumerators, resumed by the engine loop.
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        internal readonly IEnumerator Root;
        object waitingOn;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }

        int lastFrame = -1;

        /// <summary>
        /// Only null and a nested Coroutine make it wait: any other yielded value, such as yield
        /// return 0, gives false, so a coroutine started during Update resumes again in the same
        /// frame's coroutine pass, unlike Unity, which treats such values as null and waits a
        /// frame.
        /// </summary>
        bool Waiting() => waitingOn switch
        {
            null => lastFrame == Time.frameCount,
            Coroutine c => !c.Done,
            _ => false,
        };

        // Resumed once a frame: after a yielded null on the next frame, after a nested coroutine when it is done.
        internal void Advance()
        {
            if (Done || (lastFrame >= 0 && Waiting())) return;
            waitingOn = null;
            lastFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                if (!owner) { Finish(); return; }
                var top = stack.Peek();
                bool more;
                // As in Unity, an exception ends the coroutine and is logged; the loop goes on.
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = current;
                return;
            }
            Finish();
        }

        void Finish() { Done = true; owner.routines.Remove(this); }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at true in this stub, while in Unity it is false whenever the editor is not in
        /// play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
    }

    public static class Debug
    {
        public static readonly List<string> Messages = new();
        static void Write(string level, object message) { var line = "[" + level + "] " + message; Messages.Add(line); Console.WriteLine(line); }
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    // The stand-in's engine loop: one static entry point advances time and sends the messages.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> Assets = new();
        static readonly List<Behaviour> behaviours = new();
        static readonly List<(Object target, float at)> pendingDestroys = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static readonly Dictionary<Type, int> orders = new();
        static float fixedAccumulator;
        static int cloneIds = 1 << 24;
        public static event Action BeforeFixedStep, AfterFixedStep, BeforeUpdate, EndOfFrame;

        internal static int NextCloneId() => ++cloneIds;
        internal static void Register(Behaviour b) => behaviours.Add(b);
        internal static void ScheduleDestroy(Object obj, float at) => pendingDestroys.Add((obj, at));

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out var order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = method;
        }

        public static bool Handles(Behaviour b, string message) => Method(b.GetType(), message) != null;

        // Sends a message to one behaviour; an exception in it is logged, as Unity does.
        public static void Send(Behaviour target, string message, object argument = null, bool evenIfDestroyed = false)
        {
            if (target is not MonoBehaviour || (!evenIfDestroyed && !target)) return;
            var method = Method(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, method.GetParameters().Length == 1 ? new[] { argument } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static Behaviour[] Live()
        {
            behaviours.RemoveAll(b => !b);
            return behaviours.Where(b => b.isActiveAndEnabled).OrderBy(b => Order(b.GetType())).ToArray();
        }

        static void StartPending(Behaviour[] live)
        {
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
        }

        // Runs one frame of the given length: fixed steps, Update, coroutines, LateUpdate, OnGUI, destroys.
        public static void Step(float deltaTime = 1f / 60f)
        {
            // What was destroyed between frames is gone before this frame starts anything.
            ProcessDestroys();
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            StartPending(Live());
            fixedAccumulator += Time.deltaTime;
            float frameEnd = Time.time + Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                float frameDelta = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                BeforeFixedStep?.Invoke();
                foreach (var b in Live()) if (b.isActiveAndEnabled && b.started) Send(b, "FixedUpdate");
                AfterFixedStep?.Invoke();
                Time.deltaTime = frameDelta;
                Time.inFixedTimeStep = false;
            }
            Time.time = frameEnd;
            BeforeUpdate?.Invoke();
            var live = Live();
            StartPending(live);
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in Live()) if (b is MonoBehaviour m) foreach (var r in m.routines.ToArray()) r.Advance();
            foreach (var b in Live()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            // OnGUI is sent once a frame with a Repaint event only, while Unity calls it several
            // times a frame, at least for Layout and Repaint and once more for each input event.
            foreach (var b in Live()) if (b.isActiveAndEnabled && Handles(b, "OnGUI")) { Event.current = new Event(EventType.Repaint); Send(b, "OnGUI"); }
            EndOfFrame?.Invoke();
            ProcessDestroys();
        }

        static void ProcessDestroys()
        {
            var due = pendingDestroys.Where(p => p.at <= Time.time + 1e-5f).ToList();
            pendingDestroys.RemoveAll(due.Contains);
            foreach (var (target, _) in due) if (target) target.DestroyNow();
        }

        // Runs frames covering the given game time.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / deltaTime));
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        // Destroys every object (or, like a scene change, all but DontDestroyOnLoad ones) and rewinds time.
        public static void Reset(bool keepPersistent = false)
        {
            foreach (var o in Objects.ToArray()) if (o && o.transform.parent == null && !(keepPersistent && o.persistent)) o.DestroyNow();
            if (!keepPersistent) { Objects.Clear(); behaviours.Clear(); Assets.Clear(); }
            pendingDestroys.Clear();
            Time.time = Time.fixedTime = Time.unscaledTime = 0f; Time.frameCount = 0; Time.timeScale = 1f; fixedAccumulator = 0f;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        Vector3 localPosition_;
        Quaternion localRotation_ = Quaternion.identity;
        Vector3 localScale_ = Vector3.one;
        public bool hasChanged { get; set; }

        internal void TakeOver(Transform old)
        {
            gameObject = old.gameObject;
            parentTransform = old.parentTransform;
            children = old.children;
            foreach (var child in children) child.parentTransform = this;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            localPosition_ = old.localPosition_; localRotation_ = old.localRotation_; localScale_ = old.localScale_;
            old.destroyed = true;
        }

        internal override Component CloneComponent()
        {
            var copy = (Transform)base.CloneComponent();
            copy.children = new List<Transform>();
            return copy;
        }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c && c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform newParent, bool worldPositionStays) => SetParent(newParent, worldPositionStays, true);
        internal void SetParent(Transform newParent, bool worldPositionStays, bool wake)
        {
            if (newParent == parentTransform) return;
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.rotation = rotation;
                this.position = position;
                var parentScale = newParent ? newParent.lossyScale : Vector3.one;
                localScale_ = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            if (wake && !wasActive && gameObject.activeInHierarchy) gameObject.ActivateTree();
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        public Vector3 localPosition { get => localPosition_; set { localPosition_ = value; hasChanged = true; } }
        public Quaternion localRotation { get => localRotation_; set { localRotation_ = value; hasChanged = true; } }
        public Vector3 localScale { get => localScale_; set { localScale_ = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => localRotation_.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix =>
            parentTransform == null ? Matrix4x4.TRS(localPosition_, localRotation_, localScale_)
                                    : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition_, localRotation_, localScale_);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition_ : parentTransform.TransformPoint(localPosition_);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation_ : parentTransform.rotation * localRotation_;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform == null ? localScale_ : Vector3.Scale(parentTransform.lossyScale, localScale_);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene active = new() { name = "StandInScene" };
        public static Scene GetActiveScene() => active;
    }
}
