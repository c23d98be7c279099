/*
 * Replaces a playable character's visible body with a custom skinned model whose bones copy the
 * game skeleton's rotations every frame. SetReference must run first: it records a rest pose, a
 * size scale and a movement ratio from a game model, kept per display flag. Attach then builds the
 * model under a hidden child of the game model, runs Setup with that reference, and activates it.
 * Each LateUpdate, Tick moves the pelvis, copies bone rotations, mirrors body visibility, moves
 * the game weapon into the new left hand, and steps the cape, cape contact, idle motion and tail
 * contact. Detach and OnDestroy return item displays and the weapon's original bones.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace AcolyteNanachi {
    /// <summary>
    /// A higher execution order makes LateUpdate run after scripts with the default order, so Tick
    /// reads game bone poses that those scripts may have changed that frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    sealed class NanachiVisual : MonoBehaviour {
        /// <summary>
        /// Every bone name in the loaded asset starts with this prefix; DonorIndex adds it, so
        /// callers pass short names such as "L_Hand".
        /// </summary>
        const string Prefix = "ValveBiped.Bip01_";
        /// <summary>
        /// Extra roll applied to the new wrist each frame before the weapon is placed, about a
        /// diagonal axis in the wrist's own frame, (0.707, 0, 0.707) after normalizing.
        /// </summary>
        const float GripRollDegrees = -12.5f;
        static readonly Vector3 GripRollAxis = new Vector3(1f, 0f, 1f).normalized;
        /// <summary>
        /// Keyed by the isDisplay flag; Attach falls back to the false entry when no entry exists
        /// for the requested flag.
        /// </summary>
        static readonly Dictionary<bool, ReferenceRig> References = new();
        /// <summary>
        /// Loaded once by Preload and shared by every instance; it stays null after a failed load,
        /// so the next Preload tries again.
        /// </summary>
        static NanachiAsset asset;
        static readonly int ForwardSpeed = Animator.StringToHash("forwardSpeed");
        static readonly int RightSpeed = Animator.StringToHash("rightSpeed");
        static readonly int WalkSpeed = Animator.StringToHash("walkSpeed");
        static readonly int EmptyState = Animator.StringToHash("Empty");
        static readonly int BufferEmptyState = Animator.StringToHash("BufferEmpty");
        /// <summary>
        /// One driver per mapped bone, sorted by asset bone index so parents are written before
        /// their children.
        /// </summary>
        Driver[] drivers = Array.Empty<Driver>();
        Transform originalModel, donorPelvis, originalPelvis;
        SkinnedMeshRenderer[] visualRenderers = Array.Empty<SkinnedMeshRenderer>();
        Vector3 restPelvis, restOriginalPelvis;
        /// <summary>
        /// Converts the game pelvis's displacement in model space into the new pelvis's local
        /// space; set from the reference in Setup.
        /// </summary>
        float pelvisMotionScale;
        /// <summary>
        /// originalBody's enabled flag is copied to the new renderers each frame; weaponRenderer is
        /// the game weapon whose bone array is swapped while attached.
        /// </summary>
        SkinnedMeshRenderer originalBody, weaponRenderer;
        (Transform Visual, Transform Game)[] weaponDrivers = Array.Empty<(Transform, Transform)>();
        /// <summary>
        /// The weapon renderer's bone array as it was before the swap; null once restored, which
        /// makes RestoreWeapon safe to call more than once.
        /// </summary>
        Transform[] originalWeaponBones;
        /// <summary>
        /// Wrist and middle-finger bones of the game rig (source) and the new rig (donor); both
        /// pairs define the grip point the weapon is moved between.
        /// </summary>
        Transform sourceWrist, sourceMiddle, donorWrist, donorMiddle;
        /// <summary>
        /// Grip point in this object's local space, updated by UpdateWeapon.
        /// </summary>
        internal Vector3 WeaponAdjustmentPivot { get; private set; }
        /// <summary>
        /// The grip roll expressed in this object's frame; identity until the first weapon update.
        /// </summary>
        internal Quaternion WeaponAdjustmentRotation { get; private set; } = Quaternion.identity;
        Animator sourceAnimator;
        bool hasLocomotionParameters;
        /// <summary>
        /// Stays -1 when there is no animator or the layer is missing, and CanAnticipateHeadTurn
        /// then returns true.
        /// </summary>
        int fullBodyLayer = -1;
        NanachiCape cape;
        NanachiCapeContact capeContact;
        NanachiSecondaryMotion secondaryMotion;
        NanachiTailGround tailGround;
        /// <summary>
        /// Rest pose of a game model taken in SetReference: bone positions and rotations relative
        /// to the model root, plus the size scale and pelvis movement ratio.
        /// </summary>
        sealed class ReferenceRig {
            internal float Scale, MovementRatio;
            internal readonly Dictionary<string, Vector3> Position = new(StringComparer.Ordinal);
            internal readonly Dictionary<string, Quaternion> Rotation = new(StringComparer.Ordinal);
        }
        /// <summary>
        /// Source is the new model's bone that gets written, Target is the game bone that gets
        /// read; RotationOffset maps the game rest rotation onto the new rest rotation.
        /// </summary>
        struct Driver {
            internal Transform Source, Target;
            internal Quaternion RotationOffset;
        }
        /// <summary>
        /// Returns true when the asset is already loaded; otherwise it loads from the "Assets"
        /// folder beside the plugin assembly, logs and returns false on any exception.
        /// </summary>
        internal static bool Preload() {
            if (asset != null) return true;
            try {
                var plugin = Path.GetDirectoryName(typeof(NanachiVisual).Assembly.Location)
                    ?? throw new InvalidOperationException("The plugin directory is unavailable.");
                asset = NanachiAsset.Load(Path.Combine(plugin, "Assets"));
                return true;
            } catch (Exception e) { Debug.LogError("Acolyte Nanachi could not load its model: " + e); return false; }
        }
        /// <summary>
        /// Calibrates from a game model in its current pose: every bone under the rig is stored in
        /// model-root space, so the model's own placement and turn do not matter.
        /// </summary>
        internal static bool SetReference(GameObject modelRoot, bool isDisplay) {
            if (!modelRoot || !Preload()) return false;
            var reference = new ReferenceRig();
            var modelTransform = modelRoot.transform; var modelRotationInverse = Quaternion.Inverse(modelTransform.rotation);
            var gameBones = FindGameBones(modelTransform);
            // Pelvis, head and left foot are needed for the size and movement ratios below;
            // without them nothing is stored.
            if (!gameBones.ContainsKey("pelvis") || !gameBones.ContainsKey("head") || !gameBones.ContainsKey("footL")) {
                Debug.LogWarning("Acolyte Nanachi could not calibrate the rig of " + modelRoot.name); return false;
            }
            foreach (var pair in gameBones) {
                reference.Position[pair.Key] = modelTransform.InverseTransformPoint(pair.Value.position);
                reference.Rotation[pair.Key] = modelRotationInverse * pair.Value.rotation;
            }
            // Game height is head height plus a fixed margin; scale is that over the asset height,
            // clamped to 0.8–1.7. Example: head at 1.57 gives 1.8, asset height 1.2 gives scale
            // 1.5.
            var gameHeight = reference.Position["head"].y + 0.23f;
            reference.Scale = Mathf.Clamp(gameHeight / asset.Bounds.size.y, .8f, 1.7f);
            // Movement ratio compares the scaled rest distance from the asset's first bone to its
            // left foot with the game pelvis-to-foot height (at least 0.1), clamped to 0.35–1.
            // Example: 0.5 × 1.5 / 1.0 = 0.75.
            var supportHeight = reference.Position["pelvis"].y - reference.Position["footL"].y;
            var donorStep = Vector3.Distance(asset.Bones[0].Position, DonorRestPositions()[DonorIndex("L_Foot")]);
            reference.MovementRatio = Mathf.Clamp(donorStep * reference.Scale / Mathf.Max(.1f, supportHeight), .35f, 1f);
            // A later calibration with the same flag replaces the earlier one.
            References[isDisplay] = reference;
            return true;
        }
        /// <summary>
        /// Returns true if a model is already attached, without adding a second one; false when the
        /// root is missing or the asset will not load.
        /// </summary>
        internal static bool Attach(GameObject modelRoot, bool isDisplay) {
            if (!modelRoot || !Preload() || modelRoot.GetComponentInChildren<NanachiVisual>(true)) {
                return !!modelRoot && Preload() && modelRoot.GetComponentInChildren<NanachiVisual>(true);
            }
            // Fails when no calibration for either flag has been stored.
            if (!References.TryGetValue(isDisplay, out var reference) && !References.TryGetValue(false, out reference)) return false;
            var host = new GameObject("Nanachi model") { layer = modelRoot.layer };
            // The host stays inactive while the component is added and set up, so OnEnable and
            // LateUpdate cannot run on a half-built model; activating it afterwards runs OnEnable,
            // which resets and poses it.
            host.SetActive(false);
            host.transform.SetParent(modelRoot.transform, false);
            NanachiVisual visual = null;
            try {
                visual = host.AddComponent<NanachiVisual>();
                visual.Setup(modelRoot.transform, reference);
                host.SetActive(true); return true;
            } catch (Exception e) {
                NanachiItemDisplays.Restore(modelRoot.transform, host.transform);
                visual?.RestoreWeapon();
                // The host never became active, so OnDestroy will not dispose the cape contact.
                visual?.capeContact?.Dispose();
                host.transform.SetParent(null, false); Destroy(host);
                Debug.LogError("Acolyte Nanachi could not attach its model: " + e); return false;
            }
        }
        /// <summary>
        /// Same teardown order as the failed Attach: deactivate first so LateUpdate stops,
        /// unparent, then destroy; OnDestroy repeats the restores, which RestoreWeapon tolerates.
        /// </summary>
        internal static void Detach(GameObject modelRoot) {
            if (!modelRoot) return;
            var visual = modelRoot.GetComponentInChildren<NanachiVisual>(true);
            if (!visual) return;
            NanachiItemDisplays.Restore(modelRoot.transform, visual.transform);
            visual.RestoreWeapon();
            visual.gameObject.SetActive(false);
            visual.transform.SetParent(null, false);
            Destroy(visual.gameObject);
        }
        /// <summary>
        /// Builds the new skeleton from the asset; each bone is parented to an earlier one, so
        /// parents must come before children in the asset's bone list.
        /// </summary>
        void Setup(Transform gameRoot, ReferenceRig reference) {
            originalModel = gameRoot;
            var gameBones = FindGameBones(gameRoot);
            var bones = new Transform[asset.Bones.Length];
            for (var i = 0; i < bones.Length; i++) {
                var donor = asset.Bones[i];
                var child = new GameObject(donor.Name) { layer = gameObject.layer };
                bones[i] = child.transform;
                bones[i].SetParent(donor.Parent < 0 ? transform : bones[donor.Parent], false);
                bones[i].SetLocalPositionAndRotation(donor.Position, donor.Rotation);
            }
            // The asset's first bone is treated as the pelvis and root of the moving skeleton.
            donorPelvis = bones[0];
            originalPelvis = gameBones["pelvis"];
            restOriginalPelvis = reference.Position["pelvis"];
            restPelvis = donorPelvis.localPosition;
            // Dividing by Scale cancels the host's scaling, so the world pelvis moves
            // MovementRatio times as far as the game pelvis. Example: ratio 0.75, scale 1.5 gives
            // 0.5; a 0.2 drop becomes 0.1 locally, 0.15 in world space.
            pelvisMotionScale = reference.MovementRatio / reference.Scale;
            var donorBounds = asset.Bounds;
            // The host is scaled and lifted so the asset's lowest point sits at the model root.
            // Example: bounds min y −0.1 at scale 1.5 lifts it by 0.15.
            transform.localScale = Vector3.one * reference.Scale;
            transform.localPosition = Vector3.down * (donorBounds.min.y * reference.Scale);
            // Fixed culling bounds, padded by one unit on every side so poses that reach past the
            // rest bounds stay drawn.
            var culling = new Bounds(donorBounds.center, donorBounds.size + new Vector3(2f, 2f, 2f));
            // Found by name; if absent, the new renderers keep their own enabled state.
            originalBody = gameRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(renderer => renderer.name == "acolyte_geo");
            visualRenderers = new SkinnedMeshRenderer[asset.Parts.Length];
            for (var partIndex = 0; partIndex < asset.Parts.Length; partIndex++) {
                var part = asset.Parts[partIndex];
                var visualObject = new GameObject(part.Mesh.name) { layer = gameObject.layer };
                visualObject.transform.SetParent(transform, false);
                var renderer = visualObject.AddComponent<SkinnedMeshRenderer>();
                visualRenderers[partIndex] = renderer;
                renderer.sharedMesh = part.Mesh;
                renderer.sharedMaterials = part.Materials;
                // All parts share one bone array, so one set of driven transforms deforms every
                // mesh.
                renderer.bones = bones;
                renderer.rootBone = transform;
                renderer.localBounds = culling;
                renderer.quality = SkinQuality.Bone4;
            }
            var rest = DonorRestPositions();
            var mapping = new List<(int Index, Driver Driver)>();
            // Skips silently when either bone or the game rest rotation is missing. With end bones
            // given, the new rest rotation is first turned so the bone's direction to its child
            // matches the game's, so limbs point alike at rest; near-zero directions skip that
            // turn.
            void Map(string donorName, string gameName, string donorEnd = null, string gameEnd = null) {
                var i = DonorIndex(donorName);
                if (i < 0 || !gameBones.TryGetValue(gameName, out var target)) return;
                if (!reference.Rotation.TryGetValue(gameName, out var gameRest)) return;
                var donorRest = asset.Bones[i].RestRotation;
                if (donorEnd != null && gameEnd != null && reference.Position.TryGetValue(gameEnd, out var gameEndPosition)) {
                    var donorDirection = rest[DonorIndex(donorEnd)] - rest[i];
                    var gameDirection = gameEndPosition - reference.Position[gameName];
                    if (donorDirection.sqrMagnitude > 1e-5f && gameDirection.sqrMagnitude > 1e-5f) {
                        donorRest = Quaternion.FromToRotation(donorDirection, gameDirection) * donorRest;
                    }
                }
                // Source = Target × inverse(game rest) × new rest: at the calibrated pose the new
                // bone takes its rest rotation, and any later game rotation away from rest is
                // carried over.
                mapping.Add((i, new Driver { Source = bones[i], Target = target, RotationOffset = Quaternion.Inverse(gameRest) * donorRest }));
            }
            Map("Pelvis", "pelvis"); Map("Spine", "stomach"); Map("Spine2", "spine"); Map("Spine4", "chest");
            Map("Neck1", "neck"); Map("Head1", "head");
            foreach (var side in new[] { "L", "R" }) {
                var donorSide = side + "_";
                Map(donorSide + "Clavicle", "clavicle" + side);
                Map(donorSide + "UpperArm", "upper_arm" + side, donorSide + "Forearm", "lower_arm" + side);
                Map(donorSide + "Forearm", "lower_arm" + side, donorSide + "Hand", "hand" + side);
                Map(donorSide + "Hand", "hand" + side, donorSide + "Finger2", "finger_middle_" + side);
                Map(donorSide + "Thigh", "thigh" + side, donorSide + "Calf", "calf" + side);
                Map(donorSide + "Calf", "calf" + side, donorSide + "Foot", "foot" + side);
                Map(donorSide + "Foot", "foot" + side); Map(donorSide + "Toe0", "toe" + side);
                // The asset numbers fingers 0–3 with "1" and "2" suffixes for the outer segments;
                // the game names them with "_01" and "_02".
                foreach (var (finger, number) in new[] { ("thumb", 0), ("pointer", 1), ("middle", 2), ("ring", 3) }) {
                    var gameFinger = "finger_" + finger + "_" + side;
                    Map(donorSide + "Finger" + number, gameFinger);
                    Map(donorSide + "Finger" + number + "1", gameFinger + "_01");
                    Map(donorSide + "Finger" + number + "2", gameFinger + "_02");
                }
            }
            // Drivers set world rotations, so a parent written after its child would turn the
            // child again; index order puts parents first.
            drivers = mapping.OrderBy(entry => entry.Index).Select(entry => entry.Driver).ToArray();
            // Too few matches means a different rig; the exception makes Attach undo everything.
            if (drivers.Length < 20) throw new InvalidDataException("The running game model does not match the Acolyte rig.");
            // BindWeapon must come before BindCape, which reads weaponDrivers to find the weapon
            // collider bones.
            BindWeapon(gameRoot, gameBones, bones);
            NanachiItemDisplays.Bind(gameRoot, transform, bones);
            BindCape(bones);
            secondaryMotion = new NanachiSecondaryMotion(bones.ToDictionary(bone => bone.name, StringComparer.Ordinal));
            secondaryMotion.EnableIdleMotion();
            secondaryMotion.EnableExpressiveTail();
            tailGround = new NanachiTailGround(gameRoot, bones, asset);
            // The host is still inactive here, so this poses the model once directly.
            Tick(0f);
            NanachiSkinPlugin.Log.LogInfo($"Attached Nanachi to {gameRoot.name}: {drivers.Length} animated bones, {weaponDrivers.Length} visual weapon bones.");
        }
        /// <summary>
        /// Uses only the first part that has the cape material. The cape is built even when the
        /// seven weapon bones are missing, but cape contact needs them as its collider.
        /// </summary>
        void BindCape(Transform[] bones) {
            foreach (var part in asset.Parts) {
                var capeIndex = Array.FindIndex(part.Materials, material => material.name == "Nanachi hat_fur");
                if (capeIndex < 0) continue;
                var donorBones = bones.ToDictionary(bone => bone.name, StringComparer.Ordinal);
                var weaponBones = weaponDrivers.ToDictionary(pair => pair.Game.name, pair => pair.Visual, StringComparer.Ordinal);
                var weapon = new[] { "weapon_top_M_09", "weapon_top_M_04", "weapon_top_M", "spear_M_00", "weapon_bot_M", "weapon_bot_M_03", "weapon_bot_M_07" };
                var collider = weapon.All(weaponBones.ContainsKey)
                    ? weapon.Select(name => weaponBones[name]).ToArray()
                    : null;
                cape = NanachiCape.TryCreate(transform, donorBones, collider, part.Mesh, capeIndex, bones);
                if (cape == null || collider == null) break;
                var renderer = visualRenderers.Single(item => item.sharedMesh == part.Mesh);
                capeContact = new NanachiCapeContact(transform, renderer, collider, donorBones, ReadCapeAllowMask(part.Mesh.vertexCount));
                break;
            }
            // A missing cape only logs; the model still attaches.
            if (cape == null) NanachiSkinPlugin.Log.LogWarning("Nanachi's cape rig could not be initialized.");
        }
        /// <summary>
        /// Clears simulated motion so a reactivated model does not continue from a stale state,
        /// then poses it at once.
        /// </summary>
        void OnEnable() {
            cape?.Reset();
            capeContact?.Reset();
            secondaryMotion?.Reset();
            Tick(0f);
        }
        void LateUpdate() => Tick(Time.deltaTime);
        /// <summary>
        /// A deltaTime of 0 poses the model without advancing any simulation.
        /// </summary>
        internal void Tick(float deltaTime) {
            if (!originalPelvis) return;
            // Game pelvis displacement from its calibrated rest, in model-root space.
            var localMotion = originalModel.InverseTransformPoint(originalPelvis.position) - restOriginalPelvis;
            donorPelvis.localPosition = restPelvis + localMotion * pelvisMotionScale;
            foreach (var driver in drivers) driver.Source.rotation = driver.Target.rotation * driver.RotationOffset;
            if (originalBody != null)
                foreach (var renderer in visualRenderers) renderer.enabled = originalBody.enabled;
            // The weapon is placed before the cape steps, since the cape collider uses the moved
            // weapon bones.
            UpdateWeapon();
            var weaponVisible = weaponRenderer != null && weaponRenderer.enabled
                && !weaponRenderer.forceRenderingOff && weaponRenderer.gameObject.activeInHierarchy;
            cape?.Step(deltaTime, weaponVisible, CanAnticipateHeadTurn());
            capeContact?.Step(deltaTime, weaponVisible);
            if (secondaryMotion != null) {
                // Locomotion is only sampled when time advances and the controller has all three
                // float parameters. Speed is the length of (forward, right), e.g. 3 and 4 give 5;
                // walkSpeed is divided by a fixed 7.
                if (deltaTime > 0f && sourceAnimator && hasLocomotionParameters) {
                    var sidewaysSpeed = sourceAnimator.GetFloat(RightSpeed);
                    secondaryMotion.SetLocomotion(
                        Mathf.Sqrt(sourceAnimator.GetFloat(ForwardSpeed) * sourceAnimator.GetFloat(ForwardSpeed)
                            + sidewaysSpeed * sidewaysSpeed),
                        sourceAnimator.GetFloat(WalkSpeed) / 7f);
                }
                secondaryMotion.Step(deltaTime);
                // Tail contact runs after the idle motion step and feeds its correction back into
                // it.
                if (tailGround != null && tailGround.Step(deltaTime, out var correction)) {
                    secondaryMotion.AcceptTailGroundCorrection(correction);
                }
            }
        }

        /// <summary>
        /// True when there is no animator or full-body layer; false while that layer plays a
        /// non-empty state, or is blending into one. A hash of 0 counts as empty.
        /// </summary>
        bool CanAnticipateHeadTurn() {
            static bool Empty(int hash) => hash == 0 || hash == EmptyState || hash == BufferEmptyState;
            if (!sourceAnimator || fullBodyLayer < 0) return true;
            var current = sourceAnimator.GetCurrentAnimatorStateInfo(fullBodyLayer);
            if (!Empty(current.shortNameHash)) return false;
            return !sourceAnimator.IsInTransition(fullBodyLayer)
                || Empty(sourceAnimator.GetNextAnimatorStateInfo(fullBodyLayer).shortNameHash);
        }

        /// <summary>
        /// Reads an embedded resource with one float per cape mesh vertex, in [0, 1]. The byte
        /// length must equal vertexCount × 4, e.g. 1000 vertices need 4000 bytes, or it throws.
        /// </summary>
        static float[] ReadCapeAllowMask(int vertexCount) {
            using var stream = typeof(NanachiVisual).Assembly.GetManifestResourceStream("AcolyteNanachi.cape-allow-mask")
                ?? throw new InvalidDataException("The cape attachment mask is missing.");
            if (stream.Length != vertexCount * sizeof(float))
                throw new InvalidDataException("The cape attachment mask does not match this model.");
            using var reader = new BinaryReader(stream);
            var values = new float[vertexCount];
            for (var i = 0; i < values.Length; i++) {
                values[i] = reader.ReadSingle();
                if (!float.IsFinite(values[i]) || values[i] < 0f || values[i] > 1f)
                    throw new InvalidDataException("Invalid cape attachment weight.");
            }
            return values;
        }
        void BindWeapon(Transform gameRoot, Dictionary<string, Transform> gameBones, Transform[] donorBones) {
            // The animator and full-body layer are cached here for Tick and CanAnticipateHeadTurn,
            // even when the weapon cannot be bound.
            sourceAnimator = gameRoot.GetComponent<Animator>() ?? gameRoot.GetComponentInChildren<Animator>();
            if (sourceAnimator) {
                var controllerParameters = new HashSet<int>(sourceAnimator.parameters
                    .Where(parameter => parameter.type == AnimatorControllerParameterType.Float)
                    .Select(parameter => parameter.nameHash));
                hasLocomotionParameters = controllerParameters.Contains(ForwardSpeed)
                    && controllerParameters.Contains(RightSpeed) && controllerParameters.Contains(WalkSpeed);
            }
            if (sourceAnimator) fullBodyLayer = sourceAnimator.GetLayerIndex("FullBody, Override");
            var source = gameRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(part => part.name == "Acolyte_Weapon_geo");
            // Without the weapon renderer, its root bone, or the left wrist and middle finger, the
            // weapon is left as is.
            if (source == null || !gameBones.TryGetValue("spear_M_00", out var weaponRoot)
                || !gameBones.TryGetValue("handL", out var wrist) || !gameBones.TryGetValue("finger_middle_L", out var middle)) return;
            sourceWrist = wrist; sourceMiddle = middle;
            donorWrist = donorBones[DonorIndex("L_Hand")];
            donorMiddle = donorBones[DonorIndex("L_Finger2")];
            // A copy of the bone array where each bone at or under the weapon root is replaced by
            // a new transform under this host; other slots keep the game bones.
            var original = source.bones;
            var replacement = (Transform[])original.Clone();
            var pairs = new List<(Transform Visual, Transform Game)>();
            for (var i = 0; i < original.Length; i++) {
                var bone = original[i];
                if (!bone || bone != weaponRoot && !bone.IsChildOf(weaponRoot)) continue;
                var visual = new GameObject("Nanachi visual " + bone.name).transform;
                visual.SetParent(transform, false);
                replacement[i] = visual;
                pairs.Add((visual, bone));
            }
            // When nothing was replaced, the renderer's bones are not touched and weaponRenderer
            // stays null.
            if (pairs.Count == 0) return;
            weaponRenderer = source;
            originalWeaponBones = original;
            weaponDrivers = pairs.ToArray();
            weaponRenderer.bones = replacement;
        }
        /// <summary>
        /// Rolls the new wrist, then moves each weapon bone so the game grip point, 65% of the way
        /// from wrist to middle finger, lands on the new one, and turns it by the same roll about
        /// that point. The wrist roll also changes the drawn hand.
        /// </summary>
        void UpdateWeapon() {
            if (weaponDrivers.Length == 0 || weaponRenderer == null) return;
            var grip = Quaternion.AngleAxis(GripRollDegrees, donorWrist.TransformDirection(GripRollAxis));
            donorWrist.rotation = grip * donorWrist.rotation;
            var donorPivot = Vector3.Lerp(donorWrist.position, donorMiddle.position, .65f);
            var gamePivot = Vector3.Lerp(sourceWrist.position, sourceMiddle.position, .65f);
            var deltaPosition = donorPivot - gamePivot;
            WeaponAdjustmentPivot = transform.InverseTransformPoint(donorPivot);
            WeaponAdjustmentRotation = Quaternion.Inverse(transform.rotation) * grip * transform.rotation;
            // Local scale is game world scale over host world scale per axis, so the weapon keeps
            // its game size. Example: host 1.5, game 1 gives 0.667.
            var visualLossyScale = transform.lossyScale;
            foreach (var (visual, game) in weaponDrivers) {
                visual.SetPositionAndRotation(
                    donorPivot + grip * (game.position + deltaPosition - donorPivot),
                    grip * game.rotation);
                var gameLossyScale = game.lossyScale;
                visual.localScale = new Vector3(
                    gameLossyScale.x / visualLossyScale.x,
                    gameLossyScale.y / visualLossyScale.y,
                    gameLossyScale.z / visualLossyScale.z);
            }
        }
        /// <summary>
        /// Restores what the game model lent to this object; it also runs after Detach or a failed
        /// Attach.
        /// </summary>
        void OnDestroy() { NanachiItemDisplays.Restore(originalModel, transform); capeContact?.Dispose(); RestoreWeapon(); }
        void RestoreWeapon() {
            if (originalWeaponBones == null) return;
            if (weaponRenderer != null) weaponRenderer.bones = originalWeaponBones;
            originalWeaponBones = null;
        }
        /// <summary>
        /// Collects bones under "Armature/ROOT/base", including that bone; the first of duplicate
        /// names wins. An empty result means the path is missing.
        /// </summary>
        static Dictionary<string, Transform> FindGameBones(Transform root) {
            var mapping = new Dictionary<string, Transform>(StringComparer.Ordinal);
            var rig = root.Find("Armature/ROOT/base");
            if (!rig) return mapping;
            foreach (var bone in rig.GetComponentsInChildren<Transform>(true)) {
                if (!mapping.ContainsKey(bone.name)) mapping.Add(bone.name, bone);
            }
            return mapping;
        }
        /// <summary>
        /// Returns -1 when no bone has that name.
        /// </summary>
        static int DonorIndex(string name) => Array.FindIndex(asset.Bones, bone => bone.Name == Prefix + name);
        /// <summary>
        /// Rest positions in host space: parent position plus the parent's RestRotation applied to
        /// the local offset, so parents must precede children.
        /// </summary>
        static Vector3[] DonorRestPositions() {
            var positions = new Vector3[asset.Bones.Length];
            for (var i = 0; i < positions.Length; i++) {
                var bone = asset.Bones[i];
                positions[i] = bone.Parent < 0
                    ? bone.Position
                    : positions[bone.Parent] + asset.Bones[bone.Parent].RestRotation * bone.Position;
            }
            return positions;
        }
    }
}
