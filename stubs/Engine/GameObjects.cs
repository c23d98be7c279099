// Stand-in for the engine (Unity): GameObject, Component, Behaviour, MonoBehaviour and Coroutine.
// The lifecycle calls (Awake, OnEnable, OnDisable, OnDestroy, Start, LateUpdate) are made by
// EngineHost as the engine makes them. Written for this project so the plug-in's code can run
// outside the engine; own code written from the callers, not copied from anywhere.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeState = true, assetRoot;
        private readonly Transform transformComponent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transformComponent = new Transform();
            Attach(transformComponent);
        }

        public Transform transform => transformComponent;
        /// <summary>
        /// Any int is stored here, while the engine accepts only layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => activeState;
        public bool activeInHierarchy => activeState && (transformComponent.parentTransform == null || transformComponent.parentTransform.gameObject.activeInHierarchy);

        /// <summary>True when the hierarchy's root was turned into a prefab asset by EngineHost.MakeAsset.</summary>
        internal bool IsAsset => transformComponent.Root.gameObject.assetRoot;

        public Scene scene => new Scene(!destroyed && !IsAsset);

        public void SetActive(bool value)
        {
            if (activeState == value) return;
            bool before = activeInHierarchy;
            activeState = value;
            if (before != activeInHierarchy)
            {
                if (value) EngineHost.Activate(this);
                else EngineHost.Deactivate(this);
            }
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A behaviour added to an object active in hierarchy gets Awake and, if enabled,
        /// OnEnable before this returns; on an inactive object, Awake waits for activation.</summary>
        public Component AddComponent(Type componentType)
        {
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"AddComponent: {componentType} is not a concrete component type.");
            if (componentType == typeof(Transform))
            {
                Debug.LogError("Can't add component 'Transform' because one is already added to the game object.");
                return null;
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is Behaviour behaviour && activeInHierarchy) EngineHost.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>Depth-first over this object and its descendants; inactive ones only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transformComponent.children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            Collect(this, includeInactive, results);
            return results.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.components)
                if (component is T match) results.Add(match);
            foreach (Transform child in gameObject.transformComponent.children) Collect(child.gameObject, includeInactive, results);
        }

        /// <summary>This object, then its ancestors; inactive ones only when asked.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform current = transformComponent; current != null; current = current.parentTransform)
            {
                if (!includeInactive && !current.gameObject.activeInHierarchy) continue;
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        internal override string GetName() => owner != null ? owner.name : base.GetName();

        internal override void SetName(string value)
        {
            if (owner != null) owner.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => owner != null ? owner.GetComponent<T>() : default;
        public Component GetComponent(Type type) => owner?.GetComponent(type);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner != null ? owner.GetComponentInChildren<T>(includeInactive) : default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner != null ? owner.GetComponentsInChildren<T>(includeInactive) : Array.Empty<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => owner != null ? owner.GetComponentInParent<T>(includeInactive) : default;
    }

    public partial class Behaviour : Component
    {
        private bool enabledState = true;
        [NonSerialized] internal bool awoken, enableCalled, started;

        /// <summary>Changing it on an awake behaviour active in hierarchy calls OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                if (awoken && owner != null && owner.activeInHierarchy)
                {
                    if (value) EngineHost.Enable(this);
                    else EngineHost.Disable(this);
                }
            }
        }

        public bool isActiveAndEnabled => enabledState && owner != null && owner.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now; yield null resumes it on the next frame, a
        /// yielded IEnumerator runs nested and a yielded Coroutine is waited for. Deactivating the
        /// object or destroying the behaviour stops it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public sealed partial class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Coroutine waitingFor;
        private int resumeFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => !done && Time.frameCount >= resumeFrame && (waitingFor == null || waitingFor.done);

        internal void Step()
        {
            waitingFor = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    done = true;
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingFor = top.Current as Coroutine;
                // Every other yielded value, whatever its type, resumes the routine on the next
                // frame here, while the engine holds wait objects such as WaitForSeconds for their
                // full time.
                resumeFrame = Time.frameCount + 1;
                return;
            }
            done = true;
        }
    }
}
