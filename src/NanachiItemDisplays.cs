/*
 * Gives a replacement character look its own copy of the item display rules and its own anchor
 * transforms, so equipped-item visuals follow the new body's bones. PreparePrefab runs once per
 * character model: it creates one alias transform per locator child, registers it with the
 * ChildLocator, and builds a rule set whose parented rules point at those aliases with per-item
 * adjustments. Bind then ties the aliases to the live donor bones, and LateUpdate moves them each
 * frame, picks the rule set and drives limb-following item parts. Restore switches back to the
 * original rules, but only for the visual that bound them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace AcolyteNanachi
{
    /// <summary>
    /// Order 650 makes this LateUpdate run after lower-ordered scripts' LateUpdate calls in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(650)]
    internal sealed class NanachiItemDisplays : MonoBehaviour
    {
        /// <summary>
        /// Rest data for one alias transform, fixed at prefab preparation and reused on every bind.
        /// </summary>
        [Serializable]
        public sealed class Anchor
        {
            public string Name = string.Empty;
            /// <summary>
            /// Name of the acolyte-model bone that drives this alias; it is the first value
            /// returned by Map.
            /// </summary>
            public string Donor = string.Empty;
            public float Scale = 1f;
            public Transform Alias;
            public Transform Original;
            /// <summary>
            /// Offset from the donor bone to the placement reference, in the acolyte root's local
            /// space; zero for hands, head, neck, or when no donor bone is found.
            /// </summary>
            public Vector3 RestOffset;
            /// <summary>
            /// Orientation of the placement reference relative to the acolyte root's rotation.
            /// </summary>
            public Quaternion RestRotation;
            /// <summary>
            /// Set by Map for names it has no role for; such anchors skip the copied-bone lookup
            /// and sit exactly on their target.
            /// </summary>
            public bool Direct;
        }

        /// <summary>
        /// Per-bind pairing of an anchor with the transform it follows; Offset and Rotation are in
        /// that target's local frame.
        /// </summary>
        private sealed class LiveAnchor
        {
            internal Anchor Definition;
            internal Transform Target;
            internal Vector3 Offset;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Marks alias children; names starting with it are excluded when collecting locator names.
        /// </summary>
        internal const string AliasPrefix = "NanachiItem_";
        private const string BonePrefix = "ValveBiped.Bip01_";
        public ItemDisplayRuleSet OriginalRules;
        public ItemDisplayRuleSet NanachiRules;
        public Transform SourceRoot;
        public Transform AnchorRoot;
        public Anchor[] Anchors = Array.Empty<Anchor>();
        private CharacterModel characterModel;
        private CharacterModel.ItemDisplaySetSwitcher switcher;
        private Transform visual;
        private LiveAnchor[] live = Array.Empty<LiveAnchor>();
        private bool applied;
        private bool rulesReady;
        private bool generatingRules;
        /// <summary>
        /// Last seen child list of each alias, indexed like Anchors, used to notice when item
        /// instances are added or removed.
        /// </summary>
        private Transform[][] itemChildren = Array.Empty<Transform[]>();
        private LimbMatcher[] limbMatchers = Array.Empty<LimbMatcher>();
        /// <summary>
        /// Returns early when the model lacks a rule set or ChildLocator, or already has this
        /// component. Locator names come from both transformPairs and FindChildName over every
        /// index, and are deduplicated and sorted. OrderBy reads the whole name list before the
        /// loop starts, so aliases added with AddChild inside the loop are not visited.
        /// </summary>
        internal static void PreparePrefab(CharacterModel model, GameObject acolyteModel)
        {
            if (!model || !model.itemDisplayRuleSet || !acolyteModel || model.GetComponent<NanachiItemDisplays>()) return;
            ChildLocator locator = model.GetComponent<ChildLocator>();
            if (!locator) return;
            NanachiItemDisplays behavior = model.gameObject.AddComponent<NanachiItemDisplays>();
            behavior.OriginalRules = model.itemDisplayRuleSet;
            behavior.SourceRoot = acolyteModel.transform;
            GameObject root = new("Nanachi item anchors");
            root.transform.SetParent(model.transform, false);
            behavior.AnchorRoot = root.transform;
            // Donor bones keyed by name; for duplicate names the first in hierarchy order wins.
            Dictionary<string, Transform> donorBones = acolyteModel.GetComponentsInChildren<Transform>(true).GroupBy(bone => bone.name).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            List<Anchor> anchors = new();
            foreach (string name in locator.transformPairs.Select(pair => pair.name)
                .Concat(Enumerable.Range(0, locator.Count).Select(locator.FindChildName)).Where(name => !string.IsNullOrEmpty(name) && !name.StartsWith(AliasPrefix, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal))
            {
                Transform original = locator.FindChild(name);
                if (!original) continue;
                (string donor, string bone, float scale, bool direct) = Map(name);
                Transform source = donorBones.TryGetValue(donor, out Transform donorBone) ? donorBone : original;
                // For hands, head and neck the donor bone itself is the reference, giving a zero
                // RestOffset.
                Transform reference = name is "HandL" or "HandR" or "Head" or "Neck" ? source : original;
                GameObject alias = new(AliasPrefix + name);
                alias.transform.SetParent(root.transform, false);
                alias.layer = original.gameObject.layer;
                locator.AddChild(alias.name, alias.transform);
                anchors.Add(new()
                {
                    Name = name,
                    Donor = donor,
                    Alias = alias.transform,
                    Original = original,
                    RestOffset = acolyteModel.transform.InverseTransformVector(reference.position - source.position),
                    RestRotation = Quaternion.Inverse(acolyteModel.transform.rotation) * reference.rotation,
                    Scale = scale,
                    Direct = direct
                });
            }
            behavior.Anchors = anchors.ToArray();
            Dictionary<string, Anchor> aliases = anchors.ToDictionary(entry => entry.Name, StringComparer.Ordinal);
            // Rules are edited on a copy so OriginalRules stays available for switching back.
            ItemDisplayRuleSet rules = Instantiate(behavior.OriginalRules);
            rules.name = "Nanachi " + behavior.OriginalRules.name;
            rules.keyAssetRuleGroups = behavior.OriginalRules.keyAssetRuleGroups.Select(group => {
                ItemDisplayRule[] sourceRules = group.displayRuleGroup.rules ?? Array.Empty<ItemDisplayRule>();
                string itemName = group.keyAsset ? group.keyAsset.name : string.Empty;
                // For these two items all non-Head parented rules are kept but only the last
                // Head-parented rule is kept.
                if (itemName is "CritGlasses" or "CritGlassesVoid")
                    sourceRules = sourceRules.Where(rule => rule.ruleType != ItemDisplayRuleType.ParentedPrefab || rule.childName != "Head").Concat(sourceRules.Where(rule => rule.ruleType == ItemDisplayRuleType.ParentedPrefab && rule.childName == "Head").Reverse().Take(1)).ToArray();
                group.displayRuleGroup.rules = sourceRules.Select(rule => {
                    // Only parented rules whose child has an alias are retargeted; others are
                    // returned unchanged.
                    if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || !aliases.TryGetValue(rule.childName, out Anchor anchor)) return rule;
                    rule.childName = AliasPrefix + anchor.Name;
                    // Counteract the silhouette difference while keeping the donor's coordinates.
                    if (itemName is "CritGlasses" or "CritGlassesVoid") { rule.localPos = new(-0.1f, 0.23f, 0f); rule.localScale *= 0.68f; }
                    else if (itemName == "AttackSpeedOnCrit" && anchor.Name == "Head") { rule.localPos *= 0.55f; rule.localScale *= 0.3f; }
                    else if (itemName == "Hoof") { rule.localPos += Quaternion.Inverse(anchor.RestRotation) * (Vector3.up * (0.12f / anchor.Scale)); rule.localScale *= 0.75f; }
                    // Restore the short head of the Nanachi silhouette.
                    if (anchor.Name is "Head" or "HeadCenter") {
                        // The position is rotated into the acolyte root frame, stretched there,
                        // and rotated back. With identity RestRotation, a localPos of (0, 0.1, 0)
                        // becomes (0, 0.13, 0). Because this runs after the item edits above, the
                        // fixed glasses position is stretched too.
                        Vector3 local = anchor.RestRotation * rule.localPos;
                        local.y *= 1.3f;
                        local.z *= 1.04f;
                        rule.localPos = Quaternion.Inverse(anchor.RestRotation) * local;
                    }
                    // These offsets are added after the head stretch, so they are not stretched
                    // themselves.
                    if (itemName == "AttackSpeedOnCrit" && anchor.Name == "Head") rule.localPos += Quaternion.Inverse(anchor.RestRotation) * (new Vector3(0f, 0.12f, 0.2f) / anchor.Scale);
                    else if (itemName == "SprintArmor" && anchor.Name == "LowerArmL") rule.localPos += Quaternion.Inverse(anchor.RestRotation) * (Vector3.left * (0.06f / anchor.Scale));
                    return rule;
                }).ToArray();
                return group;
            }).ToArray();
            behavior.NanachiRules = rules;
            NanachiSkinPlugin.Log.LogInfo($"Prepared Nanachi item displays: {anchors.Count} aliases; {rules.keyAssetRuleGroups.Length} item/equipment groups.");
        }
        /// <summary>
        /// Looks for the component on the model or its parents; does nothing when the prefab was
        /// never prepared.
        /// </summary>
        internal static void Bind(Transform gameRoot, Transform donorRoot, Transform[] donorBones)
        {
            NanachiItemDisplays behavior = gameRoot.GetComponentInParent<NanachiItemDisplays>();
            if (!behavior || !behavior.NanachiRules) return;
            behavior.BindInstance(donorRoot, donorBones);
        }
        /// <summary>
        /// With no owner given, any bound visual is reverted.
        /// </summary>
        internal static void Restore(Transform gameRoot, Transform owner = null)
        {
            NanachiItemDisplays behavior = gameRoot ? gameRoot.GetComponentInParent<NanachiItemDisplays>() : null;
            // Only the visual that owns these anchors may revert them.
            if (behavior != null && (!owner || behavior.visual == owner)) behavior.RestoreInstance();
        }
        /// <summary>
        /// Builds the live anchor list for a new donor instance. ToDictionary throws if two donor
        /// bones, or two weapon visual bones, share a name.
        /// </summary>
        private void BindInstance(Transform donorRoot, Transform[] donorBones)
        {
            characterModel ??= GetComponent<CharacterModel>();
            if (!characterModel) return;
            switcher ??= new(characterModel);
            visual = donorRoot;
            Dictionary<string, Transform> copiedBones = donorBones.ToDictionary(bone => bone.name, StringComparer.Ordinal);
            Dictionary<string, Transform> weaponBones = donorRoot.GetComponentsInChildren<Transform>(true)
                .Where(bone => bone.name.StartsWith("Nanachi visual ", StringComparison.Ordinal)).ToDictionary(bone => bone.name.Substring("Nanachi visual ".Length), bone => bone, StringComparer.Ordinal);
            List<LiveAnchor> runtime = new();
            foreach (Anchor anchor in Anchors)
            {
                bool weapon = anchor.Name.StartsWith("Weapon", StringComparison.Ordinal);
                // Target priority: for anchors whose names start with Weapon, the donor's "Nanachi
                // visual" bone named after the original transform; then the copied donor bone
                // unless the anchor is Direct; otherwise the original locator transform.
                Transform target = weapon && weaponBones.TryGetValue(anchor.Original.name, out Transform weaponBone) ? weaponBone : !anchor.Direct && copiedBones.TryGetValue(Map(anchor.Name).Humanoid, out Transform copiedBone) ? copiedBone : anchor.Original;
                // Exact anchors sit on their target with no offset or extra rotation.
                bool exact = weapon || anchor.Direct || target == anchor.Original;
                // The rest offset is scaled by the anchor's scale. For example, a RestOffset of
                // (0, 0.2, 0) with Chest's 0.85 gives (0, 0.17, 0). The head tweak below is added
                // after this scaling.
                Vector3 restPosition = anchor.RestOffset * anchor.Scale;
                if (anchor.Name is "Head" or "HeadCenter") restPosition += new Vector3(0f, 0.035f, 0.018f);
                // Maps the source-root frame into the target's local frame at bind time. Composing
                // it with RestRotation makes target.rotation times Rotation reproduce the
                // reference orientation in the root frame.
                Quaternion restRotation = Quaternion.Inverse(target.rotation) * SourceRoot.rotation;
                runtime.Add(new()
                {
                    Definition = anchor,
                    Target = target,
                    Offset = exact ? Vector3.zero : restRotation * restPosition,
                    Rotation = exact ? Quaternion.identity : restRotation * anchor.RestRotation
                });
            }
            live = runtime.ToArray();
            // Fresh null entries make the next UpdateItemLimbs treat every alias as changed, so
            // limb matchers are rescanned.
            itemChildren = new Transform[Anchors.Length][];
            // Aliases are placed at once so rules switched in this call attach items to correct
            // positions.
            UpdateAnchors();
            applied = true;
            // After the game finishes loading, runtime values are generated asynchronously once,
            // and the guard prevents a second coroutine. Before loading finishes, the rules are
            // marked ready and switched in directly.
            if (!rulesReady && RoR2Application.loadFinished) { if (!generatingRules) StartCoroutine(PrepareRuntimeRules()); }
            else { rulesReady = true; switcher.SwitchItemDisplayRuleSet(NanachiRules); }
        }
        private IEnumerator PrepareRuntimeRules()
        {
            generatingRules = true;
            yield return NanachiRules.GenerateRuntimeValuesAsync();
            rulesReady = true;
            generatingRules = false;
            // The bind may have been restored, or the source hidden, while generation was running,
            // so the switch only happens if it still applies.
            if (applied && visual && SourceRoot.gameObject.activeInHierarchy) switcher?.SwitchItemDisplayRuleSet(NanachiRules);
        }
        private void LateUpdate()
        {
            if (!applied || !visual) return;
            UpdateAnchors();
            // When the acolyte source hierarchy is inactive the original rules are put back; the
            // switch only happens when the current set differs.
            ItemDisplayRuleSet current = SourceRoot.gameObject.activeInHierarchy ? NanachiRules : OriginalRules;
            if (rulesReady && characterModel && characterModel.itemDisplayRuleSet != current)
                switcher?.SwitchItemDisplayRuleSet(current);
            if (current == NanachiRules) UpdateItemLimbs();
        }
        /// <summary>
        /// Item parts driven by a LimbMatcher are posed each frame onto alias transforms instead of
        /// the original limbs.
        /// </summary>
        private void UpdateItemLimbs()
        {
            bool changed = false;
            for (int i = 0; i < Anchors.Length; i++)
            {
                Transform alias = Anchors[i].Alias;
                int count = alias.childCount;
                Transform[] seen = itemChildren[i];
                bool same = seen != null && seen.Length == count;
                // Children are compared by identity and index, so any add, remove or reorder
                // counts as a change.
                for (int childIndex = 0; same && childIndex < count; childIndex++) same = seen[childIndex] == alias.GetChild(childIndex);
                if (!same)
                {
                    Transform[] children = new Transform[count];
                    for (int childIndex = 0; childIndex < count; childIndex++) children[childIndex] = alias.GetChild(childIndex);
                    itemChildren[i] = children;
                    changed = true;
                }
            }
            if (changed)
            {
                limbMatchers = AnchorRoot.GetComponentsInChildren<LimbMatcher>(true);
                ChildLocator locator = GetComponent<ChildLocator>();
                foreach (LimbMatcher matcher in limbMatchers)
                    for (int pair = 0; pair < matcher.limbPairs.Length; pair++)
                    {
                        // Targets are rewritten through the array element so the matcher's own
                        // entry changes. Limbs without an alias keep their existing target.
                        Transform target = locator.FindChild(AliasPrefix + matcher.limbPairs[pair].targetChildLimb);
                        if (target) matcher.limbPairs[pair].targetTransform = target;
                    }
            }
            foreach (LimbMatcher matcher in limbMatchers)
            {
                if (!matcher || !matcher.isActiveAndEnabled) continue;
                LimbMatcher.LimbPair[] pairs = matcher.limbPairs;
                for (int pair = 0; pair < pairs.Length; pair++)
                {
                    LimbMatcher.LimbPair limb = pairs[pair];
                    if (!limb.originalTransform || !limb.targetTransform) continue;
                    limb.originalTransform.SetPositionAndRotation(limb.targetTransform.position, limb.targetTransform.rotation);
                    // The y scale stretches the limb to reach the next pair's target. For example,
                    // an original length of 0.5 and a distance of 0.4 give a y scale of 0.8. The
                    // small threshold avoids dividing by a zero length.
                    if (matcher.scaleLimbs && pair + 1 < pairs.Length && pairs[pair + 1].targetTransform && limb.originalLimbLength > 0.00001f)
                    {
                        Vector3 scale = limb.originalTransform.localScale;
                        scale.y = Vector3.Distance(limb.targetTransform.position, pairs[pair + 1].targetTransform.position) / limb.originalLimbLength;
                        limb.originalTransform.localScale = scale;
                    }
                }
            }
        }
        private void UpdateAnchors()
        {
            Vector3 sourceScale = SourceRoot.lossyScale;
            foreach (LiveAnchor entry in live)
            {
                if (!entry.Target || !entry.Definition.Alias) continue;
                Transform alias = entry.Definition.Alias;
                // The offset is scaled per axis by the source's world scale before being rotated
                // by the target.
                alias.SetPositionAndRotation(entry.Target.position + entry.Target.rotation * Vector3.Scale(entry.Offset, sourceScale), entry.Target.rotation * entry.Rotation);
                Vector3 parentScale = alias.parent.lossyScale;
                float scale = entry.Definition.Scale;
                // Dividing by the parent's world scale leaves the alias at about sourceScale times
                // the anchor scale in world space, ignoring rotation or skew in the parent.
                alias.localScale = new(sourceScale.x * scale / parentScale.x, sourceScale.y * scale / parentScale.y, sourceScale.z * scale / parentScale.z);
            }
        }
        private void RestoreInstance()
        {
            // The original rules are only switched back if this instance had applied its own.
            // Clearing applied and visual stops LateUpdate from moving aliases, which stay where
            // they were last placed.
            if (applied && characterModel && OriginalRules) switcher?.SwitchItemDisplayRuleSet(OriginalRules);
            applied = false;
            visual = null;
            live = Array.Empty<LiveAnchor>();
        }
        private void OnDestroy()
        {
            switcher?.Dispose();
        }
        /// <summary>
        /// Maps a locator child name to a donor bone name, a ValveBiped-style humanoid name, an
        /// alias scale, and the Direct flag. Tail names are not prefixed.
        /// </summary>
        private static (string Bone, string Humanoid, float Scale, bool Direct) Map(string name)
        {
            string humanoid = string.Empty, bone = string.Empty;
            float scale = 1f;
            bool direct = false;
            switch (name)
            {
                case "Head": case "HeadCenter": bone = "head"; humanoid = "Head1"; scale = 1.2f; break;
                case "Neck": bone = "neck"; humanoid = "Neck1"; scale = 0.85f; break;
                case "Chest": bone = "chest"; humanoid = "Spine4"; scale = 0.85f; break;
                case "Stomach": bone = "stomach"; humanoid = "Spine"; scale = 0.8f; break;
                case "Pelvis": bone = "pelvis"; humanoid = "Pelvis"; scale = 0.85f; break;
                case "Tail": bone = "tail_M_01"; humanoid = "tail 1"; scale = 0.8f; break;
                case "TailEnd": bone = "tail_M_05"; humanoid = "tail 4"; scale = 0.8f; break;
                case "Hair": case "PonyTailBase": case "PonyTailMiddle": case "PonyTailTip": bone = "head"; humanoid = "Head1"; scale = 0.55f; break;
                default:
                    if (name.StartsWith("Chestrope", StringComparison.Ordinal) || name.StartsWith("Necklace", StringComparison.Ordinal)) { bone = "chest"; humanoid = "Spine4"; scale = 0.8f; break; }
                    // Any name not ending in L counts as right. For example, LowerArmL gives
                    // lower_armL, ValveBiped.Bip01_L_Forearm and scale 0.68.
                    string side = name.EndsWith("L", StringComparison.Ordinal) ? "L" : "R";
                    string role = name.Length > 1 ? name.Substring(0, name.Length - 1) : name;
                    switch (role)
                    {
                        case "Clavicle": bone = "clavicle" + side; humanoid = side + "_Clavicle"; scale = 0.8f; break;
                        case "UpperArm": bone = "upper_arm" + side; humanoid = side + "_UpperArm"; scale = 0.68f; break;
                        case "LowerArm": bone = "lower_arm" + side; humanoid = side + "_Forearm"; scale = 0.68f; break;
                        case "Hand": bone = "hand" + side; humanoid = side + "_Hand"; scale = 0.8f; break;
                        case "Thigh": bone = "thigh" + side; humanoid = side + "_Thigh"; scale = 0.65f; break;
                        case "Calf": bone = "calf" + side; humanoid = side + "_Calf"; scale = 0.65f; break;
                        case "Foot": bone = "foot" + side; humanoid = side + "_Foot"; scale = 0.85f; break;
                        default: direct = true; break;
                    }
                    break;
            }
            if (humanoid.Length > 0 && !humanoid.StartsWith("tail ", StringComparison.Ordinal)) humanoid = BonePrefix + humanoid;
            return (bone, humanoid, scale, direct);
        }
    }
}
