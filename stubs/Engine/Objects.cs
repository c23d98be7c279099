// Stand-in for the engine (Unity): the Object base class with its null semantics, Destroy and
// Instantiate, ScriptableObject, Debug, Time and the attributes and scene handle the plug-in uses.
// Written for this project so the plug-in's code can run outside the engine; own code written from
// the callers, not copied from anywhere.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and converts to false,
    /// although the C# reference stays non-null. Destroy is deferred like the engine's: the object
    /// stays usable until the end of the current EngineHost.Frame (or the next one, when called
    /// between frames); DestroyImmediate destroys at once.
    /// </summary>
    public partial class Object
    {
        private static int nextId;
        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed, destroyQueued, dying;
        [NonSerialized] private string objectName = string.Empty;

        public Object()
        {
            instanceId = ++nextId;
            EngineHost.Track(this);
        }

        public string name { get => GetName(); set => SetName(value); }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? string.Empty;

        internal static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>A field-by-field copy registered as a new object.</summary>
        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = copy.destroyQueued = copy.dying = false;
            EngineHost.Track(copy);
            return copy;
        }

        public static void Destroy(Object obj) => EngineHost.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);

        /// <summary>
        /// Copies an object. A GameObject (or a component's GameObject) is cloned with its children
        /// and components; component fields are copied by reflection, and references to objects
        /// inside the copied hierarchy point to their copies. Other objects are copied field by field.
        /// The copy's name ends in "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)EngineHost.Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object =>
            (T)EngineHost.Clone(original, parent, worldPositionStays);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>Set by EngineHost.Frame; all zero before the first frame and after EngineHost.Reset.</summary>
    public static partial class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Orders Start and LateUpdate: lower values first, then the order of creation.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Valid for objects in the running world, invalid for prefab assets.</summary>
    public partial struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid) => this.valid = valid;

        public bool IsValid() => valid;
    }
}
