// Stand-in for the game's assembly (RoR2): character bodies, their model locator, the Acolyte
// model swap and skins. Written for this project so the plug-in can run outside the game; own
// code, shaped after the calls its callers in src/ make.
using System;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
    }

    /// <summary>Points a body at the transform of its visible model.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    /// <summary>Holds the Acolyte's own model object under the body's model.</summary>
    public class AcolyteBodySwapController : MonoBehaviour
    {
        public GameObject acolyteModel;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
    }

    /// <summary>The skins a model can wear and the one it wears now.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex;

        /// <summary>Raised with the applied index every time a skin is applied.</summary>
        public event Action<int> onSkinApplied;

        /// <summary>
        /// Makes the skin at index current and raises onSkinApplied, as a player's pick does; an
        /// index out of range is stored and raised all the same.
        /// </summary>
        public void ApplySkin(int index)
        {
            currentSkinIndex = index;
            onSkinApplied?.Invoke(index);
        }
    }
}
