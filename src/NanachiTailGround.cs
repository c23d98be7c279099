/*
 * Bends the tail's base joint upward so the skinned tail stays above the ground. The constructor
 * gathers each vertex with meaningful weight on a bone whose name starts with "tail ", and records
 * how far each influencing bone reaches. Each Step builds up to three ground planes: the model's
 * own floor in preview, otherwise raycast hits below three tail bones. A cheap bone-sphere test
 * can skip the frame; otherwise the tail is skinned on the CPU while searching for the smallest
 * joint angle that restores the margin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace AcolyteNanachi;

internal sealed class NanachiTailGround
{
    private readonly Transform model;
    private readonly Transform[] bones;
    private readonly Transform joint;
    private readonly Transform middle;
    private readonly Transform tip;
    private readonly Matrix4x4[] bind;
    private readonly Matrix4x4[] skin;
    /// <summary>
    /// For each bone index, the largest bind-space distance from that bone to a tail vertex it
    /// influences; scaled in Step, it bounds those vertices in a sphere.
    /// </summary>
    private readonly float[] radii;
    private readonly int[] usedBones;
    private readonly Plane[] planes = new Plane[3];
    private readonly Sample[] samples;
    private readonly bool displayFloor;
    private int planeCount;

    /// <summary>
    /// Positive infinity when no ground plane was found.
    /// </summary>
    internal float MinimumClearance { get; private set; }
    /// <summary>
    /// Degrees of upward rotation applied on the last Step.
    /// </summary>
    internal float LastCorrection { get; private set; }

    internal NanachiTailGround(Transform sourceModel, Transform[] skeleton, NanachiAsset asset)
    {
        model = sourceModel; bones = skeleton;
        // Single throws unless exactly one bone has each name.
        joint = bones.Single(bone => bone.name == "tail 2");
        middle = bones.Single(bone => bone.name == "tail 3");
        tip = bones.Single(bone => bone.name == "tail 4");
        // Bind poses from the first part are indexed with every part's bone indices.
        bind = asset.Parts[0].Mesh.bindposes; skin = new Matrix4x4[bones.Length];
        // With no CharacterBody above the model, it is treated as a preview and uses its own floor
        // instead of raycasts.
        radii = new float[bones.Length]; displayFloor = !model.GetComponentInParent<CharacterBody>();
        var tails = new HashSet<int>();
        for (int i = 0; i < bones.Length; i++) if (bones[i].name.StartsWith("tail ", StringComparison.Ordinal)) tails.Add(i);
        var points = new List<Sample>();
        var used = new HashSet<int>();
        foreach (var part in asset.Parts)
        {
            var vertices = part.Mesh.vertices; var weights = part.Mesh.boneWeights;
            for (int index = 0; index < vertices.Length; index++)
            {
                var weight = weights[index];
                // Sums weights on tail bones; 0.7 on a tail bone plus 0.3 on a hip bone gives 0.7.
                float tail = (tails.Contains(weight.boneIndex0) ? weight.weight0 : 0f) + (tails.Contains(weight.boneIndex1) ? weight.weight1 : 0f) + (tails.Contains(weight.boneIndex2) ? weight.weight2 : 0f) + (tails.Contains(weight.boneIndex3) ? weight.weight3 : 0f);
                if (tail < .01f) continue;
                points.Add(new Sample { Position = vertices[index], Weight = weight });
                Add(weight.boneIndex0, weight.weight0, vertices[index]); Add(weight.boneIndex1, weight.weight1, vertices[index]);
                Add(weight.boneIndex2, weight.weight2, vertices[index]); Add(weight.boneIndex3, weight.weight3, vertices[index]);
            }
        }
        samples = points.ToArray(); usedBones = used.ToArray();
        void Add(int index, float weight, Vector3 point)
        {
            if (weight <= 0f) return;
            // Only positive weights widen a bone's radius.
            used.Add(index); radii[index] = Mathf.Max(radii[index], bind[index].MultiplyPoint3x4(point).magnitude);
        }
    }

    internal bool Step(float dt, out Vector3 groundNormal)
    {
        groundNormal = Vector3.up;
        LastCorrection = 0f;
        // The negated test also rejects a NaN time step.
        if (!(dt > 0f) || samples.Length == 0) return false;
        // A uniform scale s gives a lossy scale of length s times the square root of 3, so this
        // recovers s, floored at 0.1.
        float scale = Mathf.Max(.1f, joint.lossyScale.magnitude / Mathf.Sqrt(3f));
        float margin = .018f * scale;
        planeCount = 0;
        if (displayFloor) planes[planeCount++] = new Plane(model.up, model.position);
        else { AddGround(joint.position, scale); AddGround(middle.position, scale); AddGround(tip.position, scale); }
        if (planeCount == 0) { MinimumClearance = float.PositiveInfinity; return false; }
        float before = float.PositiveInfinity;
        foreach (int index in usedBones)
        {
            Vector3 size = bones[index].lossyScale;
            float radius = radii[index] * Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            // Every vertex lies inside its bone's sphere, so if all spheres clear the margin,
            // skinning is skipped.
            for (int plane = 0; plane < planeCount; plane++) before = Mathf.Min(before, planes[plane].GetDistanceToPoint(bones[index].position) - radius);
        }
        if (before >= margin) { MinimumClearance = before; return false; }
        MinimumClearance = Clearance(out groundNormal); if (MinimumClearance >= margin) return false;
        var start = joint.localRotation; float low = 0f, high = 0f; float bestClearance = MinimumClearance, bestAngle = 0f; bool found = false;
        // Sweeps in 3 degree steps about the joint's local x axis; the first clearing angle
        // brackets the answer, and the best clearance seen is kept in case none clears.
        for (float angle = 3f; angle <= 45f; angle += 3f)
        {
            joint.localRotation = start * Quaternion.AngleAxis(angle, Vector3.right);
            float value = Clearance(out _);
            if (value > bestClearance) { bestClearance = value; bestAngle = angle; }
            if (value >= margin) { high = angle; low = angle - 3f; found = true; break; }
        }
        if (found)
        {
            // Seven halvings shrink the 3 degree bracket to about 0.023 degrees, with high kept on
            // the clearing side; a 6 to 9 bracket first tests 7.5.
            for (int i = 0; i < 7; i++)
            {
                float angle = (low + high) * .5f;
                joint.localRotation = start * Quaternion.AngleAxis(angle, Vector3.right);
                if (Clearance(out _) >= margin) high = angle; else low = angle;
            }
            bestAngle = high;
        }
        // The chosen rotation stays on the joint after Step returns.
        joint.localRotation = start * Quaternion.AngleAxis(bestAngle, Vector3.right);
        LastCorrection = bestAngle; MinimumClearance = Clearance(out groundNormal); return bestAngle > 0f;
    }

    private void AddGround(Vector3 point, float scale)
    {
        Vector3 origin = point + Vector3.up * (.65f * scale); float length = 2.5f * scale;
        // Hits with a normal y of 0.25 or less, such as walls, are ignored.
        if (Physics.Raycast(origin, Vector3.down, out var hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y > .25f)
            planes[planeCount++] = new Plane(hit.normal, hit.point);
    }

    private float Clearance(out Vector3 normal)
    {
        // Rebuilds skin matrices from the current pose, so trial rotations set in Step take
        // effect.
        foreach (int index in usedBones) skin[index] = bones[index].localToWorldMatrix * bind[index];
        float value = float.PositiveInfinity; normal = Vector3.up;
        foreach (var sample in samples)
        {
            var weight = sample.Weight;
            // Zero-weight influences may read unfilled zero matrices, which add nothing once
            // multiplied by zero.
            Vector3 point = skin[weight.boneIndex0].MultiplyPoint3x4(sample.Position) * weight.weight0
                + skin[weight.boneIndex1].MultiplyPoint3x4(sample.Position) * weight.weight1
                + skin[weight.boneIndex2].MultiplyPoint3x4(sample.Position) * weight.weight2
                + skin[weight.boneIndex3].MultiplyPoint3x4(sample.Position) * weight.weight3;
            for (int plane = 0; plane < planeCount; plane++)
            {
                float distance = planes[plane].GetDistanceToPoint(point);
                if (!(distance < value)) continue;
                value = distance; normal = planes[plane].normal;
            }
        }
        return value;
    }

    private struct Sample { internal Vector3 Position; internal BoneWeight Weight; }
}
