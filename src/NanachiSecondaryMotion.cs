/*
 * Drives springy secondary motion for two ear chains and a tail chain on a rig, and writes only
 * the local rotations of three joints per chain. NanachiSecondaryMotion looks bones up by name,
 * builds one Chain per group and forwards Reset, idle, locomotion and per-frame Step calls to
 * them. Locomotion, the expressive pose and ground correction reach the tail chain only. Each Step
 * splits the frame into substeps and moves a target chain through the rest pose plus an optional
 * procedural idle rotation. Each joint's tip then follows its target on a damped spring, and its
 * swing is clamped to an ellipse and its turn rate is capped before the joints are written. Long
 * frames, large jumps or scale changes snap the chain back to rest instead of simulating across
 * the gap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AcolyteNanachi;

/// <summary>
/// Models the effective root -> bone1 -> bone2 -> bone3 -> bone4 chain directly.
/// </summary>
internal sealed class NanachiSecondaryMotion
{
    /// <summary>
    /// Index 0 is the left ear, index 1 the right ear and index 2 the tail; the tail-only
    /// forwarding methods below depend on that order.
    /// </summary>
    private readonly Chain[] chains;

    /// <summary>
    /// Bones are keyed as a prefix plus 1 to 4, for example "tail 1" through "tail 4". A missing
    /// key throws from the dictionary indexer, and a broken parent chain throws from Chain.
    /// </summary>
    internal NanachiSecondaryMotion(IReadOnlyDictionary<string, Transform> bones)
    {
        chains =
        [
            new Chain(bones, "head ear left ", ears: true),
            new Chain(bones, "head ear right ", ears: true),
            new Chain(bones, "tail ", ears: false)
        ];
    }

    internal void Reset()
    {
        foreach (var chain in chains) chain.Reset();
    }

    internal void EnableIdleMotion()
    {
        foreach (var chain in chains) chain.EnableIdleMotion();
    }

    /// <summary>
    /// These three calls reach only chains[2], so the ear chains never see locomotion, the
    /// expressive pose or ground correction.
    /// </summary>
    internal void SetLocomotion(float amount, float speed) => chains[2].SetLocomotion(amount, speed);
    internal void EnableExpressiveTail() => chains[2].EnableExpressiveTail();
    internal void AcceptTailGroundCorrection(Vector3 normal) => chains[2].AcceptGroundCorrection(normal);

    internal void Step(float dt)
    {
        foreach (var chain in chains) chain.Step(dt);
    }

    private sealed class Chain
    {
        /// <summary>
        /// Only bones 2 to 4 are simulated; bone 1 is the anchor whose pose drives the chain.
        /// </summary>
        private const int Count = 3;
        /// <summary>
        /// Substep ceiling: a 0.02 s frame becomes ceil(2.4) = 3 substeps of about 0.0067 s.
        /// </summary>
        private const float MaxStep = 1f / 120f;
        /// <summary>
        /// Gallop cycles per second at movementSpeed 1 and full movementAmount.
        /// </summary>
        private const double StepFrequency = 1.15;
        private readonly Transform anchor;
        private readonly Transform[] joints = new Transform[Count];
        private readonly Vector3[] restPositions = new Vector3[Count];
        private readonly Quaternion[] restRotations = new Quaternion[Count];
        /// <summary>
        /// Offset composed after each rest rotation. It stays identity unless the expressive tail
        /// lifts the joints, and joint 0 then also receives pitch compensation.
        /// </summary>
        private readonly Quaternion[] baseRotations =
        {
            Quaternion.identity, Quaternion.identity, Quaternion.identity
        };
        /// <summary>
        /// Tip of each joint in its own local space. These tips, not the joints, are what the
        /// spring simulates.
        /// </summary>
        private readonly Vector3[] ends = new Vector3[Count];
        private readonly float[] frequencies;
        /// <summary>
        /// Elliptical swing limits per joint in degrees, applied in ConstrainSwing.
        /// </summary>
        private readonly float[] forwardLimits;
        private readonly float[] sidewaysLimits;
        /// <summary>
        /// Damping ratio below 1, so tips overshoot slightly before they settle.
        /// </summary>
        private readonly float damping;
        /// <summary>
        /// Largest turn of a joint in degrees per second, enforced through LimitSpeed.
        /// </summary>
        private float bendSpeed;
        private readonly bool isEar;
        private readonly bool isLeft;
        private bool idleMotion;
        private bool expressiveTail;
        /// <summary>
        /// World up expressed in the first joint's rest frame at construction. UpdateTailPitch
        /// measures tilt against it.
        /// </summary>
        private readonly Vector3 bindUp;
        private float pitchCompensation;
        /// <summary>
        /// Seconds since the last Reset. It drives the idle animations and their 1.4 s fade-in.
        /// </summary>
        private double motionTime;
        private float movementTarget;
        private float movementAmount;
        private float movementSpeed = 1f;
        /// <summary>
        /// Gallop phase in radians, kept within [0, 2π).
        /// </summary>
        private double runPhase;
        /// <summary>
        /// Tip positions and target tips are measured from the anchor's position with world
        /// orientation; velocities are in units per second.
        /// </summary>
        private readonly Vector3[] positions = new Vector3[Count];
        private readonly Vector3[] velocities = new Vector3[Count];
        private readonly Vector3[] targets = new Vector3[Count];
        /// <summary>
        /// Last written local rotation of each joint, kept between frames so LimitSpeed can
        /// rate-limit from it.
        /// </summary>
        private readonly Quaternion[] shown = new Quaternion[Count];
        /// <summary>
        /// Anchor pose at the previous Step, used to interpolate substeps and to detect jumps.
        /// </summary>
        private Vector3 previousPosition;
        private Quaternion previousRotation;
        private Vector3 previousScale;
        private bool initialized;

        internal Chain(IReadOnlyDictionary<string, Transform> bones, string prefix, bool ears)
        {
            isEar = ears;
            // isLeft mirrors the ear yaw and picks each ear's pulse timing.
            isLeft = prefix.Contains("left");
            anchor = bones[prefix + "1"];
            for (var index = 0; index < Count; index++)
            {
                joints[index] = bones[prefix + (index + 2)];
                // Step composes rotations down exactly this parent chain and writes localRotation,
                // so any other hierarchy is rejected.
                if (joints[index].parent != (index == 0 ? anchor : joints[index - 1]))
                    throw new InvalidOperationException("Unexpected secondary-motion bone hierarchy: " + joints[index].name);
                restPositions[index] = joints[index].localPosition;
                restRotations[index] = joints[index].localRotation;
                shown[index] = restRotations[index] * baseRotations[index];
            }
            // A joint's tip is where its child sits in the joint's local space, so the first two
            // tips come from the next joints' rest positions.
            ends[0] = restPositions[1];
            ends[1] = restPositions[2];
            ends[2] = ears ? new Vector3(0, 0.08f, 0.01f) : new Vector3(0f, 0.075f, 0.08f);
            frequencies = ears ? [3f, 2.5f, 2.1f] : [2.5f, 2.1f, 1.8f];
            // Collection expressions give each chain its own arrays, so EnableExpressiveTail can
            // overwrite the tail's limits without affecting the ears.
            forwardLimits = ears ? [8f, 13f, 18f] : [4f, 7f, 10f];
            sidewaysLimits = ears ? [5f, 9f, 13f] : [6f, 10f, 15f];
            damping = ears ? 0.62f : 0.65f;
            bendSpeed = ears ? 120f : 90f;
            bindUp = Quaternion.Inverse(anchor.rotation * restRotations[0]) * Vector3.up;
        }

        /// <summary>
        /// Puts every joint back to its rest rotation times its base offset, and zeroes velocities
        /// and time. Clearing initialized makes the next Step call Initialize, which rebuilds
        /// positions and targets.
        /// </summary>
        internal void Reset()
        {
            initialized = false;
            motionTime = 0.0;
            movementTarget = movementAmount = 0f;
            runPhase = 0.0;
            pitchCompensation = 0f;
            // Drops any pitch compensation from the first tail joint and returns it to the plain
            // 50 degree lift.
            if (expressiveTail)
                baseRotations[0] = Quaternion.AngleAxis(50f, Vector3.right);
            for (var index = 0; index < Count; index++)
            {
                shown[index] = restRotations[index] * baseRotations[index];
                joints[index].localRotation = shown[index];
                velocities[index] = Vector3.zero;
            }
        }

        internal void EnableIdleMotion() => idleMotion = true;

        /// <summary>
        /// Switches the tail to a raised pose of 50, 25 and 0 degrees about local X, with much
        /// wider swing limits and a 240 degrees per second turn rate. It then resets so the pose
        /// shows at once; ear chains ignore the call.
        /// </summary>
        internal void EnableExpressiveTail()
        {
            if (isEar)
                return;
            expressiveTail = true;
            var levels = new[] { 50f, 25f, 0f };
            var forward = new[] { 20f, 40f, 55f };
            var sideways = new[] { 24f, 38f, 48f };
            bendSpeed = 240f;
            for (var index = 0; index < Count; index++)
            {
                baseRotations[index] = Quaternion.AngleAxis(levels[index], Vector3.right);
                forwardLimits[index] = forward[index];
                sidewaysLimits[index] = sideways[index];
            }
            Reset();
        }

        /// <summary>
        /// Reads back joint rotations written after Step, so the next Step continues from that pose
        /// instead of undoing it.
        /// </summary>
        internal void AcceptGroundCorrection(Vector3 normal)
        {
            if (!initialized) return;
            for (var index = 0; index < Count; index++)
            {
                shown[index] = joints[index].localRotation;
                // Tips are recomputed from the transforms and measured from the anchor position,
                // like the rest of positions.
                positions[index] = joints[index].TransformPoint(ends[index]) - anchor.position;
                var inward = Vector3.Dot(velocities[index], normal);
                // Only motion against normal is removed: with normal up, a velocity of (0, -2, 0)
                // becomes zero, while (0, 2, 0) is kept.
                if (inward < 0f) velocities[index] -= normal * inward;
            }
        }

        internal void SetLocomotion(float amount, float speed)
        {
            // NaN or infinite input falls back to no movement and unit speed; otherwise amount is
            // clamped to 0..1 and speed to 0.4..2.
            movementTarget = float.IsFinite(amount) ? Mathf.Clamp01(amount) : 0f;
            movementSpeed = float.IsFinite(speed) ? Mathf.Clamp(speed, 0.4f, 2f) : 1f;
        }

        internal void Step(float dt)
        {
            // The negated test rejects NaN as well as zero and negative dt.
            if (!(dt > 0f)) return;
            var position = anchor.position;
            var rotation = anchor.rotation;
            var scale = anchor.lossyScale;
            // For a uniform scale s, lossyScale has magnitude s√3, so avatarScale is s and the
            // jump threshold becomes 2s.
            var avatarScale = Mathf.Max(0.01f, scale.magnitude / Mathf.Sqrt(3f));
            // Snaps to rest instead of springing across a gap: on the first call, a frame over
            // 0.16 s, a turn over 100 degrees or any scale change.
            if (!initialized || dt > 0.16f ||
                Vector3.Distance(position, previousPosition) > 2f * avatarScale ||
                Quaternion.Angle(rotation, previousRotation) > 100f ||
                (scale - previousScale).sqrMagnitude > 1e-6f)
            {
                Initialize(position, rotation, scale);
                return;
            }
            var steps = Mathf.CeilToInt(dt / MaxStep);
            var step = dt / steps;
            var remainingShift = position - previousPosition;
            // Shifting the stored tips against the anchor's movement keeps them fixed in world
            // space, which makes them lag behind a moving body.
            for (var index = 0; index < Count; index++) { positions[index] -= remainingShift; targets[index] -= remainingShift; }
            for (var iteration = 1; iteration <= steps; iteration++)
            {
                motionTime += step;
                // Exponential easing: each 1/120 s substep closes about 4.5% of the gap to
                // movementTarget.
                movementAmount = Mathf.Lerp(movementAmount, movementTarget, 1f - Mathf.Exp(-step / 0.18f));
                runPhase += step * Math.PI * 2.0 * StepFrequency * movementSpeed * movementAmount;
                // One subtraction is enough, because a substep advances the phase by at most about
                // 0.12 radians.
                if (runPhase >= Math.PI * 2.0) runPhase -= Math.PI * 2.0;
                // The last substep reaches blend 1, so the interpolated anchor ends exactly at
                // this frame's pose.
                var blend = iteration / (float)steps;
                var animatedShift = Vector3.Lerp(-remainingShift, Vector3.zero, blend);
                var animatedRotation = Quaternion.Slerp(previousRotation, rotation, blend);
                UpdateTailPitch(animatedRotation, step, immediate: false);
                var guideParentShift = animatedShift;
                var guideParentRotation = animatedRotation;
                // Forward kinematics down the chain with two parent frames: the deformed frame the
                // joint actually hangs from, and an undeformed guide frame that includes the idle
                // rotation.
                for (var index = 0; index < Count; index++)
                {
                    var proposedRestPosition = animatedShift + animatedRotation * Vector3.Scale(restPositions[index], scale);
                    var proposedRestRotation = animatedRotation * restRotations[index] * baseRotations[index];
                    var proposedRestEnd = proposedRestRotation * Vector3.Scale(ends[index], scale);

                    // The target tip follows the guide chain, so a parent's lag does not drag the
                    // child's target along with it.
                    var guidePosition = guideParentShift + guideParentRotation * Vector3.Scale(restPositions[index], scale);
                    var guideRotation = guideParentRotation * restRotations[index] * baseRotations[index] * IdleGuide(index);
                    var guideEnd = guidePosition + guideRotation * Vector3.Scale(ends[index], scale);
                    // Target speed over this substep is the damper's reference, so a steadily
                    // moving target is followed without drag.
                    var driveVelocity = (guideEnd - targets[index]) / step;
                    targets[index] = guideEnd;

                    var omega = 2f * Mathf.PI * frequencies[index];
                    var stiffness = omega * omega;
                    var dampingTerm = 2f * damping * omega;
                    // Implicit Euler step of a damped spring, stable for any step length. For ear
                    // joint 0 at 3 Hz, stiffness is about 355 and the damping term about 23.4.
                    var nextVelocity = (velocities[index] + ((guideEnd - positions[index]) * (stiffness * step)) +
                        (driveVelocity * (dampingTerm * step))) / (1f + dampingTerm * step + stiffness * step * step);
                    var proposedPosition = positions[index] + nextVelocity * step;
                    var localPosition = proposedPosition - proposedRestPosition;
                    // The spring only proposes a tip; the rotation that reaches it is clamped to
                    // the swing ellipse and then rate-limited.
                    var direction = ConstrainSwing(index, proposedRestRotation, proposedRestEnd, localPosition);
                    var target = SwingRotation(proposedRestEnd, direction) * proposedRestRotation;
                    shown[index] = LimitSpeed(shown[index], Quaternion.Inverse(animatedRotation) * target, bendSpeed * step);
                    var deformedRotation = animatedRotation * shown[index];
                    var visibleEnd = proposedRestPosition + deformedRotation * Vector3.Scale(ends[index], scale);
                    // Velocity and position are rebuilt from the clamped visible tip, so the
                    // limits feed back into the spring instead of letting it wind up beyond them.
                    velocities[index] = (visibleEnd - positions[index]) / step;
                    positions[index] = visibleEnd;
                    guideParentShift = guidePosition;
                    guideParentRotation = guideRotation;
                    animatedShift = proposedRestPosition;
                    animatedRotation = deformedRotation;
                }
            }
            for (var index = 0; index < Count; index++) joints[index].localRotation = shown[index];
            previousPosition = position;
            previousRotation = rotation;
            previousScale = scale;
        }

        /// <summary>
        /// Returns a small extra rotation for one joint's target. It is identity unless idle motion
        /// is on, and it fades in over 1.4 s of motionTime.
        /// </summary>
        private Quaternion IdleGuide(int joint)
        {
            if (!idleMotion) return Quaternion.identity;
            var time = (float)motionTime;
            var modeBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / 1.4f));
            float pitch, yaw;
            if (isEar)
            {
                // Ears twitch in 2.4 s sin² pulses that repeat every 7.8 s on the left and every
                // 8.7 s on the right, with different start offsets; each joint lags its parent by
                // 0.16 s.
                var delay = time - joint * 0.16f;
                var fidget = Pulse(delay - (isLeft ? 0.45f : 2.4f), isLeft ? 7.8f : 8.7f, 2.4f);
                var roll = Pulse(delay - (isLeft ? 0.7f : 2.65f), isLeft ? 7.8f : 8.7f, 2.4f);
                pitch = (2.2f + 1.9f * joint) * fidget;
                yaw = (isLeft ? 1f : -1f) * (1f + joint) * roll;
            }
            else
            {
                var calmTime = time - joint * 0.38f;
                // The tail sway amplitude cycles between 0.25 and 1 every 8.6 s, and each joint
                // lags its parent by 0.38 s.
                var envelope = 0.25f + 0.75f * Mathf.Pow(Mathf.Sin(Mathf.PI * time / 8.6f), 2f);
                yaw = (3.6f + 1.95f * joint) * envelope * Mathf.Sin(2f * Mathf.PI * calmTime / 5.8f);
                var breathing = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * calmTime / 6.7f);
                pitch = (joint == 0 ? 0.8f : joint == 1 ? -1.8f : 3f) * breathing;
                var gallopTime = (float)runPhase - joint * 0.85f;
                var gallopPitch = (4.5f + 3.25f * joint) * Mathf.Sin(gallopTime);
                var gallopYaw = (joint == 0 ? 1.2f : joint == 1 ? -2.5f : 4f) * (0.5f + 0.5f * Mathf.Sin(gallopTime - 0.7f));
                // movementAmount cross-fades from the calm values to gallop terms that follow
                // runPhase, each joint lagging by 0.85 rad.
                yaw = Mathf.Lerp(yaw, gallopYaw, movementAmount);
                pitch = Mathf.Lerp(pitch, gallopPitch, movementAmount);
                // The expressive tail replaces both with a 4.8 s wag, which movementAmount
                // cross-fades into larger run swings.
                if (expressiveTail)
                {
                    var wagTime = 2f * Mathf.PI * time / 4.8f - joint * 0.8f;
                    var wagYaw = (joint == 0 ? 6f : joint == 1 ? 12f : 18f) * Mathf.Sin(wagTime);
                    var wagPitch = (joint == 0 ? 3f : joint == 1 ? 10f : 16f) * Mathf.Sin(wagTime - 0.9f);
                    var runTime = (float)runPhase - joint * 0.85f;
                    var runYaw = (joint == 0 ? 12f : joint == 1 ? 22f : 30f) * Mathf.Sin(runTime);
                    var runPitch = (joint == 0 ? 8f : joint == 1 ? 22f : 35f) * Mathf.Sin(runTime - 0.9f);
                    yaw = Mathf.Lerp(wagYaw, runYaw, movementAmount);
                    pitch = Mathf.Lerp(wagPitch, runPitch, movementAmount);
                }
            }
            // pitch and yaw are degrees about two axes perpendicular to the tip direction. Their
            // vector sum is one axis-angle turn, so pitch 3 and yaw 4 give 5 degrees.
            var forward = ends[joint].normalized;
            var side = (Vector3.right - forward * Vector3.Dot(Vector3.right, forward)).normalized;
            var up = Vector3.Cross(forward, side).normalized;
            var vector = (side * pitch + up * yaw) * modeBlend;
            // Near-zero input gives identity, which includes modeBlend 0 right after a Reset.
            return vector.sqrMagnitude > 1e-10f ? Quaternion.AngleAxis(vector.magnitude, vector) : Quaternion.identity;
        }

        /// <summary>
        /// Measures how far world up has turned about the first joint's X axis since construction,
        /// ignoring the X component, and lowers the 50 degree lift by 0.8 of that rise.
        /// </summary>
        private void UpdateTailPitch(Quaternion anchorRotation, float dt, bool immediate)
        {
            if (!expressiveTail) return;
            var currentUp = Quaternion.Inverse(anchorRotation * restRotations[0]) * Vector3.up;
            currentUp.x = 0f;
            var targetUp = bindUp;
            targetUp.x = 0f;
            var rise = Vector3.SignedAngle(currentUp, targetUp, Vector3.right);
            // Only rises of 0 to 40 degrees count: a rise of 20 gives a 34 degree lift, while 60
            // is clamped to 40 and gives 18.
            var target = -0.8f * Mathf.Clamp(rise, 0f, 40f);
            pitchCompensation = immediate
                ? target
                : Mathf.Lerp(pitchCompensation, target, 1f - Mathf.Exp(-dt / 0.05f));
            baseRotations[0] = Quaternion.AngleAxis(50f + pitchCompensation, Vector3.right);
        }

        /// <summary>
        /// Returns 0 before time 0, then a sin² bump during the first duration seconds of every
        /// period; with duration 2.4, it peaks at 1 when the phase is 1.2.
        /// </summary>
        private static float Pulse(float time, float period, float duration)
        {
            if (time < 0f) return 0f;
            var phase = Mathf.Repeat(time, period);
            if (phase >= duration) return 0f;
            var bell = Mathf.Sin(Mathf.PI * phase / duration);
            return bell * bell;
        }

        /// <summary>
        /// Turns the swing from the rest direction into a rotation vector in degrees in the rest
        /// frame, split along IdleGuide's two axes; twist about the tip is dropped. Outside the
        /// ellipse, both parts shrink onto it: ear joint 0, with limits 8 and 5, turns a swing of
        /// (16, 0) into (8, 0).
        /// </summary>
        private Vector3 ConstrainSwing(int joint, Quaternion restRotation, Vector3 restDirection, Vector3 proposed)
        {
            // A tip at the pivot has no direction, so the rest direction is kept.
            if (proposed.sqrMagnitude <= 1e-12f) return restDirection.normalized;
            var swing = SwingRotation(restDirection, proposed);
            // Non-negative w selects the shorter arc, keeping the angle within 180 degrees.
            if (swing.w < 0f) swing = new Quaternion(-swing.x, -swing.y, -swing.z, -swing.w);
            var vectorPart = new Vector3(swing.x, swing.y, swing.z);
            var magnitude = vectorPart.magnitude;
            if (magnitude < 1e-7f) return restDirection.normalized;
            var restSpace = Quaternion.Inverse(restRotation) *
                (vectorPart * (2f * Mathf.Atan2(magnitude, swing.w) * Mathf.Rad2Deg / magnitude));
            var restForward = ends[joint].normalized;
            var restSide = (Vector3.right - restForward * Vector3.Dot(Vector3.right, restForward)).normalized;
            var restUp = Vector3.Cross(restForward, restSide).normalized;
            var forward = Vector3.Dot(restSpace, restSide);
            var side = Vector3.Dot(restSpace, restUp);
            var violation = Mathf.Sqrt(forward * forward / (forwardLimits[joint] * forwardLimits[joint]) +
                side * side / (sidewaysLimits[joint] * sidewaysLimits[joint]));
            if (violation > 1f) { forward /= violation; side /= violation; }
            var clippedSpace = restSide * forward + restUp * side;
            if (clippedSpace.sqrMagnitude < 1e-10f) return restDirection.normalized;
            return Quaternion.AngleAxis(clippedSpace.magnitude, restRotation * clippedSpace) * restDirection.normalized;
        }

        /// <summary>
        /// Shortest-arc rotation built from the half-angle form (cross, 1 + dot) and normalized.
        /// For opposite directions it turns 180 degrees about an axis perpendicular to from, using
        /// up when from lies along right.
        /// </summary>
        private static Quaternion SwingRotation(Vector3 from, Vector3 to)
        {
            from.Normalize();
            to.Normalize();
            var axis = Vector3.Cross(from, to);
            var w = 1f + Vector3.Dot(from, to);
            if (w < 1e-6f)
            {
                var fallback = Vector3.Cross(from, Vector3.right);
                if (fallback.sqrMagnitude < 1e-6f) fallback = Vector3.Cross(from, Vector3.up);
                return Quaternion.AngleAxis(180f, fallback);
            }
            return Unit(new Quaternion(axis.x, axis.y, axis.z, w));
        }

        /// <summary>
        /// A 3 degree gap with a 1 degree limit gives amount 1/3. Interpolation is component-wise
        /// and renormalized, so the step angle is close to the limit but not exactly equal to it.
        /// </summary>
        private static Quaternion LimitSpeed(Quaternion current, Quaternion target, float degrees)
        {
            // Matching hemispheres makes the interpolation take the short way round.
            if (Quaternion.Dot(current, target) < 0f) target = new Quaternion(-target.x, -target.y, -target.z, -target.w);
            var delta = Quaternion.Inverse(current) * target;
            var vector = new Vector3(delta.x, delta.y, delta.z);
            var sine = vector.magnitude;
            var angle = 2f * Mathf.Atan2(sine, Mathf.Abs(delta.w)) * Mathf.Rad2Deg;
            var amount = angle > degrees ? degrees / angle : 1f;
            return Unit(new Quaternion(
                Mathf.Lerp(current.x, target.x, amount),
                Mathf.Lerp(current.y, target.y, amount),
                Mathf.Lerp(current.z, target.z, amount),
                Mathf.Lerp(current.w, target.w, amount)));
        }

        private static Quaternion Unit(Quaternion q)
        {
            var inverseMagnitude = 1f / Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x * inverseMagnitude, q.y * inverseMagnitude, q.z * inverseMagnitude, q.w * inverseMagnitude);
        }

        /// <summary>
        /// Positions and targets start at the rest tips, measured from the anchor, with zero
        /// velocity, and the anchor pose is recorded so the next Step simulates. The idle guide is
        /// left out because motionTime is 0 after Reset, where IdleGuide returns identity.
        /// </summary>
        private void Initialize(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Reset();
            UpdateTailPitch(rotation, 0f, immediate: true);
            var parentPosition = Vector3.zero;
            var parentRotation = rotation;
            for (var index = 0; index < Count; index++)
            {
                var restPosition = parentPosition + parentRotation * Vector3.Scale(restPositions[index], scale);
                var restRotation = parentRotation * restRotations[index] * baseRotations[index];
                shown[index] = restRotations[index] * baseRotations[index];
                joints[index].localRotation = shown[index];
                positions[index] = targets[index] = restPosition + restRotation * Vector3.Scale(ends[index], scale);
                parentPosition = restPosition;
                parentRotation = restRotation;
            }
            previousPosition = position;
            previousRotation = rotation;
            previousScale = scale;
            initialized = true;
        }
    }
}
