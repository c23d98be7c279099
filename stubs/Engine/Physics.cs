// Stand-in for the engine (Unity): box colliders placed in the world, Physics.Raycast against them,
// and Addressables answering the assets the running game registered through EngineHost. Written
// for this project so the plug-in's code can run outside the engine; own code written from the
// callers, not copied from anywhere.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        /// <summary>World-space, unit length.</summary>
        public Vector3 normal { get; internal set; }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Nearest hit on the box colliders of active scene objects whose layer is in layerMask.
        /// Each box is tested in its own local space (slab test), so rotated and scaled boxes are
        /// exact; a ray starting inside a box doesn't hit it.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (BoxCollider box in EngineHost.Live.Values.OfType<BoxCollider>())
            {
                GameObject owner = box.gameObject;
                if (!owner.activeInHierarchy || owner.IsAsset || (layerMask & (1 << owner.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!Intersect(box, origin, dir, out float distance, out Vector3 normal) || distance > best) continue;
                best = distance;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal };
            }
            return found;
        }

        private static bool Intersect(BoxCollider box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = box.transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin);
            // A unit step along the world ray is this step in local space, so t stays a world distance.
            Vector3 d = toLocal.MultiplyVector(dir);
            float[] start = { o.x, o.y, o.z }, step = { d.x, d.y, d.z };
            float[] low = { box.center.x - Math.Abs(box.size.x) / 2, box.center.y - Math.Abs(box.size.y) / 2, box.center.z - Math.Abs(box.size.z) / 2 };
            float[] high = { box.center.x + Math.Abs(box.size.x) / 2, box.center.y + Math.Abs(box.size.y) / 2, box.center.z + Math.Abs(box.size.z) / 2 };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(step[i]) < 1e-12f)
                {
                    if (start[i] < low[i] || start[i] > high[i]) return false;
                    continue;
                }
                float t1 = (low[i] - start[i]) / step[i], t2 = (high[i] - start[i]) / step[i];
                if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; sign = step[i] > 0f ? -1f : 1f; }
                exit = Math.Min(exit, Math.Max(t1, t2));
                if (enter > exit) return false;
            }
            if (axis < 0 || enter < 0f) return false;
            // Normals go to world space through the transpose of the world-to-local matrix.
            Vector3 local = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            normal = new Vector3(
                toLocal.m00 * local.x + toLocal.m10 * local.y + toLocal.m20 * local.z,
                toLocal.m01 * local.x + toLocal.m11 * local.y + toLocal.m21 * local.z,
                toLocal.m02 * local.x + toLocal.m12 * local.y + toLocal.m22 * local.z).normalized;
            distance = enter;
            return true;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>Loads complete at once: the asset is looked up in EngineHost's registry.</summary>
    public partial struct AsyncOperationHandle<TObject>
    {
        private readonly object key;

        internal AsyncOperationHandle(object key) => this.key = key;

        /// <summary>Unknown keys, destroyed assets and assets of another type give null.</summary>
        public TObject WaitForCompletion() => EngineHost.FindAsset(key) is TObject asset ? asset : default;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static partial class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>(key);
    }
}
