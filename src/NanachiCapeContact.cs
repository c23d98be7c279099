/*
 * Pushes cape vertices out of a carried weapon each frame, on a private copy of the cape mesh. The
 * cape is skinned into root space, and thinned sample vertices are tested against weapon capsules
 * and body capsules. For each side, SolvePanel tries three candidate push directions, keeps the
 * one that removes the most overlap without adding body overlap, and stores up to six control
 * points. Step turns those controls into per-vertex offset targets, eases each offset toward its
 * target, and uploads vertices. SurfaceShading then rebuilds normals and tangents from the same
 * offsets array, so Upload must follow every offset change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AcolyteNanachi
{
    /// <summary>
    /// Owns a copy of the cape's mesh from construction until Dispose, and drives it from Step once
    /// per frame.
    /// </summary>
    internal sealed class NanachiCapeContact : IDisposable
    {
        /// <summary>
        /// Prepended to every bone name looked up in the donor bone dictionary.
        /// </summary>
        private const string Prefix = "ValveBiped.Bip01_";
        /// <summary>
        /// One control per grid cell from Sample.Cell: two columns by three rows on each side.
        /// </summary>
        private const int ControlsPerPanel = 6;
        /// <summary>
        /// Radius in bind-pose x/y over which one control influences vertices.
        /// </summary>
        private const float Reach = 0.15f;
        /// <summary>
        /// Upper limit on the offset any single control may request.
        /// </summary>
        private const float MaximumOffset = 0.085f;
        private const float OffsetSmoothTime = 0.105f;
        private const float OffsetSpeed = 0.24f;
        /// <summary>
        /// Largest turn of a side's push direction per second, 150 degrees expressed in radians.
        /// </summary>
        private const float DirectionSpeed = 150f * Mathf.Deg2Rad;

        private readonly Transform root;
        private readonly SkinnedMeshRenderer cape;
        private readonly Transform[] weapon;
        private readonly Mesh original;
        private readonly Mesh mesh;
        /// <summary>
        /// Arrays from here to allowance are indexed by mesh vertex and have the same length.
        /// </summary>
        private readonly Vector3[] bindVertices;
        private readonly Vector3[] output;
        private readonly Vector3[] offsets;
        private readonly Vector3[] offsetVelocity;
        /// <summary>
        /// Per-vertex weight from the caller's mask; a vertex with zero or less is never moved or
        /// sampled.
        /// </summary>
        private readonly float[] allowance;
        private readonly SurfaceShading shading;
        /// <summary>
        /// bones, bindPoses and skin are indexed alike; skin holds, for each bone, the bind-to-root
        /// matrix rebuilt in Step.
        /// </summary>
        private readonly Transform[] bones;
        private readonly Matrix4x4[] bindPoses;
        private readonly Matrix4x4[] skin;
        private readonly BoneWeight[] weights;
        /// <summary>
        /// Indices of vertices with positive allowance, in ascending order; only these are offset
        /// or reshaded.
        /// </summary>
        private readonly int[] movable;
        private readonly Sample[] samples;
        private readonly Transform chest;
        /// <summary>
        /// Chest rotation relative to the root at construction, inverted so Step can measure how
        /// far the chest has turned since then.
        /// </summary>
        private readonly Quaternion inverseChestRest;
        private readonly BodySegment[] bodySegments;
        private readonly Capsule[] body;
        /// <summary>
        /// Capsule count and point count are fixed by UpdateCapsules, which reads exactly seven
        /// weapon transforms.
        /// </summary>
        private readonly Capsule[] weaponCapsules = new Capsule[8];
        private readonly Vector3[] weaponPoints = new Vector3[7];
        /// <summary>
        /// Work buffers for BuildControls; scratch holds the controls of the candidate currently
        /// being tried.
        /// </summary>
        private readonly Control[] scratch = new Control[ControlsPerPanel];
        private readonly Vector2[] contactCenters = new Vector2[ControlsPerPanel];
        private readonly float[] contactMass = new float[ControlsPerPanel];
        private readonly float[] controlDemands = new float[ControlsPerPanel];
        /// <summary>
        /// Index 0 is the side with bind x below zero, index 1 the rest, matching Sample.Side and
        /// Step.
        /// </summary>
        private readonly Control[][] controls = { new Control[ControlsPerPanel], new Control[ControlsPerPanel] };
        private readonly int[] panelAnchor = { -1, -1 };
        /// <summary>
        /// Push direction per side in bind space; zero means the side has no direction yet, so the
        /// next solve snaps instead of rotating.
        /// </summary>
        private readonly Vector3[] bindDirections = new Vector3[2];
        private readonly int[] previousDirection = { -1, -1 };
        /// <summary>
        /// True while any offset or its velocity is non-zero, so Step must keep easing the cape
        /// back even with no weapon.
        /// </summary>
        private bool dirty;
        private bool disposed;

        /// <summary>
        /// The mask must have one entry per cape vertex, or the constructor throws before it
        /// touches the renderer; missing donor bones only drop body segments or the chest tracking.
        /// </summary>
        internal NanachiCapeContact(Transform root, SkinnedMeshRenderer cape, Transform[] weaponChain, IReadOnlyDictionary<string, Transform> donorBones, float[] allowMask)
        {
            this.root = root;
            this.cape = cape;
            weapon = weaponChain;
            original = cape.sharedMesh;
            if (allowMask.Length != original.vertexCount)
            {
                throw new ArgumentException("Cape contact mask does not match the hat mesh.", nameof(allowMask));
            }
            allowance = allowMask;
            // Bind positions are copied once; output starts as the same positions and gets bind
            // plus offset for moved vertices.
            bindVertices = original.vertices;
            output = (Vector3[])bindVertices.Clone();
            offsets = new Vector3[bindVertices.Length];
            offsetVelocity = new Vector3[bindVertices.Length];
            bones = cape.bones;
            weights = original.boneWeights;
            bindPoses = original.bindposes;
            skin = new Matrix4x4[bones.Length];
            // Yields null when the prefixed name is absent, which Segment and the chest code treat
            // as not present.
            Transform Lookup(string name)
            {
                return donorBones.TryGetValue(Prefix + name, out Transform bone) ? bone : null;
            }
            chest = Lookup("Spine4");
            // With no chest bone, chest motion is identity, so candidate directions stay fixed
            // relative to the root.
            inverseChestRest = chest ? Quaternion.Inverse(Quaternion.Inverse(root.rotation) * chest.rotation) : Quaternion.identity;
            var segments = new List<BodySegment>();
            // A segment is added only when both ends resolve, so body can hold fewer than nine
            // capsules.
            void Segment(string from, string to, float radius)
            {
                Transform start = Lookup(from), end = Lookup(to);
                if (start && end)
                {
                    segments.Add(new BodySegment(start, end, radius));
                }
            }
            var movableVertices = new List<int>();
            var cells = new Dictionary<Vector3Int, int>();
            // Movable vertices are binned into 0.025-unit cubes, and each occupied cube yields one
            // sample to keep the per-frame tests small.
            const float cell = 0.025f;
            for (int vertex = 0; vertex < allowance.Length; vertex++)
            {
                if (allowance[vertex] <= 0f)
                {
                    continue;
                }
                movableVertices.Add(vertex);
                Vector3 value = bindVertices[vertex] / cell;
                var key = new Vector3Int(Mathf.FloorToInt(value.x), Mathf.FloorToInt(value.y), Mathf.FloorToInt(value.z));
                // Keeps the vertex with the highest allowance in each cube; on a tie the earlier
                // vertex stays because the test is strict.
                if (!cells.TryGetValue(key, out int old) || allowance[vertex] > allowance[old])
                {
                    cells[key] = vertex;
                }
            }
            movable = movableVertices.ToArray();
            // SurfaceShading keeps a reference to this same offsets array, so it always shades the
            // offsets written in Step.
            shading = new SurfaceShading(original, bindVertices, offsets, movable);
            samples = new Sample[cells.Count];
            int sampleCount = 0;
            // Per side, the anchor is the sample nearest a fixed bind point, with a small penalty
            // for low allowance; it stays -1 if a side has no samples.
            var anchorScore = new[] { float.PositiveInfinity, float.PositiveInfinity };
            foreach (int vertex in cells.Values)
            {
                Vector3 position = bindVertices[vertex];
                var sample = new Sample(vertex, position);
                samples[sampleCount++] = sample;
                Vector3 anchor = new Vector3(sample.Side == 0 ? -0.195f : 0.195f, 0.68f, -0.2f);
                float score = (position - anchor).sqrMagnitude + (1f - allowance[vertex]) * 0.003f;
                if (score < anchorScore[sample.Side])
                {
                    anchorScore[sample.Side] = score;
                    panelAnchor[sample.Side] = vertex;
                }
            }
            Segment("Pelvis", "Spine2", 0.115f);
            Segment("Spine2", "Spine4", 0.125f);
            Segment("Spine4", "Neck1", 0.1f);
            foreach (string side in new[] { "L_", "R_" })
            {
                Segment(side + "UpperArm", side + "Forearm", 0.05f);
                Segment(side + "Forearm", side + "Hand", 0.064f);
                Segment(side + "Hand", side + "Finger22", 0.07f);
            }
            bodySegments = segments.ToArray();
            body = new Capsule[bodySegments.Length];
            // The copy is marked dynamic and swapped in, so the shared source mesh is never
            // written.
            mesh = UnityEngine.Object.Instantiate(original);
            mesh.name = original.name;
            mesh.MarkDynamic();
            cape.sharedMesh = mesh;
        }

        /// <summary>
        /// Skipped after Dispose and for non-positive dt; otherwise solves contacts only while the
        /// weapon is visible and has seven transforms.
        /// </summary>
        internal void Step(float dt, bool weaponVisible)
        {
            if (disposed || dt <= 0f)
            {
                return;
            }
            bool active = weaponVisible && weapon.Length == weaponPoints.Length;
            // Nothing to solve and nothing left to ease back, so the mesh already equals bind
            // pose.
            if (!active && !dirty)
            {
                return;
            }
            // Caps the step at 1/20 s so a long frame cannot overshoot the easing or the direction
            // turn.
            float solverDt = Mathf.Min(dt, 1f / 20f);
            if (active)
            {
                Matrix4x4 toRoot = root.worldToLocalMatrix;
                UpdateCapsules(toRoot);
                // Bone matrices are combined with the root's inverse so skinned samples share the
                // capsules' root space.
                for (int bone = 0; bone < skin.Length; bone++)
                {
                    skin[bone] = toRoot * bones[bone].localToWorldMatrix * bindPoses[bone];
                }
                // Refreshes each sample's skinned position, its deepest weapon capsule and depth,
                // and its body depth, which SolvePanel, BuildControls and Evaluate then read.
                for (int index = 0; index < samples.Length; index++)
                {
                    ref Sample sample = ref samples[index];
                    sample.Position = TransformVertex(sample.Vertex, bindVertices[sample.Vertex], true);
                    sample.Depth = FindWeaponDepth(sample.Position, out sample.Capsule);
                    sample.BodyDepth = FindBodyDepth(sample.Position);
                }
                // Axis used to flatten candidate directions, so they are never pushed along the
                // weapon.
                Vector3 shaft = (weaponPoints[4] - weaponPoints[2]).normalized;
                Quaternion chestMotion = chest ? Quaternion.Inverse(root.rotation) * chest.rotation * inverseChestRest : Quaternion.identity;
                for (int side = 0; side < controls.Length; side++)
                {
                    SolvePanel(side, chestMotion, shaft, DirectionSpeed * solverDt);
                }
            }
            else
            {
                // Zeroing the directions makes every target zero, so the cape eases back over the
                // next frames.
                ClearControls();
            }
            bool animate = false;
            bool changed = false;
            foreach (int vertex in movable)
            {
                Vector3 bind = bindVertices[vertex];
                // Side chosen by bind x sign, matching Sample.Side, so each vertex reads only its
                // own panel's controls.
                int side = bind.x < 0f ? 0 : 1;
                float strength = active ? Field(controls[side], new Vector2(bind.x, bind.y)) * allowance[vertex] : 0f;
                Vector3 target = bindDirections[side] * strength;
                // Eases toward the target with a speed cap of 0.24 units per second; at dt 1/60 an
                // offset moves at most 0.004 units per frame.
                Vector3 smoothed = Vector3.SmoothDamp(offsets[vertex], target, ref offsetVelocity[vertex], OffsetSmoothTime, OffsetSpeed, solverDt);
                // Snaps tiny leftovers to exact zero so dirty can clear and Step can stop running.
                if (strength <= 0f && smoothed.sqrMagnitude < 1e-8f && offsetVelocity[vertex].sqrMagnitude < 1e-6f)
                {
                    smoothed = Vector3.zero;
                    offsetVelocity[vertex] = Vector3.zero;
                }
                changed |= smoothed != offsets[vertex];
                animate |= smoothed.sqrMagnitude > 0f || offsetVelocity[vertex].sqrMagnitude > 0f;
                offsets[vertex] = smoothed;
                output[vertex] = bind + smoothed;
            }
            // Uploads when an offset moved or when the moving/settled state flips.
            if (changed || dirty != animate)
            {
                Upload();
            }
            dirty = animate;
        }

        /// <summary>
        /// Stops any easing at once; the mesh is restored to bind pose and uploaded only when it
        /// was displaced.
        /// </summary>
        internal void Reset()
        {
            if (disposed)
            {
                return;
            }
            ClearControls();
            Array.Clear(offsetVelocity, 0, offsetVelocity.Length);
            if (!dirty)
            {
                return;
            }
            Array.Clear(offsets, 0, offsets.Length);
            Array.Copy(bindVertices, output, bindVertices.Length);
            Upload();
            dirty = false;
        }

        /// <summary>
        /// Restores the original mesh only if the renderer still holds this copy, then destroys the
        /// copy; repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (cape && cape.sharedMesh == mesh)
            {
                cape.sharedMesh = original;
            }
            UnityEngine.Object.Destroy(mesh);
        }

        private void Upload()
        {
            // Bounds stay those copied from the original mesh, as recalculation is suppressed.
            mesh.SetVertices(output, 0, output.Length, MeshUpdateFlags.DontRecalculateBounds);
            shading.Upload(mesh);
        }

        /// <summary>
        /// A point in bind x/y plus the offset it requests; a default entry has zero strength and
        /// is ignored by Field.
        /// </summary>
        private readonly struct Control
        {
            internal readonly Vector2 Position;
            internal readonly float Strength;
            internal Control(Vector2 position, float strength) =>
                (Position, Strength) = (position, strength);
        }

        /// <summary>
        /// Clears this side's controls first, so any early return leaves the side applying no push
        /// this frame.
        /// </summary>
        private void SolvePanel(int side, Quaternion chestMotion, Vector3 shaft, float maxTurn)
        {
            Array.Clear(controls[side], 0, ControlsPerPanel);
            int anchor = panelAnchor[side];
            // panelDepth sums depth squared times allowance over the side's samples; worst must
            // beat 0.0025 or nothing is solved.
            float panelDepth = 0f, worst = .0025f;
            foreach (Sample sample in samples)
            {
                if (sample.Side != side)
                {
                    continue;
                }
                float value = sample.Depth * allowance[sample.Vertex];
                panelDepth += value * sample.Depth;
                worst = Mathf.Max(worst, value);
            }
            if (anchor < 0 || worst <= .0025f)
            {
                return;
            }
            // Columns are the skinned images of the anchor's bind axes; the inverse maps
            // root-space directions back into bind space.
            Matrix4x4 basis = Matrix4x4.identity;
            basis.SetColumn(0, TransformVertex(anchor, Vector3.right, false));
            basis.SetColumn(1, TransformVertex(anchor, Vector3.up, false));
            basis.SetColumn(2, TransformVertex(anchor, Vector3.forward, false));
            Matrix4x4 inverseBasis = basis.inverse;
            int bestDirection = -1;
            Vector3 best = Vector3.zero;
            // A candidate is kept only if it removes more than 1.5% of panelDepth.
            float bestScore = panelDepth * 0.015f;
            for (int direction = 0; direction < 3; direction++)
            {
                // Three tilts of the backward axis in root space, rotated with the chest and
                // flattened against the shaft.
                float yaw = direction switch { 0 => 0.45f, 1 => -0.55f, _ => 0f };
                Vector3 rootDirection = Vector3.ProjectOnPlane(chestMotion * new Vector3(0f, yaw, -1f), shaft).normalized;
                Vector3 anchoredDirection = inverseBasis.MultiplyVector(rootDirection).normalized;
                // Skips a direction the inverse basis collapses, which would give no usable
                // bind-space push.
                if (anchoredDirection.sqrMagnitude < .5f)
                {
                    continue;
                }
                BuildControls(side, rootDirection);
                float score = Evaluate(side, anchoredDirection);
                // Favors the direction chosen last frame by 2.5% of panelDepth, so near ties do
                // not make the cape flicker.
                if (direction == previousDirection[side])
                {
                    score += panelDepth * 0.025f;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    bestDirection = direction;
                    Array.Copy(scratch, controls[side], scratch.Length);
                    best = anchoredDirection;
                }
            }
            if (bestDirection < 0)
            {
                return;
            }
            Vector3 current = bindDirections[side];
            // Rotates at most maxTurn radians from last frame's direction; at 1/60 s that is 2.5
            // degrees.
            Vector3 smoothed = current.sqrMagnitude < .5f ? best : Vector3.RotateTowards(current, best, maxTurn, 0f);
            // While still turning, the controls are rebuilt for the partly turned direction and
            // kept only if they still beat the threshold.
            if (Vector3.Dot(smoothed, best) < .9999f)
            {
                BuildControls(side, basis.MultiplyVector(smoothed).normalized);
                // Evaluate reads scratch, so clearing controls here does not affect the check
                // below.
                Array.Clear(controls[side], 0, ControlsPerPanel);
                if (Evaluate(side, smoothed) > panelDepth * 0.015f)
                {
                    Array.Copy(scratch, controls[side], scratch.Length);
                }
            }
            // The direction and choice are saved even when the partly turned controls were
            // dropped, so turning continues next frame.
            bindDirections[side] = smoothed;
            previousDirection[side] = bestDirection;
        }

        /// <summary>
        /// Removes all controls and forgets both sides' directions, so the next solve snaps to its
        /// best direction.
        /// </summary>
        private void ClearControls()
        {
            for (int side = 0; side < controls.Length; side++)
            {
                Array.Clear(controls[side], 0, ControlsPerPanel);
                previousDirection[side] = -1;
                bindDirections[side] = Vector3.zero;
            }
        }

        /// <summary>
        /// Fills scratch with one control per grid cell that has a penetrating sample, placed at
        /// the cells' weighted contact center.
        /// </summary>
        private void BuildControls(int side, Vector3 direction)
        {
            Array.Clear(scratch, 0, scratch.Length);
            Array.Clear(contactCenters, 0, contactCenters.Length);
            Array.Clear(contactMass, 0, contactMass.Length);
            Array.Clear(controlDemands, 0, controlDemands.Length);
            foreach (Sample sample in samples)
            {
                if (sample.Side != side || sample.Depth < .0025f)
                {
                    continue;
                }
                // Distance to leave the deepest capsule along the candidate direction, which
                // direction must be of unit length for.
                float exit = weaponCapsules[sample.Capsule].Exit(sample.Position, direction);
                float allowed = allowance[sample.Vertex];
                float penetration = sample.Depth - .0025f;
                // Weight grows with penetration squared, so deeper samples pull the control's
                // position toward them.
                float weight = penetration * penetration * allowed;
                float ramp = Mathf.SmoothStep(0f, 1f, penetration / .012f);
                // Divides by allowance because Step multiplies the field by allowance again.
                // Example: exit 0.02, allowance 0.5, penetration 0.012 gives min(0.085, 0.024 /
                // 0.5) times 1, which is 0.048.
                float demand = Mathf.Min(MaximumOffset, (exit + .004f) / Mathf.Max(allowed, .4f)) * ramp;
                int cell = sample.Cell;
                contactCenters[cell] += sample.BindXY * weight;
                contactMass[cell] += weight;
                controlDemands[cell] = Mathf.Max(controlDemands[cell], demand);
            }
            // Cells with no contact keep a zero control, which Field skips.
            for (int index = 0; index < scratch.Length; index++)
            {
                if (contactMass[index] > 0f)
                {
                    scratch[index] = new Control(contactCenters[index] / contactMass[index], controlDemands[index]);
                }
            }
        }

        /// <summary>
        /// Scores scratch for this side: weapon depth squared removed, minus seven times the new
        /// body overlap squared beyond a 0.004 margin.
        /// </summary>
        private float Evaluate(int side, Vector3 direction)
        {
            float removed = 0f, newBodyOverlap = 0f;
            foreach (Sample sample in samples)
            {
                if (sample.Side != side)
                {
                    continue;
                }
                float strength = Field(scratch, sample.BindXY) * allowance[sample.Vertex];
                if (strength < .001f)
                {
                    continue;
                }
                // Direction is in bind space, so it is skinned as a vector at the sample's vertex
                // before moving the root-space position.
                Vector3 offset = TransformVertex(sample.Vertex, direction * strength, false);
                Vector3 position = sample.Position + offset;
                float after = FindWeaponDepth(position, out _);
                removed += sample.Depth * sample.Depth - after * after;
                float overlap = Mathf.Max(0f, FindBodyDepth(position) - sample.BodyDepth - .004f);
                newBodyOverlap += overlap * overlap;
            }
            return removed - 7f * newBodyOverlap;
        }

        /// <summary>
        /// Takes the strongest control, not the sum, with a falloff that is 1 at distance zero and
        /// 0 at Reach. Example: at half of Reach the falloff is 0.0625 times 3, which is 0.1875 of
        /// the strength.
        /// </summary>
        private static float Field(Control[] patch, Vector2 point)
        {
            float field = 0f;
            foreach (Control control in patch)
            {
                if (control.Strength <= 0f)
                {
                    continue;
                }
                float sqr = (point - control.Position).sqrMagnitude;
                if (sqr >= Reach * Reach)
                {
                    continue;
                }
                float distance = Mathf.Sqrt(sqr) / Reach;
                float falloff = 1f - distance;
                field = Mathf.Max(field, control.Strength * falloff * falloff * falloff * falloff * (1f + 4f * distance));
            }
            return field;
        }

        /// <summary>
        /// Bind data is set once; Position, Capsule, Depth and BodyDepth are rewritten for every
        /// sample in Step.
        /// </summary>
        private struct Sample
        {
            internal readonly int Vertex;
            internal readonly int Side;
            internal readonly int Cell;
            internal readonly Vector2 BindXY;
            internal Vector3 Position;
            internal int Capsule;
            internal float Depth;
            internal float BodyDepth;

            internal Sample(int vertex, Vector3 position)
            {
                Vertex = vertex;
                Side = position.x < 0f ? 0 : 1;
                // Column from |x| in steps of 0.13, row from y in steps of 0.105, each clamped.
                // Example: x 0.2, y 0.7 gives column 1 and row 2, so cell 5.
                Cell = Mathf.Clamp((int)((Mathf.Abs(position.x) - .045f) / .13f), 0, 1) +
                    2 * Mathf.Clamp((int)((position.y - .48f) / .105f), 0, 2);
                BindXY = new Vector2(position.x, position.y);
                Position = default;
                Capsule = 0;
                Depth = BodyDepth = 0f;
            }
        }

        private readonly struct BodySegment
        {
            internal readonly Transform Start, End;
            internal readonly float Radius;

            internal BodySegment(Transform start, Transform end, float radius) =>
                (Start, End, Radius) = (start, end, radius);
        }

        /// <summary>
        /// Rebuilds body and weapon capsules in root space from current transforms; it needs weapon
        /// to hold seven transforms.
        /// </summary>
        private void UpdateCapsules(Matrix4x4 toRoot)
        {
            for (int index = 0; index < body.Length; index++)
            {
                BodySegment segment = bodySegments[index];
                body[index] = new Capsule(toRoot.MultiplyPoint3x4(segment.Start.position), toRoot.MultiplyPoint3x4(segment.End.position), segment.Radius);
            }
            for (int index = 0; index < weapon.Length; index++)
            {
                weaponPoints[index] = toRoot.MultiplyPoint3x4(weapon[index].position);
            }
            Vector3 bladeWidth = toRoot.MultiplyVector(weapon[0].TransformVector(Vector3.up));
            Vector3 gripDepth = toRoot.MultiplyVector(weapon[6].TransformVector(Vector3.forward));
            // The weapon's scale along its own up axis scales every weapon radius and width, so a
            // scaled weapon keeps matching shapes.
            float scale = bladeWidth.magnitude;
            Vector3 backEdge = toRoot.MultiplyPoint3x4(weapon[0].TransformPoint(Vector3.left * .29f));
            Vector3 gripPommel = toRoot.MultiplyPoint3x4(weapon[6].TransformPoint(Vector3.left * .19f));
            // Every radius gets an extra 0.002 margin after scaling.
            void Set(int index, Vector3 a, Vector3 b, float radius, Vector3 width = default, float first = 0f, float last = 0f) =>
                weaponCapsules[index] = new Capsule(a, b, radius * scale + .002f, width, first * scale, last * scale);
            Set(0, backEdge, weaponPoints[0], .054f, bladeWidth, .065f, .095f);
            Set(1, weaponPoints[0], weaponPoints[1], .063f, bladeWidth, .13f, .17f);
            Set(2, weaponPoints[1], weaponPoints[2], .077f, bladeWidth, .17f, .115f);
            // Capsules 3 to 5 span points 2-3, 3-4 and 4-5 and get no width, so they are plain
            // capsules.
            for (int index = 2; index <= 4; index++)
            {
                Set(index + 1, weaponPoints[index], weaponPoints[index + 1], .073f);
            }
            Set(6, weaponPoints[5], weaponPoints[6], .066f, gripDepth, .065f, .115f);
            Set(7, weaponPoints[6], gripPommel, .064f, gripDepth, .115f, .025f);
        }

        /// <summary>
        /// Reports the deepest capsule and its index; with no overlap it returns zero and index 0.
        /// </summary>
        private float FindWeaponDepth(Vector3 point, out int index)
        {
            float result = 0f;
            index = 0;
            for (int candidate = 0; candidate < weaponCapsules.Length; candidate++)
            {
                float depth = weaponCapsules[candidate].Depth(point);
                if (depth > result)
                {
                    result = depth;
                    index = candidate;
                }
            }
            return result;
        }

        private float FindBodyDepth(Vector3 point)
        {
            float result = 0f;
            foreach (Capsule capsule in body)
            {
                result = Mathf.Max(result, capsule.Depth(point));
            }
            return result;
        }

        /// <summary>
        /// Blends four bone matrices by weight; point mode includes translation and gives a
        /// root-space position, vector mode does not.
        /// </summary>
        private Vector3 TransformVertex(int vertex, Vector3 value, bool point)
        {
            BoneWeight weight = weights[vertex];
            return point
                ? skin[weight.boneIndex0].MultiplyPoint3x4(value) * weight.weight0 +
                    skin[weight.boneIndex1].MultiplyPoint3x4(value) * weight.weight1 +
                    skin[weight.boneIndex2].MultiplyPoint3x4(value) * weight.weight2 +
                    skin[weight.boneIndex3].MultiplyPoint3x4(value) * weight.weight3
                : skin[weight.boneIndex0].MultiplyVector(value) * weight.weight0 +
                    skin[weight.boneIndex1].MultiplyVector(value) * weight.weight1 +
                    skin[weight.boneIndex2].MultiplyVector(value) * weight.weight2 +
                    skin[weight.boneIndex3].MultiplyVector(value) * weight.weight3;
        }

        /// <summary>
        /// A segment swept by a flat band along width, whose half-extent runs linearly from
        /// firstWidth at start to lastWidth at end, then rounded by radius.
        /// </summary>
        private readonly struct Capsule
        {
            private readonly Vector3 start, length, width;
            private readonly float inverseLength, firstWidth, lastWidth, radius;
            private readonly Vector3 center;
            private readonly float reachSquared;

            internal Capsule(Vector3 start, Vector3 end, float radius, Vector3 width = default, float firstWidth = 0f, float lastWidth = 0f)
            {
                this.start = start;
                length = end - start;
                // The floor on squared length stops a zero-length segment from dividing by zero.
                inverseLength = 1f / Mathf.Max(length.sqrMagnitude, 1e-6f);
                this.radius = radius;
                // With the default width the projection is zero and normalizing keeps it zero, so
                // the band vanishes.
                this.width = Vector3.ProjectOnPlane(width, length).normalized;
                this.firstWidth = firstWidth;
                this.lastWidth = lastWidth;
                center = (start + end) * .5f;
                // Bounding sphere around the middle; points outside it skip the full distance
                // test.
                float reach = .5f * length.magnitude + radius + Mathf.Max(firstWidth, lastWidth);
                reachSquared = reach * reach;
            }

            private Vector3 Separation(Vector3 point)
            {
                float along = Mathf.Clamp01(Vector3.Dot(point - start, length) * inverseLength);
                var radial = point - (start + along * length);
                float halfWidth = Mathf.Lerp(firstWidth, lastWidth, along);
                // Removes the band's share of the radial offset, so inside the band only the
                // distance perpendicular to it counts.
                return radial - width * Mathf.Clamp(Vector3.Dot(radial, width), -halfWidth, halfWidth);
            }

            /// <summary>
            /// Penetration depth: radius minus distance to the core, never below zero.
            /// </summary>
            internal float Depth(Vector3 point) =>
                (point - center).sqrMagnitude >= reachSquared ? 0f : Mathf.Max(0f, radius - Separation(point).magnitude);

            // Distance from an interior point to this shell along a bind-pose
            // direction, with a positive skin-contact distance added by caller.
            internal float Exit(Vector3 point, Vector3 direction)
            {
                // Solves |separation + t*direction| = radius for the forward root t, treating the
                // core point as fixed.
                Vector3 separation = Separation(point);
                float projected = Vector3.Dot(separation, direction);
                return Mathf.Max(0f, -projected + Mathf.Sqrt(Mathf.Max(0f,
                    projected * projected + radius * radius - separation.sqrMagnitude)));
            }
        }

        /// <summary>
        /// Rebuilds normals and tangents of movable vertices from how the offsets bend the surface
        /// in bind x/y.
        /// </summary>
        private sealed class SurfaceShading
        {
            private readonly struct Stencil
            {
                internal readonly int Group, Center;
                internal readonly Term[] Terms;
                internal Stencil(int group, int center, Term[] terms) =>
                    (Group, Center, Terms) = (group, center, terms);
            }

            private readonly struct Term
            {
                internal readonly int Vertex;
                internal readonly float X, Y;
                internal Term(int vertex, float x, float y) =>
                    (Vertex, X, Y) = (vertex, x, y);
            }

            /// <summary>
            /// The owner's offsets array, read on every Upload.
            /// </summary>
            private readonly Vector3[] offsets;
            private readonly int[] movable;
            private readonly Vector3[] restNormals;
            private readonly Vector4[] restTangents;
            private readonly Vector3[] normals;
            private readonly Vector4[] tangents;
            /// <summary>
            /// Vertex index to position group, or -1 for vertices in no counted triangle.
            /// </summary>
            private readonly int[] groupByVertex;
            private readonly Stencil[] stencils;
            private readonly Vector3[] dx, dy;

            internal SurfaceShading(Mesh mesh, Vector3[] points, Vector3[] offsets, int[] movable)
            {
                this.offsets = offsets;
                this.movable = movable;
                restNormals = mesh.normals;
                restTangents = mesh.tangents;
                normals = (Vector3[])restNormals.Clone();
                tangents = (Vector4[])restTangents.Clone();
                groupByVertex = new int[points.Length];
                Array.Fill(groupByVertex, -1);
                var lookup = new Dictionary<Vector2Int, int>();
                var representatives = new List<int>();
                var neighbors = new List<HashSet<int>>();
                // Vertices sharing bind x/y to five decimals, regardless of z, share one group, so
                // split copies of a point share one gradient.
                int Group(int vertex)
                {
                    if (groupByVertex[vertex] >= 0)
                    {
                        return groupByVertex[vertex];
                    }
                    Vector3 point = points[vertex];
                    var key = new Vector2Int(Mathf.RoundToInt(point.x * 100000f), Mathf.RoundToInt(point.y * 100000f));
                    if (!lookup.TryGetValue(key, out int group))
                    {
                        group = representatives.Count;
                        lookup.Add(key, group);
                        representatives.Add(vertex);
                        neighbors.Add(new HashSet<int>());
                    }
                    groupByVertex[vertex] = group;
                    return group;
                }
                void Link(int a, int b)
                {
                    if (a != b)
                    {
                        neighbors[a].Add(b);
                        neighbors[b].Add(a);
                    }
                }
                // Only the second submesh supplies edges, and triangles with any corner above uv y
                // 0.5615 are skipped.
                int[] triangles = mesh.GetTriangles(1);
                Vector2[] uv = mesh.uv;
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                    if (uv[a].y > .5615f || uv[b].y > .5615f || uv[c].y > .5615f)
                    {
                        continue;
                    }
                    a = Group(a);
                    b = Group(b);
                    c = Group(c);
                    Link(a, b);
                    Link(b, c);
                    Link(c, a);
                }
                var movableGroups = new bool[representatives.Count];
                foreach (int vertex in movable)
                {
                    if (groupByVertex[vertex] >= 0)
                    {
                        movableGroups[groupByVertex[vertex]] = true;
                    }
                }
                var stencilList = new List<Stencil>();
                for (int group = 0; group < movableGroups.Length; group++)
                {
                    if (!movableGroups[group])
                    {
                        continue;
                    }
                    int representative = representatives[group];
                    var raw = new List<(int Group, Vector2 Delta, float Weight)>();
                    // Normal matrix for a weighted least-squares fit of the offset gradient; the
                    // 0.025 added to the diagonal keeps it invertible with few or aligned
                    // neighbors.
                    float xx = .025f, xy = 0f, yy = .025f;
                    foreach (int other in neighbors[group])
                    {
                        int otherRepresentative = representatives[other];
                        Vector2 delta = points[otherRepresentative] - points[representative];
                        // Inverse squared distance weighting, floored at 0.006 units of distance.
                        float weight = 1f / Mathf.Max(3.6e-5f, delta.sqrMagnitude);
                        xx += weight * delta.x * delta.x;
                        xy += weight * delta.x * delta.y;
                        yy += weight * delta.y * delta.y;
                        raw.Add((otherRepresentative, delta, weight));
                    }
                    float inverse = 1f / (xx * yy - xy * xy);
                    Term[] terms = new Term[raw.Count];
                    for (int index = 0; index < terms.Length; index++)
                    {
                        var item = raw[index];
                        float scale = inverse * item.Weight;
                        // Each term is a row of the inverse normal matrix times weight times
                        // delta, so summing term times neighbor offset change gives the gradient
                        // in x and y.
                        terms[index] = new Term(item.Group, scale * (yy * item.Delta.x - xy * item.Delta.y), scale * (xx * item.Delta.y - xy * item.Delta.x));
                    }
                    stencilList.Add(new Stencil(group, representative, terms));
                }
                stencils = stencilList.ToArray();
                // Indexed by group; groups without a stencil keep zero, which Upload treats as
                // undeformed.
                dx = new Vector3[movableGroups.Length];
                dy = new Vector3[movableGroups.Length];
            }

            /// <summary>
            /// Resets each movable vertex to its rest normal and tangent, then applies the bend;
            /// vertices outside movable keep their rest values.
            /// </summary>
            internal void Upload(Mesh mesh)
            {
                foreach (Stencil stencil in stencils)
                {
                    // Gradients use representatives' offsets only, so every vertex of a group
                    // shares one result.
                    Vector3 center = offsets[stencil.Center];
                    Vector3 tu = Vector3.zero, tv = Vector3.zero;
                    foreach (Term term in stencil.Terms)
                    {
                        Vector3 delta = offsets[term.Vertex] - center;
                        tu += delta * term.X;
                        tv += delta * term.Y;
                    }
                    dx[stencil.Group] = tu;
                    dy[stencil.Group] = tv;
                }
                foreach (int vertex in movable)
                {
                    Vector3 restNormal = restNormals[vertex];
                    Vector4 restTangent = restTangents[vertex];
                    normals[vertex] = restNormal;
                    tangents[vertex] = restTangent;
                    int group = groupByVertex[vertex];
                    if (group < 0 || dx[group].sqrMagnitude + dy[group].sqrMagnitude < 1e-8f)
                    {
                        continue;
                    }
                    // derivativeX and derivativeY are the deformed surface's derivatives along bind x
                    // and y; with z unchanged they form the Jacobian of the deformation.
                    Vector3 derivativeX = Vector3.right + dx[group];
                    Vector3 derivativeY = Vector3.up + dy[group];
                    // These three cross products are the Jacobian's cofactor columns, which carry
                    // normals; with no offset they give back the rest normal.
                    Vector3 geometricNormal = Vector3.Cross(derivativeY, Vector3.forward);
                    // Determinant of the Jacobian; at 0.25 or below the surface is too compressed
                    // or folded and keeps rest shading.
                    float determinant = Vector3.Dot(derivativeX, geometricNormal);
                    if (determinant <= .25f)
                    {
                        continue;
                    }
                    Vector3 tangent = Vector3.Cross(Vector3.forward, derivativeX);
                    Vector3 bitangent = Vector3.Cross(derivativeX, derivativeY);
                    Vector3 normal = (geometricNormal * restNormal.x + tangent * restNormal.y + bitangent * restNormal.z).normalized;
                    // Tangents are carried by the Jacobian itself, then made perpendicular to the
                    // new normal.
                    Vector3 carriedTangent = derivativeX * restTangent.x + derivativeY * restTangent.y + Vector3.forward * restTangent.z;
                    carriedTangent = Vector3.ProjectOnPlane(carriedTangent, normal).normalized;
                    if (normal.sqrMagnitude < .5f || carriedTangent.sqrMagnitude < .5f)
                    {
                        continue;
                    }
                    // Fades the correction in between determinant 0.25 and 0.7. Example:
                    // determinant 0.475 gives 0.5, so halfway between rest and bent.
                    float amount = Mathf.SmoothStep(0f, 1f, (determinant - .25f) / .45f);
                    normal = Vector3.Lerp(restNormal, normal, amount).normalized;
                    carriedTangent = Vector3.ProjectOnPlane(Vector3.Lerp(restTangent, carriedTangent, amount), normal).normalized;
                    if (normal.sqrMagnitude < .5f || carriedTangent.sqrMagnitude < .5f)
                    {
                        continue;
                    }
                    normals[vertex] = normal;
                    // Keeps the rest tangent's w so the bitangent's handedness is unchanged.
                    tangents[vertex] = new Vector4(carriedTangent.x, carriedTangent.y, carriedTangent.z, restTangent.w);
                }
                // Uploads the whole arrays, including unchanged rest values, without recalculating
                // bounds.
                mesh.SetNormals(normals, 0, normals.Length, MeshUpdateFlags.DontRecalculateBounds);
                mesh.SetTangents(tangents, 0, tangents.Length, MeshUpdateFlags.DontRecalculateBounds);
            }
        }
    }
}
