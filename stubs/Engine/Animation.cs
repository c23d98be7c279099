// Stand-in for the engine (Unity): Animator with its parameters, layers and named states. No clip
// is played; the game's poses come from whoever moves the bones. Written for this project so the
// plug-in's code can run outside the engine; own code written from the callers, not copied from
// anywhere.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial struct AnimatorStateInfo
    {
        /// <summary>0 when the layer has no state.</summary>
        public int shortNameHash { get; internal set; }
    }

    /// <summary>
    /// Parameters and layers are declared through the stand-in-only AddParameter and AddLayer (the
    /// engine reads them from a controller asset). Play makes a state current at once, so a layer
    /// is never in a transition.
    /// </summary>
    public partial class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly List<string> layers = new List<string> { "Base Layer" };
        private readonly Dictionary<int, string> states = new Dictionary<int, string>();

        public AnimatorControllerParameter[] parameters => declared.ToArray();

        /// <summary>FNV-1a (32-bit) over the UTF-8 bytes, as a signed int.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty)) { hash ^= b; hash *= 16777619; }
            return unchecked((int)hash);
        }

        /// <summary>Stand-in only: declares a controller parameter.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            declared.Add(new AnimatorControllerParameter { name = name, type = type });
            values[StringToHash(name)] = 0f;
        }

        /// <summary>Stand-in only: adds a layer and returns its index.</summary>
        public int AddLayer(string name) { layers.Add(name); return layers.Count - 1; }

        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);

        /// <summary>Unknown parameters read as 0 and ignore writes.</summary>
        public float GetFloat(int id) => values.TryGetValue(id, out float value) ? value : 0f;
        public void SetFloat(string name, float value) { if (values.ContainsKey(StringToHash(name))) values[StringToHash(name)] = value; }

        public void Play(string stateName, int layer = -1) => states[layer < 0 ? 0 : layer] = stateName;

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { shortNameHash = states.TryGetValue(layerIndex, out string state) ? StringToHash(state) : 0 };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    }
}
