// Stand-in for the engine (Unity): EngineHost plays the engine's player loop and object bookkeeping
// for the stand-in. It exists only in the stand-in; its public members are Frame, MakeAsset,
// RegisterAsset and Reset. Written for this project so the plug-in's code can run outside the
// engine; own code written from the callers, not copied from anywhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Every object not yet destroyed, by instance id (so in order of creation).</summary>
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.Ordinal);
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();
        private static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> plainTypes = new Dictionary<Type, bool>();

        /// <summary>
        /// One frame of the player loop: sets Time.deltaTime, advances Time.time and Time.frameCount,
        /// runs pending Start calls, resumes coroutines, runs
        /// LateUpdate on enabled behaviours of active scene objects (by DefaultExecutionOrder, then
        /// creation), then destroys what Object.Destroy queued.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            // Time advances by exactly the given step, and frameCount by one, whereas Unity
            // measures deltaTime from real frame time.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (Behaviour behaviour in Ordered())
                if (Ticks(behaviour) && !behaviour.started) RunStart(behaviour);
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.done && !Object.IsNull(coroutine.owner) && !coroutine.owner.gameObject.IsAsset && coroutine.Ready) coroutine.Step();
            }
            Coroutines.RemoveAll(coroutine => coroutine.done);
            // Only LateUpdate runs each frame; Update and FixedUpdate are never called here,
            // unlike Unity, which calls Update on every enabled behaviour before resuming most
            // coroutines and calling LateUpdate. Work a behaviour does in Update therefore never
            // happens in this stub.
            foreach (Behaviour behaviour in Ordered())
            {
                if (!Ticks(behaviour)) continue;
                if (!behaviour.started) RunStart(behaviour);
                if (Ticks(behaviour)) Call(behaviour, "LateUpdate");
            }
            FlushDestroys();
        }

        /// <summary>
        /// Turns the hierarchy under root (detached from any parent) into a prefab asset: its
        /// scene is invalid and it is never ticked. Objects later parented under it become part of
        /// the asset; Instantiate of it gives scene objects.
        /// </summary>
        public static void MakeAsset(GameObject root)
        {
            if (Object.IsNull(root)) throw new ArgumentNullException(nameof(root));
            if (root.transform.parentTransform != null) root.transform.Reparent(null, true);
            root.assetRoot = true;
        }

        /// <summary>Makes Addressables.LoadAssetAsync answer asset for key.</summary>
        public static void RegisterAsset(string key, Object asset) => assets[key] = asset;

        /// <summary>Destroys every object (with OnDisable and OnDestroy as usual), forgets registered
        /// assets, placed colliders and coroutines, and sets Time back to zero.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Live.Values.OfType<GameObject>().Where(item => item.transform.parentTransform == null).ToArray())
                DestroyNow(root);
            FlushDestroys();
            foreach (Object item in Live.Values.ToArray()) DestroyNow(item);
            Live.Clear();
            Coroutines.Clear();
            pendingDestroy.Clear();
            assets.Clear();
            Shader.Loaded.Clear();
            Time.deltaTime = Time.time = 0f;
            Time.frameCount = 0;
        }

        internal static Object FindAsset(object key) =>
            key != null && assets.TryGetValue(key.ToString(), out Object asset) && !Object.IsNull(asset) ? asset : null;

        internal static void Track(Object item) => Live[item.instanceId] = item;

        private static bool Ticks(Behaviour behaviour) =>
            behaviour is MonoBehaviour && !Object.IsNull(behaviour) && behaviour.enableCalled
            && behaviour.owner.activeInHierarchy && !behaviour.owner.IsAsset;

        private static Behaviour[] Ordered() =>
            Live.Values.OfType<MonoBehaviour>().OrderBy(behaviour => Order(behaviour.GetType())).ToArray();

        private static int Order(Type type)
        {
            if (!executionOrder.TryGetValue(type, out int order))
                executionOrder[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        private static void RunStart(Behaviour behaviour)
        {
            behaviour.started = true;
            if (Call(behaviour, "Start") is IEnumerator routine) ((MonoBehaviour)behaviour).StartCoroutine(routine);
        }

        /// <summary>Calls a parameterless lifecycle method, public or private, declared on the
        /// behaviour's class or a base class below MonoBehaviour. Exceptions are logged, not thrown,
        /// as the engine does.</summary>
        private static object Call(Behaviour behaviour, string name)
        {
            Type type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type current = type; method == null && current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                    method = current.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            if (method == null || !(behaviour is MonoBehaviour)) return null;
            try { return method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
                return null;
            }
        }

        /// <summary>Awake (once), then OnEnable if the behaviour is enabled.</summary>
        internal static void Wake(Behaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
            if (behaviour.enabled && !Object.IsNull(behaviour) && behaviour.owner.activeInHierarchy) Enable(behaviour);
        }

        internal static void Enable(Behaviour behaviour)
        {
            if (behaviour.enableCalled) return;
            behaviour.enableCalled = true;
            Call(behaviour, "OnEnable");
        }

        internal static void Disable(Behaviour behaviour)
        {
            if (!behaviour.enableCalled) return;
            behaviour.enableCalled = false;
            Call(behaviour, "OnDisable");
        }

        /// <summary>The object has just become active in hierarchy: wakes its behaviours, then those of
        /// its children that are active themselves.</summary>
        internal static void Activate(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray())
                if (component is Behaviour behaviour && !Object.IsNull(behaviour) && gameObject.activeInHierarchy) Wake(behaviour);
            foreach (Transform child in gameObject.transform.children.ToArray())
                if (child.gameObject.activeSelf && child.gameObject.activeInHierarchy) Activate(child.gameObject);
        }

        /// <summary>The object has just become inactive in hierarchy: OnDisable and stopped coroutines
        /// for it and its children that were active.</summary>
        internal static void Deactivate(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (!(component is Behaviour behaviour)) continue;
                StopCoroutines(behaviour);
                Disable(behaviour);
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        private static void StopCoroutines(Behaviour behaviour)
        {
            foreach (Coroutine coroutine in Coroutines)
                if (ReferenceEquals(coroutine.owner, behaviour)) coroutine.done = true;
        }

        internal static void DestroyLater(Object item)
        {
            if (Object.IsNull(item) || item.destroyQueued) return;
            if (item is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            item.destroyQueued = true;
            pendingDestroy.Add(item);
        }

        private static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object item in batch) DestroyNow(item);
            }
        }

        /// <summary>A GameObject goes with its children: OnDisable on every enabled behaviour, then
        /// OnDestroy on every awoken one, then everything is marked destroyed.</summary>
        internal static void DestroyNow(Object item)
        {
            if (Object.IsNull(item) || item.dying) return;
            switch (item)
            {
                case GameObject gameObject:
                    List<GameObject> all = new List<GameObject>();
                    Gather(gameObject, all);
                    foreach (GameObject member in all) member.dying = true;
                    Behaviour[] behaviours = all.SelectMany(member => member.components).OfType<Behaviour>().ToArray();
                    foreach (Behaviour behaviour in behaviours) { StopCoroutines(behaviour); Disable(behaviour); }
                    foreach (Behaviour behaviour in behaviours)
                        if (behaviour.awoken && !behaviour.dying) { behaviour.dying = true; Call(behaviour, "OnDestroy"); }
                    gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                    gameObject.transform.parentTransform = null;
                    foreach (GameObject member in all)
                    {
                        foreach (Component component in member.components) Forget(component);
                        Forget(member);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    component.dying = true;
                    if (component is Behaviour single)
                    {
                        StopCoroutines(single);
                        Disable(single);
                        if (single.awoken) Call(single, "OnDestroy");
                    }
                    component.owner?.components.Remove(component);
                    Forget(component);
                    break;
                default:
                    Forget(item);
                    break;
            }
        }

        private static void Gather(GameObject gameObject, List<GameObject> all)
        {
            all.Add(gameObject);
            foreach (Transform child in gameObject.transform.children) Gather(child.gameObject, all);
        }

        private static void Forget(Object item)
        {
            item.destroyed = true;
            Live.Remove(item.instanceId);
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<object, object> map = new Dictionary<object, object>(ByReference.Instance);
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                CloneHierarchy(source, parent, worldPositionStays, map);
                return (Object)map[original];
            }
            Object copy = original.CloneShallow();
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static void CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Dictionary<object, object> map)
        {
            List<Component> copied = new List<Component>();
            GameObject Build(GameObject from, Transform under)
            {
                GameObject to = new GameObject(from.name) { layer = from.layer, activeState = from.activeState };
                map[from] = to;
                map[from.transform] = to.transform;
                to.transform.SetLocalPositionAndRotation(from.transform.localPosition, from.transform.localRotation);
                to.transform.localScale = from.transform.localScale;
                if (under != null) to.transform.Reparent(under, false);
                foreach (Component component in from.components)
                {
                    if (component is Transform) continue;
                    Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                    to.Attach(copy);
                    map[component] = copy;
                    copied.Add(component);
                }
                foreach (Transform child in from.transform.children) Build(child.gameObject, to.transform);
                return to;
            }
            GameObject root = Build(source, null);
            root.name = source.name + "(Clone)";
            foreach (Component component in copied) CopyFields(component, map[component], map);
            if (parent != null) root.transform.Reparent(parent, worldPositionStays);
            if (root.activeInHierarchy) Activate(root);
        }

        /// <summary>Copies every instance field except [NonSerialized] ones and delegates.</summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Private fields are copied too, unless marked [NonSerialized]. Unity's Instantiate
            // copies only public or [SerializeField] fields, and its other fields keep the values
            // the new object's own initialisation gives.
            foreach (FieldInfo field in Fields(from.GetType())) field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        /// <summary>Engine objects are remapped to their copies when they were copied; arrays, lists,
        /// structs and [Serializable] classes are copied deeply; other references are shared.</summary>
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object item) return map.TryGetValue(item, out object copy) ? copy : item;
            Type type = value.GetType();
            if (IsPlain(type) || value is string) return value;
            if (value is Array array)
            {
                if (array.Rank != 1 || IsPlain(type.GetElementType())) return array.Clone();
                Array result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value) list.Add(CopyValue(element, map));
                return list;
            }
            if (type.IsValueType)
            {
                object boxed = Activator.CreateInstance(type);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal))
            {
                if (map.TryGetValue(value, out object existing)) return existing;
                object copy = FormatterServices.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            // Other references, such as dictionaries or classes without [Serializable], end up
            // shared by original and copy here. Unity does not carry fields it cannot serialize
            // into the copy.
            return value;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] result)) return result;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType)) list.Add(field);
            return fields[type] = list.ToArray();
        }

        /// <summary>Primitives, enums and structs made only of them, which a plain copy duplicates.</summary>
        private static bool IsPlain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum) return true;
            if (!type.IsValueType) return false;
            if (plainTypes.TryGetValue(type, out bool plain)) return plain;
            plainTypes[type] = false;
            plain = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(field => IsPlain(field.FieldType));
            return plainTypes[type] = plain;
        }

        private sealed class ByReference : IEqualityComparer<object>
        {
            internal static readonly ByReference Instance = new ByReference();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }
    }
}
