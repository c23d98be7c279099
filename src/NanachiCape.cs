/*
 * Poses two six-joint fur chains that hang from a head bone, with each joint's target blending the
 * head's turn with a smoothed, yaw-lagged torso. TryCreate checks the rig, picks spread-out sample
 * vertices per joint from a cape submesh and builds the instance; Step then runs once per frame.
 * Each Step rebuilds root-space collision capsules from the arm bones and an optional weapon. A
 * greedy search then changes per-joint correction rotations until the sampled points stop sinking
 * into those capsules, and the result goes to PublishPose. PublishPose follows the corrections
 * with speed- and acceleration-limited angles and freezes the written pose after half a second of
 * unchanged inputs. The correction, positions and rotations arrays are shared state, and
 * ForwardKinematics must refresh them after any correction change before the next measurement.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace AcolyteNanachi
{
    /// <summary>
    /// Only TryCreate constructs it, so an instance exists only once every bone lookup has
    /// succeeded and both chains have yielded samples.
    /// </summary>
    internal sealed class NanachiCape
    {
        /// <summary>
        /// Every torso and arm bone lookup prepends this to the bone name; the fur chain names are
        /// looked up without it.
        /// </summary>
        private const string Prefix = "ValveBiped.Bip01_";
        /// <summary>
        /// Joints are indexed side * ChainLength + local, so 0 to 5 are the left chain and 6 to 11
        /// the right, and dividing an index by ChainLength gives its side.
        /// </summary>
        private const int ChainLength = 6;
        private const int JointCount = ChainLength * 2;
        private const int ArmCapsuleCount = 2 * 4;
        /// <summary>
        /// Holds the most capsules one frame can build: four per arm for two arms, plus the eight
        /// weapon capsules added in UpdateCapsules.
        /// </summary>
        private const int CapsuleCount = 16;
        /// <summary>
        /// Seconds the measured inputs must stay within StillTolerance before PublishPose freezes
        /// the pose.
        /// </summary>
        private const float StillPoseTime = 0.5f;
        /// <summary>
        /// The display follower in AdvanceDisplayCorrection chases its target at this exponential
        /// rate per second. It is capped at DisplaySpeed degrees per second and changes speed by at
        /// most DisplayAcceleration degrees per second squared, both scaled up toward the tip.
        /// </summary>
        private const float DisplayResponse = 10f;
        private const float DisplaySpeed = 130f;
        private const float DisplayAcceleration = 1400f;
        /// <summary>
        /// Compared per component for positions and quaternions, and in squared form against
        /// squared distances.
        /// </summary>
        private const float StillTolerance = 0.00001f;
        /// <summary>
        /// Indexed by local joint, the most vertices ReadSamples picks for each joint of either
        /// chain.
        /// </summary>
        private static readonly int[] SamplesPerJoint = { 15, 16, 16, 9, 7, 7 };
        /// <summary>
        /// Indexed by local joint, how far each joint's orientation blends from the head toward the
        /// lagged torso: 0.22 keeps the root mostly with the head, and 0.97 makes the tip follow
        /// the torso almost fully.
        /// </summary>
        private static readonly float[] TorsoFollow = { 0.22f, 0.64f, 0.83f, 0.91f, 0.96f, 0.97f };
        /// <summary>
        /// Indexed by local joint, the largest angle in degrees a correction may take in SolvePanel
        /// and the largest display angle PublishPose may show.
        /// </summary>
        private static readonly float[] CorrectionLimit = { 12f, 30f, 36f, 36f, 33f, 30f };
        /// <summary>
        /// Radii of the four capsules per arm, which run from each of the first four arm bones to
        /// the next one in armNames order.
        /// </summary>
        private static readonly float[] ArmRadius = { 0.052f, 0.054f, 0.069f, 0.079f };
        /// <summary>
        /// One skin weight of a sample. Joint is a chain joint index when non-negative, or the
        /// bitwise complement of an anchor slot when negative. Offset is the vertex carried into
        /// that bone's bind space, so placing it by the bone's current transform recovers the
        /// skinned point.
        /// </summary>
        private readonly struct Influence
        {
            internal readonly int Joint;
            internal readonly Vector3 Offset;
            internal readonly float Weight;
            internal Influence(int joint, Vector3 offset, float weight) { Joint = joint; Offset = offset; Weight = weight; }
        }

        /// <summary>
        /// A picked vertex; Joint is the chain joint whose vertex group it came from, and a
        /// collision on this sample is blamed on that joint.
        /// </summary>
        private readonly struct Sample
        {
            internal readonly int Joint;
            internal readonly Influence[] Influences;
            internal Sample(int joint, Influence[] influences) { Joint = joint; Influences = influences; }
        }

        /// <summary>
        /// A segment with a radius, optionally widened along WidthAxis into a flat slab whose
        /// half-width runs linearly from WidthStart to WidthEnd. Everything Penetration needs
        /// besides the point is precomputed here.
        /// </summary>
        private readonly struct Capsule
        {
            internal readonly Vector3 Start, End, WidthAxis;
            internal readonly float WidthStart, WidthEnd, Radius;
            private readonly Vector3 length, center; private readonly float inverseLengthSquared, reachSquared;
            internal Capsule(Vector3 start, Vector3 end, float radius, Vector3 widthAxis = default,
                             float widthStart = 0f, float widthEnd = 0f)
            {
                Start = start; End = end; WidthStart = widthStart; WidthEnd = widthEnd; Radius = radius;
                length = end - start;
                // The floor keeps a zero-length segment from dividing by zero; its projection then
                // yields t = 0, and the capsule acts as a sphere.
                inverseLengthSquared = 1f / Mathf.Max(0.000001f, length.sqrMagnitude);
                // Removing the part along the segment makes the widening perpendicular to it; a
                // default zero axis normalizes to zero, leaving a plain capsule.
                WidthAxis = (widthAxis - length * (Vector3.Dot(widthAxis, length) * inverseLengthSquared)).normalized;
                center = (start + end) * 0.5f;
                // Radius of a sphere around the midpoint that holds the whole shape, used to
                // reject distant points cheaply. Example: a segment 0.4 long with radius 0.06 and
                // widths 0.1 and 0.15 gives reach 0.2 + 0.06 + 0.15 = 0.41.
                float reach = length.magnitude * 0.5f + radius + Mathf.Max(widthStart, widthEnd);
                reachSquared = reach * reach;
            }

            /// <summary>
            /// Returns how deep the point sits inside the shape, or zero when it is outside. The
            /// out vector runs from the nearest core point to the point, the direction that pushes
            /// it out; it is zero when the bounding sphere rejects the point.
            /// </summary>
            internal float Penetration(Vector3 point, out Vector3 separation)
            {
                separation = default;
                if ((point - center).sqrMagnitude >= reachSquared) return 0f;
                // t is the clamped projection of the point onto the segment, 0 at Start and 1 at
                // End.
                float t = Mathf.Clamp01(Vector3.Dot(point - Start, length) * inverseLengthSquared);
                separation = point - (Start + length * t);
                if (WidthStart > 0f || WidthEnd > 0f)
                {
                    float halfWidth = Mathf.Lerp(WidthStart, WidthEnd, t);
                    // Inside the slab's width, the offset along WidthAxis is removed, so the
                    // distance is measured to the flat face. Example: a half-width of 0.1 and an
                    // offset of 0.15 along the axis leaves 0.05.
                    separation -= WidthAxis * Mathf.Clamp(Vector3.Dot(separation, WidthAxis), -halfWidth, halfWidth);
                }
                float distance = separation.sqrMagnitude;
                // Example: radius 0.06 and a point 0.04 from the core give a depth of 0.02.
                return distance < Radius * Radius ? Radius - Mathf.Sqrt(distance) : 0f;
            }
        }

        /// <summary>
        /// Scratch state for ReadSamples and AddInfluence. slots maps each skin bone index to its
        /// chain joint or -1, and anchorSlots gives each other bone used by a sample one entry in
        /// anchorList.
        /// </summary>
        private struct BuildScan { public int[] slots; public Dictionary<int, int> anchorSlots; public List<Transform> anchorList; public Transform[] skinBones; public Matrix4x4[] binds; }
        private struct RawSample { public List<Influence> influences; public Vector3 vertex; }
        /// <summary>
        /// Returns null when any of these holds: the head, upper spine or pelvis bone is missing;
        /// any fur joint or arm bone is missing; a fur joint is not the child of the one before it;
        /// the submesh index is out of range; or either chain gets no samples.
        /// </summary>
        internal static NanachiCape TryCreate(Transform donorRoot,
                                              IReadOnlyDictionary<string, Transform> donorBones,
                                              IReadOnlyList<Transform> weaponChain,
                                              Mesh capeMesh, int capeSubmesh, Transform[] skinBones)
        {
            if (!donorBones.TryGetValue(Prefix + "Head1", out Transform head)
                || !donorBones.TryGetValue(Prefix + "Spine4", out Transform chest)
                || !donorBones.TryGetValue(Prefix + "Pelvis", out Transform pelvis)
                || capeSubmesh < 0 || capeSubmesh >= capeMesh.subMeshCount) return null;

            Transform[] joints = new Transform[JointCount];
            // Ten slots for five arm bones per side, stored at side * 5 + i; UpdateCapsules relies
            // on this layout.
            Transform[] arms = new Transform[10];
            string[] armNames = { "Clavicle", "UpperArm", "Forearm", "Hand", "Finger22" };
            for (int side = 0; side < 2; side++)
            {
                string sideName = side == 0 ? "left" : "right";
                string armPrefix = Prefix + (side == 0 ? "L_" : "R_");
                Transform parent = head;
                for (int local = 0; local < ChainLength; local++)
                {
                    // Fur joints are named with two-digit numbers 01 to 06. Each must be the
                    // direct child of the one before, and the first a child of the head, because
                    // ForwardKinematics rebuilds the chain from the recorded local offsets in this
                    // parent order.
                    if (!donorBones.TryGetValue($"head fur {sideName} {local + 1:00}", out Transform joint)
                        || joint.parent != parent) return null;
                    joints[side * ChainLength + local] = joint;
                    parent = joint;
                }
                for (int i = 0; i < armNames.Length; i++)
                {
                    if (!donorBones.TryGetValue(armPrefix + armNames[i], out Transform arm)) return null;
                    arms[side * armNames.Length + i] = arm;
                }
            }
            Transform[] weapon = Array.Empty<Transform>();
            // The weapon is optional. It is kept only with exactly seven entries, and one
            // destroyed or missing entry drops all of it, leaving only the arm capsules.
            if (weaponChain != null && weaponChain.Count == 7)
            {
                weapon = new Transform[weaponChain.Count];
                for (int i = 0; i < weapon.Length; i++)
                {
                    if (!weaponChain[i]) { weapon = Array.Empty<Transform>(); break; }
                    weapon[i] = weaponChain[i];
                }
            }
            Sample[][] samples = ReadSamples(capeMesh, capeSubmesh, skinBones, joints, out Transform[] anchors);
            return samples[0].Length == 0 || samples[1].Length == 0
                ? null
                : new NanachiCape(donorRoot, head, chest, pelvis, joints, arms, weapon, samples, anchors);
        }

        private readonly Transform root, head, chest, pelvis;
        /// <summary>
        /// Inverses of the head, chest and pelvis rotations relative to the root at construction,
        /// so each Step's targets are turns away from that pose.
        /// </summary>
        private readonly Quaternion inverseHeadRest, inverseChestRest, inversePelvisRest;
        private readonly Transform[] joints, arms, weapon;
        private readonly Sample[][] samples;
        /// <summary>
        /// For each side, the other chain's samples that carry more than 0.08 skin weight on this
        /// side's joints; they count in this side's score but never pick the joint to move.
        /// </summary>
        private readonly Sample[][] coupledSamples = new Sample[2][];
        private readonly Transform[] anchorBones;
        /// <summary>
        /// Root-space transforms of the anchor bones, refreshed each Step before any sample is
        /// placed.
        /// </summary>
        private readonly Matrix4x4[] anchorMatrices;
        /// <summary>
        /// Joint local positions at construction; reusing them keeps the chain's segment lengths
        /// fixed.
        /// </summary>
        private readonly Vector3[] offsets = new Vector3[JointCount];
        /// <summary>
        /// Root-space joint positions and rotations from ForwardKinematics, read by MeasurePanel
        /// and SolvePanel.
        /// </summary>
        private readonly Vector3[] positions = new Vector3[JointCount];
        private readonly Quaternion[] rotations = new Quaternion[JointCount];
        /// <summary>
        /// Root-space joint rotations at construction, the last factor of each target rotation.
        /// </summary>
        private readonly Quaternion[] neutral = new Quaternion[JointCount];
        /// <summary>
        /// Each joint's target rotation relative to its parent's target; the written local rotation
        /// is this times the displayed correction.
        /// </summary>
        private readonly Quaternion[] baseLocal = new Quaternion[JointCount];
        /// <summary>
        /// Alternative targets for right joints 9 to 11, copied into baseLocal only after solving.
        /// </summary>
        private readonly Quaternion[] lowerRightBase = new Quaternion[3];
        /// <summary>
        /// Per-joint rotation applied after baseLocal. It decays toward identity on every advancing
        /// Step, and SolvePanel sets it to push samples out of capsules.
        /// </summary>
        private readonly Quaternion[] correction = new Quaternion[JointCount];
        /// <summary>
        /// Holds the corrections across a paused Step; they are restored at its end.
        /// </summary>
        private readonly Quaternion[] pausedCorrection = new Quaternion[JointCount];
        private readonly Capsule[] capsules = new Capsule[CapsuleCount];
        /// <summary>
        /// Capsules from the last advancing frame, paired by index with the new ones to build swept
        /// capsules.
        /// </summary>
        private readonly Capsule[] previousCapsules = new Capsule[CapsuleCount];
        private readonly Capsule[] swept = new Capsule[CapsuleCount];
        private readonly Vector3[] weaponPoints = new Vector3[7];
        /// <summary>
        /// The capsules as they were at the last measured change, used by the stillness check.
        /// </summary>
        private readonly Capsule[] displayCapsules = new Capsule[CapsuleCount];
        private Vector3 headPosition;
        private Quaternion headRotation;
        /// <summary>
        /// The pose written on the frame the display went to sleep, replayed until the inputs
        /// change.
        /// </summary>
        private readonly Quaternion[] heldRotations = new Quaternion[JointCount];
        /// <summary>
        /// Displayed correction per joint as a rotation vector in degrees, and its rate of change
        /// in degrees per second.
        /// </summary>
        private readonly Vector3[] displayAngles = new Vector3[JointCount];
        private readonly Vector3[] displayVelocities = new Vector3[JointCount];
        /// <summary>
        /// Torso rotation that follows the body target exponentially; Step blends it back into the
        /// target to make the chains lag.
        /// </summary>
        private Quaternion smoothedTorso;
        /// <summary>
        /// World-space body target from the previous advancing Step, used to measure how much yaw
        /// is turned per frame.
        /// </summary>
        private Quaternion previousWorldTorso;
        /// <summary>
        /// Smoothed yaw rate scaled to degrees and clamped to ±11, which twists the chains against
        /// the turn.
        /// </summary>
        private float yawLag;
        private bool hasHistory;
        private int previousCount, capsuleCount, sweptCount;
        private Vector3 displayRootPosition, displayHeadPosition;
        private Quaternion displayHeadRotation, displayTorso, displayWorldTorso;
        private int displayCapsuleCount;
        /// <summary>
        /// naturalRoute, from 0 to 1, blends the displayed corrections of joints 7 and 8 toward
        /// fixed vectors. previousAimYaw is last frame's head yaw, used to measure its speed.
        /// </summary>
        private float stillTime, naturalRoute, previousAimYaw;
        private bool hasDisplayInputs, displaySleeping, hasAimYaw;
        /// <summary>
        /// Second and third joints of the right chain, local joints 1 and 2.
        /// </summary>
        private const int RightSecondJoint = 7, RightThirdJoint = 8;
        /// <summary>
        /// Seconds ahead that the head yaw is projected when it turns toward negative yaw.
        /// </summary>
        private const float RouteLookAhead = 0.1f;
        /// <summary>
        /// naturalRoute falls at 3 per second. While it is above zero, the display of joints 7 and
        /// 8 can respond at up to 20 per second.
        /// </summary>
        private const float RouteReleaseSpeed = 3f, RouteDisplayResponse = 20f;
        /// <summary>
        /// Fixed rotation vectors in degrees, in the units RotationVector returns, that joints 7
        /// and 8 show as naturalRoute reaches 1.
        /// </summary>
        private static readonly Vector3 NaturalSecond = new Vector3(19.69f, -4.61f, -4.7f);
        private static readonly Vector3 NaturalThird = new Vector3(6.92f, -5.2f, 13.25f);

        private NanachiCape(Transform root, Transform head, Transform chest, Transform pelvis,
                            Transform[] joints, Transform[] arms, Transform[] weapon,
                            Sample[][] samples, Transform[] anchors)
        {
            this.root = root; this.head = head; this.chest = chest; this.pelvis = pelvis;
            this.joints = joints; this.arms = arms; this.weapon = weapon;
            this.samples = samples;
            for (int hostSide = 0; hostSide < 2; hostSide++)
            {
                var coupled = new List<Sample>();
                foreach (Sample sample in samples[1 - hostSide])
                {
                    float hostWeight = 0f;
                    foreach (Influence influence in sample.Influences)
                        if (influence.Joint >= 0 && influence.Joint / ChainLength == hostSide) hostWeight += influence.Weight;
                    if (hostWeight > 0.08f) coupled.Add(sample);
                }
                coupledSamples[hostSide] = coupled.ToArray();
            }
            anchorBones = anchors;
            anchorMatrices = new Matrix4x4[anchors.Length];

            // Rest values are read from the pose at construction, so all later targets are
            // relative to it.
            Quaternion worldToRoot = Quaternion.Inverse(root.rotation);
            inverseHeadRest = Quaternion.Inverse(worldToRoot * head.rotation);
            inverseChestRest = Quaternion.Inverse(worldToRoot * chest.rotation);
            inversePelvisRest = Quaternion.Inverse(worldToRoot * pelvis.rotation);
            for (int i = 0; i < JointCount; i++)
            {
                offsets[i] = joints[i].localPosition;
                neutral[i] = worldToRoot * joints[i].rotation;
            }
            Reset();
        }

        /// <summary>
        /// Clears history so the next Step starts from the current pose. Torso smoothing snaps, yaw
        /// lag and the route go to zero, and swept capsules are skipped once. Corrections return to
        /// identity, and the display snaps and wakes.
        /// </summary>
        internal void Reset()
        {
            hasHistory = false;
            previousCount = 0;
            yawLag = 0f;
            hasDisplayInputs = false;
            displaySleeping = false;
            stillTime = 0f;
            naturalRoute = previousAimYaw = 0f; hasAimYaw = false;
            for (int i = 0; i < JointCount; i++) correction[i] = Quaternion.identity;
        }

        /// <summary>
        /// A zero deltaTime means a paused frame: the pose is recomputed and written, but
        /// smoothing, history and corrections are left as they were.
        /// </summary>
        internal void Step(float deltaTime, bool weaponVisible, bool anticipateHeadTurn)
        {
            Matrix4x4 worldToRoot = root.worldToLocalMatrix;
            Quaternion rootRotation = root.rotation;
            Quaternion worldToRootRotation = Quaternion.Inverse(rootRotation);
            headPosition = worldToRoot.MultiplyPoint3x4(head.position);
            headRotation = worldToRootRotation * head.rotation;

            // The head's turn relative to its rest, in root space.
            Quaternion headTarget = headRotation * inverseHeadRest;
            // Body target 36 percent of the way from the chest's turn toward the pelvis's.
            Quaternion bodyTarget = Quaternion.Slerp(
                worldToRootRotation * chest.rotation * inverseChestRest,
                worldToRootRotation * pelvis.rotation * inversePelvisRest, 0.36f);
            Quaternion worldBodyTarget = rootRotation * bodyTarget;

            // The 80 degree test catches a local-teleport backstop before the
            // lagged yaw can ride the one-frame pose from the old place back in.
            bool advance = deltaTime > 0f;
            // A frame longer than 0.16 seconds also resets.
            if (advance && (deltaTime > 0.16f
                || hasHistory && Quaternion.Angle(previousWorldTorso, worldBodyTarget) > 80f))
                Reset();

            // Smoothing uses at most 0.05 seconds per frame, so a hitch cannot overshoot.
            float dt = Mathf.Clamp(deltaTime, 0f, 0.05f);
            if (advance)
            {
                Vector3 aim = headTarget * Vector3.forward;
                // Yaw of the head's forward direction around root up, in degrees. Its speed is
                // measured over the unclamped time and limited to ±720 degrees per second.
                float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                float yawSpeed = hasAimYaw ? Mathf.Clamp(
                    Mathf.DeltaAngle(previousAimYaw, yaw) / Mathf.Max(deltaTime, 0.001f),
                    -720f, 720f) : 0f;
                previousAimYaw = yaw;
                hasAimYaw = true;
                // Only turns toward negative yaw are projected ahead, so futureYaw anticipates
                // that turn. Example: a yaw of -10 at -200 degrees per second gives futureYaw -30,
                // and (30 - 5) / 25 = 1 makes wanted 1; wanted is 0 at -5 or above.
                float futureYaw = yaw + Mathf.Min(0f, yawSpeed) * RouteLookAhead;
                float wanted = weaponVisible && anticipateHeadTurn
                               ? Mathf.SmoothStep(0f, 1f, (-futureYaw - 5f) / 25f) : 0f;
                // The route rises at once but falls at RouteReleaseSpeed, so from 1 it takes about
                // a third of a second to clear.
                naturalRoute = wanted >= naturalRoute ? wanted
                               : Mathf.MoveTowards(naturalRoute, wanted, RouteReleaseSpeed * dt);
            }
            if (!hasHistory)
            {
                // With no history, the smoothed torso snaps to the target; history begins only on
                // an advancing frame.
                smoothedTorso = bodyTarget;
                if (advance) { previousWorldTorso = worldBodyTarget; hasHistory = true; }
            }
            else if (advance)
            {
                // Frame-rate independent blend factor; at 1/60 second it is about 0.195.
                float response = 1f - Mathf.Exp(-13f * dt);
                smoothedTorso = Quaternion.Slerp(smoothedTorso, bodyTarget, response);
                Quaternion delta = Quaternion.Inverse(previousWorldTorso) * worldBodyTarget;
                // The sign flip keeps the shorter turn, so doubling the atan2 yields a yaw angle
                // within ±180 degrees from the y and w components.
                if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
                float signedYaw = 2f * Mathf.Atan2(delta.y, delta.w) * Mathf.Rad2Deg;
                // signedYaw / dt is in degrees per second, so the target is 0.055 of the yaw rate,
                // clamped to ±11. Example: 2 degrees in a 1/60 second frame is 120 degrees per
                // second, giving 6.6.
                yawLag = Mathf.Lerp(yawLag, Mathf.Clamp(signedYaw * (0.055f / dt), -11f, 11f), response);
                previousWorldTorso = worldBodyTarget;
            }

            Quaternion lagged = Quaternion.Slerp(bodyTarget, smoothedTorso, 0.28f);
            // Decay factor of the corrections toward identity; it is zero on a paused frame.
            float correctionResponse = 1f - Mathf.Exp(-10f * dt);
            if (!advance) Array.Copy(correction, pausedCorrection, JointCount);
            for (int i = 0; i < anchorBones.Length; i++)
                anchorMatrices[i] = worldToRoot * anchorBones[i].localToWorldMatrix;
            UpdateCapsules(worldToRoot, weaponVisible, advance);
            for (int side = 0; side < 2; side++)
            {
                int start = side * ChainLength;
                Quaternion parent = headRotation;
                Quaternion naturalParent = headRotation;
                for (int local = 0; local < ChainLength; local++)
                {
                    int i = start + local;
                    // amount runs from 0 at the chain root to 1 at the tip. sweep tilts about x,
                    // growing from 12 to 31 degrees on the left and 15 to 36 on the right. spread
                    // tilts about z from 5 to 20 degrees, mirrored per side. The yaw lag twists
                    // each joint about up in proportion to amount.
                    float amount = local / 5f;
                    float sweep = Mathf.Lerp(side == 0 ? 12f : 15f, side == 0 ? 31f : 36f, amount);
                    float spread = Mathf.Lerp(5f, 20f, amount) * (side == 0 ? -1f : 1f);
                    Quaternion resting = Quaternion.AngleAxis(-yawLag * amount, Vector3.up)
                                       * Quaternion.AngleAxis(sweep, Vector3.right)
                                       * Quaternion.AngleAxis(spread - yawLag * amount * 0.3f, Vector3.forward);
                    // The resting tilt sits between the head-to-torso blend and the joint's
                    // neutral rotation.
                    Quaternion targetRotation = Quaternion.Slerp(headTarget, lagged, TorsoFollow[local])
                                                * resting * neutral[i];
                    Quaternion naturalResting = resting;
                    Quaternion naturalRotation = targetRotation;
                    // Right joints 9 to 11 also get a target with 6 degrees less sweep, chained
                    // from joint 8's regular target. Solving still uses the regular targets; these
                    // replace them only when the pose is written.
                    if (side == 1 && local >= 3)
                    {
                        Quaternion naturalTorso = Quaternion.Slerp(headTarget, lagged, TorsoFollow[local]);
                        naturalResting = Quaternion.AngleAxis(-yawLag * amount, Vector3.up)
                                         * Quaternion.AngleAxis(sweep - 6f, Vector3.right)
                                         * Quaternion.AngleAxis(spread - yawLag * amount * 0.3f, Vector3.forward);
                        naturalRotation = naturalTorso * naturalResting * neutral[i];
                        lowerRightBase[local - 3] = Quaternion.Inverse(naturalParent) * naturalRotation;
                    }
                    naturalParent = naturalRotation;
                    // Local target relative to the previous joint's target, or to the head for the
                    // first joint.
                    baseLocal[i] = Quaternion.Inverse(parent) * targetRotation;
                    correction[i] = Quaternion.Slerp(correction[i], Quaternion.identity, correctionResponse);
                    parent = targetRotation;
                }
                ForwardKinematics(side, start);
            }

            for (int side = 0; side < 2; side++)
            {
                // The chain's fallback push direction: backward from the lagged torso, leaning
                // outward by 0.45 toward its own side.
                Vector3 panelBack = lagged * (Vector3.back + (side == 0 ? Vector3.left : Vector3.right) * 0.45f);
                // The left chain is solved first, so when the right chain is measured, its coupled
                // samples see the left chain's settled positions.
                SolvePanel(side, panelBack);
            }
            Array.Copy(lowerRightBase, 0, baseLocal, ChainLength + 3, lowerRightBase.Length);
            // PublishPose receives the raw deltaTime and does its own clamping.
            PublishPose(deltaTime, root.position, bodyTarget, worldBodyTarget);
            // Undoes any corrections SolvePanel made while paused.
            if (!advance) Array.Copy(pausedCorrection, correction, JointCount);
        }

        /// <summary>
        /// Decides whether the measured inputs changed, moves the display angles toward the
        /// corrections, and writes each joint's local rotation as baseLocal times the displayed
        /// correction.
        /// </summary>
        private void PublishPose(float dt, Vector3 rootPosition, Quaternion torso, Quaternion worldTorso)
        {
            bool firstMeasurement = !hasDisplayInputs;
            if (dt > 0f)
            {
                // Inputs are compared with those stored at the last change, not the previous
                // frame, so a slow drift still wakes the display once its total passes
                // StillTolerance.
                bool unchanged = !firstMeasurement
                                 && SamePosition(rootPosition, displayRootPosition)
                                 && SamePosition(headPosition, displayHeadPosition)
                                 && SameRotation(headRotation, displayHeadRotation)
                                 && SameRotation(torso, displayTorso)
                                 && SameRotation(worldTorso, displayWorldTorso)
                                 && SameCapsules();
                if (unchanged) stillTime += dt;
                else
                {
                    hasDisplayInputs = true;
                    displayRootPosition = rootPosition;
                    displayHeadPosition = headPosition;
                    displayHeadRotation = headRotation;
                    displayTorso = torso;
                    displayWorldTorso = worldTorso;
                    displayCapsuleCount = capsuleCount;
                    Array.Copy(capsules, displayCapsules, capsuleCount);
                    stillTime = 0f;
                    displaySleeping = false;
                }
            }
            // The first frame that reaches StillPoseTime stores the pose it writes; later frames
            // replay that pose until a change clears displaySleeping.
            bool sleepThisFrame = !displaySleeping && stillTime >= StillPoseTime;
            float step = Mathf.Clamp(dt, 0f, 0.05f);
            // A per-second rate whose product with step is the exponential blend fraction.
            // Example: step 1/60 gives about 9.21, which covers 0.1535 of the remaining error.
            float response = step > 0f ? (1f - Mathf.Exp(-DisplayResponse * step)) / step : 0f;
            for (int i = 0; i < joints.Length; i++)
            {
                if (displaySleeping)
                {
                    joints[i].localRotation = heldRotations[i];
                    continue;
                }
                Quaternion display;
                // Until inputs are first recorded, the display snaps to the correction with zero
                // velocity; joints 7 and 8 with an active route snap to the blended target
                // instead. While only paused frames arrive this repeats, since inputs are recorded
                // only when dt is positive.
                if (firstMeasurement)
                {
                    display = correction[i];
                    if (i == RightSecondJoint || i == RightThirdJoint)
                    {
                        if (naturalRoute > 0f)
                        {
                            Vector3 target = DisplayTarget(i);
                            display = target.sqrMagnitude > 0.0000000001f
                                      ? Quaternion.AngleAxis(target.magnitude, target) : Quaternion.identity;
                        }
                    }
                    displayAngles[i] = RotationVector(display);
                    displayVelocities[i] = Vector3.zero;
                }
                else
                {
                    // With step zero, the display angles hold.
                    if (step > 0f) AdvanceDisplayCorrection(i, step, response);
                    Vector3 angle = displayAngles[i];
                    display = angle.sqrMagnitude > 0.0000000001f
                              ? Quaternion.AngleAxis(angle.magnitude, angle) : Quaternion.identity;
                }
                Quaternion pose = baseLocal[i] * display;
                joints[i].localRotation = pose;
                if (sleepThisFrame)
                {
                    heldRotations[i] = pose;
                    displayVelocities[i] = Vector3.zero;
                }
            }
            if (sleepThisFrame) displaySleeping = true;
        }

        /// <summary>
        /// Moves one displayed angle toward its target. The wanted speed is the error times
        /// response, capped, and velocity changes toward it by at most the acceleration limit. The
        /// new angle is capped at CorrectionLimit, and velocity is re-derived from the actual move,
        /// so the cap also stops it.
        /// </summary>
        private void AdvanceDisplayCorrection(int joint, float dt, float response)
        {
            int local = joint % ChainLength;
            Vector3 current = displayAngles[joint];
            Vector3 target = DisplayTarget(joint);
            if (joint == RightSecondJoint || joint == RightThirdJoint)
            {
                // An active route raises the response of joints 7 and 8 toward the
                // RouteDisplayResponse rate, in proportion to naturalRoute.
                if (naturalRoute > 0f)
                    response = Mathf.Lerp(response, (1f - Mathf.Exp(-RouteDisplayResponse * dt)) / dt, naturalRoute);
            }
            // Tip joints move faster: the factor is 1 at the root and 1.9 at the tip, so joint 5's
            // speed cap is about 247 degrees per second.
            float tipResponse = 1f + 0.18f * local;
            Vector3 speed = Vector3.ClampMagnitude((target - current) * response, DisplaySpeed * tipResponse);
            Vector3 velocity = Vector3.MoveTowards(
                displayVelocities[joint], speed, DisplayAcceleration * tipResponse * dt);
            Vector3 next = Vector3.ClampMagnitude(current + velocity * dt, CorrectionLimit[local]);
            displayAngles[joint] = next;
            displayVelocities[joint] = (next - current) / dt;
        }

        /// <summary>
        /// Target display angle: the current correction as a rotation vector, moved toward the
        /// fixed vectors by naturalRoute for joints 7 and 8.
        /// </summary>
        private Vector3 DisplayTarget(int joint)
        {
            Vector3 correctionVector = RotationVector(correction[joint]);
            if (joint == RightSecondJoint) return Vector3.Lerp(correctionVector, NaturalSecond, naturalRoute);
            if (joint == RightThirdJoint) return Vector3.Lerp(correctionVector, NaturalThird, naturalRoute);
            return correctionVector;
        }

        /// <summary>
        /// Turns a quaternion into axis times angle in degrees, taking the shorter way round.
        /// Example: (0, 0.7071, 0, 0.7071) gives magnitude 0.7071 and angle 90, so the result is
        /// (0, 90, 0). PublishPose inverts this with AngleAxis, using the vector's length about the
        /// vector itself.
        /// </summary>
        private static Vector3 RotationVector(Quaternion rotation)
        {
            Vector3 vector = new Vector3(rotation.x, rotation.y, rotation.z);
            float magnitude = vector.magnitude;
            if (magnitude < 0.00000001f) return Vector3.zero;
            if (rotation.w < 0f) vector = -vector;
            float angle = 2f * Mathf.Atan2(magnitude, Mathf.Abs(rotation.w)) * Mathf.Rad2Deg;
            return vector * (angle / magnitude);
        }

        /// <summary>
        /// A different count, as when the weapon appears or hides, counts as a change.
        /// </summary>
        private bool SameCapsules()
        {
            if (capsuleCount != displayCapsuleCount) return false;
            for (int i = 0; i < capsuleCount; i++)
            {
                Capsule current = capsules[i], previous = displayCapsules[i];
                if (!SamePosition(current.Start, previous.Start) || !SamePosition(current.End, previous.End)
                    || !SamePosition(current.WidthAxis, previous.WidthAxis)
                    || Mathf.Abs(current.Radius - previous.Radius) > StillTolerance
                    || Mathf.Abs(current.WidthStart - previous.WidthStart) > StillTolerance
                    || Mathf.Abs(current.WidthEnd - previous.WidthEnd) > StillTolerance) return false;
            }
            return true;
        }

        private static bool SamePosition(Vector3 current, Vector3 previous)
            => (current - previous).sqrMagnitude <= StillTolerance * StillTolerance;

        /// <summary>
        /// Component-wise comparison within StillTolerance.
        /// </summary>
        private static bool SameRotation(Quaternion current, Quaternion previous)
        {
            // Positive and negative quaternions represent the same visible rotation.
            float sign = Quaternion.Dot(current, previous) < 0f ? -1f : 1f;
            return Mathf.Abs(current.x - sign * previous.x) <= StillTolerance
                   && Mathf.Abs(current.y - sign * previous.y) <= StillTolerance
                   && Mathf.Abs(current.z - sign * previous.z) <= StillTolerance
                   && Mathf.Abs(current.w - sign * previous.w) <= StillTolerance;
        }

        /// <summary>
        /// Rebuilds the root-space capsules. The four per arm come first, so the arm capsules keep
        /// indices 0 to 7, followed by eight weapon capsules when the weapon is shown. On advancing
        /// frames it also builds swept capsules halfway between last frame's capsules and this
        /// frame's.
        /// </summary>
        private void UpdateCapsules(Matrix4x4 worldToRoot, bool weaponVisible, bool advance)
        {
            capsuleCount = 0; sweptCount = 0;
            for (int side = 0; side < 2; side++)
            {
                int first = side * 5;
                Vector3 shoulder = worldToRoot.MultiplyPoint3x4(arms[first].position);
                for (int i = 0; i < ArmRadius.Length; i++)
                {
                    Vector3 next = worldToRoot.MultiplyPoint3x4(arms[first + i + 1].position);
                    capsules[capsuleCount++] = new Capsule(shoulder, next, ArmRadius[i]);
                    shoulder = next;
                }
            }
            if (weaponVisible && weapon.Length == weaponPoints.Length)
            {
                for (int i = 0; i < weapon.Length; i++)
                    weaponPoints[i] = worldToRoot.MultiplyPoint3x4(weapon[i].position);
                Vector3 upAxis = worldToRoot.MultiplyVector(weapon[0].TransformVector(Vector3.up));
                Vector3 flatAxis = worldToRoot.MultiplyVector(weapon[6].TransformVector(Vector3.forward));
                // All weapon radii and widths scale by the length of weapon[0]'s up vector in root
                // space.
                float scale = upAxis.magnitude;
                // Two extra points, 0.29 and 0.19 local units to the left of the first and last
                // weapon transforms, extend the shape beyond both ends.
                Vector3 backEdge = worldToRoot.MultiplyPoint3x4(weapon[0].TransformPoint(Vector3.left * 0.29f));
                Vector3 gripPommel = worldToRoot.MultiplyPoint3x4(weapon[6].TransformPoint(Vector3.left * 0.19f));
                Add(backEdge, weaponPoints[0], 0.054f, upAxis, 0.065f, 0.095f);
                Add(weaponPoints[0], weaponPoints[1], 0.063f, upAxis, 0.13f, 0.17f);
                Add(weaponPoints[1], weaponPoints[2], 0.077f, upAxis, 0.17f, 0.115f);
                for (int i = 2; i <= 4; i++) Add(weaponPoints[i], weaponPoints[i + 1], 0.073f);
                Add(weaponPoints[5], weaponPoints[6], 0.066f, flatAxis, 0.065f, 0.115f);
                Add(weaponPoints[6], gripPommel, 0.064f, flatAxis, 0.115f, 0.025f);
                void Add(Vector3 a, Vector3 b, float radius,
                         Vector3 widthAxis = default, float widthStart = 0f, float widthEnd = 0f)
                {
                    // Example: with scale 1, radius 0.054 becomes 0.066 after the fixed 0.012
                    // margin.
                    capsules[capsuleCount++] = new Capsule(a, b, radius * scale + 0.012f,
                        widthAxis.normalized, widthStart * scale, widthEnd * scale);
                }
            }
            // Paused frames leave the previous capsules and the swept list unchanged.
            if (!advance) return;
            // Capsules are paired by index, so only the prefix present in both frames is compared.
            for (int i = 0; i < Mathf.Min(previousCount, capsuleCount); i++)
            {
                Capsule before = previousCapsules[i], after = capsules[i];
                float movedSquared = Mathf.Max((after.Start - before.Start).sqrMagnitude,
                                               (after.End - before.End).sqrMagnitude);
                // Only moves between 0.06 and 0.9, measured at whichever end moved more, get a
                // sweep: smaller moves need none, and larger ones are taken as jumps. The midpoint
                // capsule, with 85 percent of the radius, catches a segment that passed through a
                // sample between frames.
                if (movedSquared < 0.06f * 0.06f || movedSquared > 0.9f * 0.9f) continue;
                swept[sweptCount++] = new Capsule(
                    Vector3.Lerp(before.Start, after.Start, 0.5f),
                    Vector3.Lerp(before.End, after.End, 0.5f),
                    after.Radius * 0.85f, after.WidthAxis, after.WidthStart, after.WidthEnd);
            }
            Array.Copy(capsules, previousCapsules, capsuleCount);
            previousCount = capsuleCount;
        }

        /// <summary>
        /// Recomputes positions and rotations from joint first to the tip of the chain. Joints
        /// before first are unchanged, so SolvePanel passes the joint it altered.
        /// </summary>
        private void ForwardKinematics(int side, int first)
        {
            int start = side * ChainLength;
            Vector3 parentPosition = first == start ? headPosition : positions[first - 1];
            Quaternion parentRotation = first == start ? headRotation : rotations[first - 1];
            for (int i = first; i < start + ChainLength; i++)
            {
                positions[i] = parentPosition + parentRotation * offsets[i];
                // The correction is applied in the joint's own frame, after its base rotation.
                rotations[i] = parentRotation * baseLocal[i] * correction[i];
                parentPosition = positions[i];
                parentRotation = rotations[i];
            }
        }

        /// <summary>
        /// Runs up to three greedy passes, each moving one joint. A pass measures, picks the
        /// strongest contact, and tries three pushes at its joint and possibly its parent. It keeps
        /// the trial with the lowest total score, and solving stops once nothing improves or the
        /// strongest contact is small.
        /// </summary>
        private void SolvePanel(int side, Vector3 rearBias)
        {
            int start = side * ChainLength;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float before = MeasurePanel(side, out Contact hit);
                // A priority of 0.0015 is a depth of 0.0015 on a current capsule at full weight,
                // or 0.005 on a swept one.
                if (hit.Priority <= 0.0015f) return;
                int deepest = hit.Joint;
                // A point within 0.1 of its own joint barely moves when that joint turns, so its
                // parent is moved instead.
                if (deepest > start && (hit.Position - positions[deepest]).sqrMagnitude < 0.01f)
                    deepest--;
                // A point lying on the capsule core has no separation, so the rear bias is used.
                Vector3 away = hit.Separation.sqrMagnitude > 0.000001f
                             ? hit.Separation.normalized : rearBias;

                int bestJoint = deepest;
                Quaternion best = correction[deepest];
                // bestScore is shared by both joints tried, so the winner is the best over all
                // trials.
                float bestScore = before;
                void EvaluateJoint(int index)
                {
                    // lever × direction is the axis that swings the contact point toward the
                    // direction.
                    Vector3 lever = hit.Position - positions[index];
                    Quaternion saved = correction[index];
                    Quaternion inverseRotation = Quaternion.Inverse(rotations[index]);

                    void Evaluate(Vector3 direction, float degrees)
                    {
                        Vector3 axis = Vector3.Cross(lever, direction);
                        if (axis.sqrMagnitude < 0.000001f) return;
                        // The axis is taken into the joint's current frame, since the trial
                        // rotation is applied after the saved correction.
                        Quaternion delta = Quaternion.AngleAxis(degrees, inverseRotation * axis.normalized);
                        // The cap applies to the total correction, not the step: it is held within
                        // the joint's CorrectionLimit.
                        correction[index] = Quaternion.RotateTowards(
                            Quaternion.identity, saved * delta, CorrectionLimit[index - start]);
                        ForwardKinematics(side, index);
                        float after = MeasurePanel(side, out _);
                        // The small margin keeps rounding noise from counting as an improvement.
                        if (after + 0.000001f < bestScore)
                        {
                            bestScore = after;
                            bestJoint = index;
                            best = correction[index];
                        }
                    }

                    // A visible mask is corrected with a short sweep, not a single
                    // large joint snap. The available range still grows with the
                    // measured depth, so deeper contact can use the full bound.
                    float sweepDegrees = Mathf.Clamp(
                        (hit.Depth + 0.012f) / Mathf.Max(0.060f, lever.magnitude)
                        * Mathf.Rad2Deg * 1.45f, 5f, 21f);
                    // Example: a depth of 0.02 at a lever of 0.15 gives 0.032 / 0.15 = 0.213
                    // radians, or 12.2 degrees, and times 1.45 that is 17.7 degrees. Three pushes
                    // are tried: away with the rear bias, straight back, and away alone at 60
                    // percent.
                    Evaluate(away + rearBias * 0.45f, sweepDegrees);
                    Evaluate(rearBias, sweepDegrees);
                    Evaluate(away, sweepDegrees * 0.60f);
                    // Each joint trial ends by restoring the saved correction and positions, so
                    // the next trial starts from the same state.
                    correction[index] = saved;
                    ForwardKinematics(side, index);
                }

                EvaluateJoint(deepest);
                // The parent is tried too when the joint found nothing better, or when a contact
                // deeper than 0.025 sits on one of the first four joints.
                if (deepest > start && (bestScore == before
                    || (hit.Depth > 0.025f && deepest - start <= 3)))
                    EvaluateJoint(deepest - 1);
                if (bestScore == before) return;
                correction[bestJoint] = best;
                ForwardKinematics(side, bestJoint);
            }
        }

        /// <summary>
        /// Totals depth squared times weight over all samples and capsules, and reports the contact
        /// with the largest depth times weight among this side's own samples. Coupled samples count
        /// at 0.65, and swept capsules count at 0.3 of whichever weight applies. Example: a depth
        /// of 0.02 at full weight adds 0.0004 to the score, with priority 0.02.
        /// </summary>
        private float MeasurePanel(int side, out Contact hit)
        {
            Contact strongest = default;
            float score = 0f;
            void MeasureSamples(Sample[] points, float panelWeight, bool ownsJoint)
            {
                foreach (Sample sample in points)
                {
                    Vector3 point = Vector3.zero;
                    foreach (Influence influence in sample.Influences)
                    {
                        int jointIndex = influence.Joint;
                        // Each sample is re-skinned from the current chain pose. A joint influence
                        // places its bind-space offset by the joint's position and rotation, and
                        // an anchor influence uses the root-space matrix found by complementing
                        // its index.
                        Vector3 offset = jointIndex >= 0
                                         ? positions[jointIndex] + rotations[jointIndex] * influence.Offset
                                         : anchorMatrices[~jointIndex].MultiplyPoint3x4(influence.Offset);
                        point += offset * influence.Weight;
                    }
                    void Measure(Capsule[] group, int count, float weight)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            float depth = group[i].Penetration(point, out Vector3 separation);
                            float cost = depth * weight;
                            score += depth * cost;
                            if (!ownsJoint || cost <= strongest.Priority) continue;
                            strongest = new Contact { Joint = sample.Joint, Position = point,
                                                               Separation = separation, Depth = depth, Priority = cost };
                        }
                    }
                    Measure(capsules, capsuleCount, panelWeight);
                    Measure(swept, sweptCount, panelWeight * 0.30f);
                }
            }
            MeasureSamples(samples[side], 1f, true);
            MeasureSamples(coupledSamples[side], 0.65f, false);
            hit = strongest;
            return score;
        }

        /// <summary>
        /// For each chain joint, groups the submesh's distinct vertices whose first bone weight is
        /// on that joint, then picks spread-out vertices by farthest-point sampling. Each pick is
        /// recorded with its four skin influences. Samples are split by the side of their joint,
        /// and bones outside the chains become anchors returned in anchors.
        /// </summary>
        private static Sample[][] ReadSamples(Mesh mesh, int submesh, Transform[] skinBones,
                                              Transform[] joints, out Transform[] anchors)
        {
            var build = new BuildScan { skinBones = skinBones };
            var groups = new List<int>[JointCount];
            for (int i = 0; i < groups.Length; i++) groups[i] = new List<int>();
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            build.binds = mesh.bindposes;
            var seen = new bool[vertices.Length];
            build.slots = new int[build.skinBones.Length];
            build.anchorList = new List<Transform>();
            build.anchorSlots = new Dictionary<int, int>();
            // IndexOf gives -1 for skin bones that are not in the chains.
            for (int i = 0; i < build.slots.Length; i++)
                build.slots[i] = Array.IndexOf(joints, build.skinBones[i]);

            // The index list holds vertex indices, so seen keeps a vertex shared by several
            // triangles from being added twice.
            foreach (int vertex in mesh.GetTriangles(submesh))
            {
                if (seen[vertex]) continue;
                seen[vertex] = true;
                var weight = weights[vertex]; int jointIndex = build.slots[weight.boneIndex0];
                if (jointIndex >= 0) groups[jointIndex].Add(vertex);
            }
            var byHost = new[] { new List<Sample>(), new List<Sample>() };
            for (int jointIndex = 0; jointIndex < groups.Length; jointIndex++)
            {
                var group = groups[jointIndex];
                if (group.Count == 0) continue;
                float[] distance = new float[group.Count];
                int farthest = 0;
                for (int i = 0; i < group.Count; i++)
                {
                    distance[i] = float.PositiveInfinity;
                    // Sampling starts from the vertex with the greatest mesh z.
                    if (vertices[group[i]].z > vertices[group[farthest]].z) farthest = i;
                }
                // Example: a root joint with 40 vertices takes at most 15 samples.
                int count = Mathf.Min(group.Count, SamplesPerJoint[jointIndex % ChainLength]);
                for (int i = 0; i < count; i++)
                {
                    var picked = group[farthest]; var weight = weights[picked]; var raw = new RawSample { vertex = vertices[picked], influences = new List<Influence>(4) };
                    AddInfluence(weight.boneIndex0, weight.weight0, ref build, ref raw);
                    AddInfluence(weight.boneIndex1, weight.weight1, ref build, ref raw);
                    AddInfluence(weight.boneIndex2, weight.weight2, ref build, ref raw);
                    AddInfluence(weight.boneIndex3, weight.weight3, ref build, ref raw);
                    byHost[jointIndex / ChainLength].Add(new Sample(jointIndex, raw.influences.ToArray()));

                    int nextFarthest = farthest;
                    // The pick is at distance zero from itself, so every vertex before it in the
                    // group is compared against that and not a stale distance.
                    distance[farthest] = 0f;
                    for (int j = 0; j < group.Count; j++)
                    {
                        // distance holds each vertex's squared distance to its nearest chosen
                        // sample, and the next pick is the vertex farthest from all chosen
                        // samples.
                        distance[j] = Mathf.Min(distance[j], (vertices[group[j]] - raw.vertex).sqrMagnitude);
                        if (distance[j] > distance[nextFarthest]) nextFarthest = j;
                    }
                    // Picking stops early once every vertex is within 0.002 of a chosen sample.
                    if (distance[nextFarthest] < 0.002f * 0.002f) break;
                    farthest = nextFarthest;
                }
            }
            anchors = build.anchorList.ToArray();
            return new[] { byHost[0].ToArray(), byHost[1].ToArray() };
        }

        /// <summary>
        /// Adds one skin weight to the sample, skipping zero weights. A bone outside the chains
        /// gets one anchor slot, shared by all samples that use it. The slot is stored as its
        /// bitwise complement, so slot 0 becomes -1 and slot 1 becomes -2, and any negative Joint
        /// marks an anchor.
        /// </summary>
        private static void AddInfluence(int index, float weight, ref BuildScan build, ref RawSample sample)
        {
            if (weight <= 0f) return;
            int slot = build.slots[index];
            if (slot < 0)
            {
                if (!build.anchorSlots.TryGetValue(index, out int anchorSlot))
                {
                    anchorSlot = build.anchorList.Count;
                    build.anchorList.Add(build.skinBones[index]);
                    build.anchorSlots.Add(index, anchorSlot);
                }
                slot = ~anchorSlot;
            }
            // The bind pose takes the mesh vertex into the bone's bind space.
            sample.influences.Add(new Influence(
                slot, build.binds[index].MultiplyPoint3x4(sample.vertex), weight));
        }

        /// <summary>
        /// The strongest contact found by MeasurePanel: the sample's joint and point, the
        /// separation from the capsule, the depth, and depth times the panel weight as priority.
        /// </summary>
        private struct Contact
        {
            internal int Joint;
            internal Vector3 Position, Separation;
            internal float Depth, Priority;
        }
    }
}
