// Stand-in for the game's assembly (RoR2): character models, child locators, item display rule
// sets and limb matchers. Written for this project so the plug-in can run outside the game; own
// code, shaped after the calls its callers in src/ make.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        public ItemDisplayRuleSet itemDisplayRuleSet;

        /// <summary>
        /// Puts rule sets on one model. Dispose gives the model back the set this switcher first
        /// replaced, unless someone else has switched it since.
        /// </summary>
        public sealed class ItemDisplaySetSwitcher : IDisposable
        {
            private CharacterModel model;
            private ItemDisplayRuleSet replaced, applied;
            private bool switched;

            public ItemDisplaySetSwitcher(CharacterModel characterModel) => model = characterModel;

            public void SwitchItemDisplayRuleSet(ItemDisplayRuleSet ruleSet)
            {
                if (!model) return;
                if (!switched)
                {
                    replaced = model.itemDisplayRuleSet;
                    switched = true;
                }
                model.itemDisplayRuleSet = ruleSet;
                applied = ruleSet;
            }

            public void Dispose()
            {
                if (switched && model && model.itemDisplayRuleSet == applied) model.itemDisplayRuleSet = replaced;
                model = null;
            }
        }
    }

    public enum ItemDisplayRuleType
    {
        ParentedPrefab,
        LimbMask
    }

    /// <summary>Places one item part on the model child named childName.</summary>
    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public string childName;
        public Vector3 localPos;
        public Vector3 localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        /// <summary>One rule group per item or equipment asset.</summary>
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
        private Dictionary<UnityEngine.Object, DisplayRuleGroup> runtimeRuleGroups;
        /// <summary>The array the runtime table was built from; a new array makes it stale.</summary>
        private KeyAssetRuleGroup[] runtimeSource;

        /// <summary>
        /// Builds the runtime lookup from key asset to rule group, one group per step; the first
        /// group of an asset wins and groups without an asset are skipped.
        /// </summary>
        public IEnumerator GenerateRuntimeValuesAsync()
        {
            var source = keyAssetRuleGroups ?? Array.Empty<KeyAssetRuleGroup>();
            var table = new Dictionary<UnityEngine.Object, DisplayRuleGroup>();
            foreach (var group in source)
            {
                if (group.keyAsset && !table.ContainsKey(group.keyAsset)) table.Add(group.keyAsset, group.displayRuleGroup);
                yield return null;
            }
            runtimeRuleGroups = table;
            runtimeSource = source;
        }

        /// <summary>The generated group for an asset; an empty group before generation or when absent.</summary>
        public DisplayRuleGroup FindDisplayRuleGroup(UnityEngine.Object keyAsset)
        {
            if (!keyAsset || runtimeRuleGroups == null || runtimeSource != keyAssetRuleGroups) return default;
            return runtimeRuleGroups.TryGetValue(keyAsset, out var group) ? group : default;
        }
    }

    /// <summary>Named transforms of a model that item rules and effects attach to.</summary>
    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs.Length;

        public string FindChildName(int childIndex) =>
            childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;

        public Transform FindChild(string childName)
        {
            foreach (var pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }

        public void AddChild(string childName, Transform transform)
        {
            var pairs = transformPairs;
            Array.Resize(ref pairs, pairs.Length + 1);
            pairs[pairs.Length - 1] = new NameTransformPair { name = childName, transform = transform };
            transformPairs = pairs;
        }
    }

    /// <summary>
    /// Moves an item's limb parts onto named model limbs. Start records each part's length to the
    /// next part, which scaleLimbs stretches toward the next target.
    /// </summary>
    public class LimbMatcher : MonoBehaviour
    {
        [Serializable]
        public struct LimbPair
        {
            public Transform originalTransform;
            public string targetChildLimb;
            public float originalLimbLength;
            public Transform targetTransform;
        }

        public bool scaleLimbs = true;
        public LimbPair[] limbPairs = Array.Empty<LimbPair>();

        private void Start()
        {
            for (var i = 0; i + 1 < limbPairs.Length; i++)
            {
                Transform from = limbPairs[i].originalTransform, to = limbPairs[i + 1].originalTransform;
                if (from && to) limbPairs[i].originalLimbLength = Vector3.Distance(from.position, to.position);
            }
        }
    }
}
