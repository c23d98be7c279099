// Stand-in for the engine (Unity): Transform, the position, rotation and scale of a GameObject
// relative to its parent, with the parent/child hierarchy. World values are computed from the
// chain of parents on every read. Written for this project so the plug-in's code can run outside
// the engine; own code written from the callers, not copied from anywhere.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] private Vector3 position0;
        [NonSerialized] private Quaternion rotation0 = Quaternion.identity;
        [NonSerialized] private Vector3 scale0 = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => position0; set => position0 = value; }
        public Quaternion localRotation { get => rotation0; set => rotation0 = Quaternion.Normalize(value); }
        public Vector3 localScale { get => scale0; set => scale0 = value; }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;

        internal Transform Root
        {
            get
            {
                Transform current = this;
                while (current.parentTransform != null) current = current.parentTransform;
                return current;
            }
        }

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(position0) : position0;
            set => position0 = parentTransform != null ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * rotation0 : rotation0;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        /// <summary>The world scale along this transform's own axes (exact without skew from
        /// non-uniformly scaled, rotated parents, approximate with it).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 world = localToWorldMatrix;
                Quaternion turn = rotation;
                return new Vector3(
                    Vector3.Dot(turn * Vector3.right, world.GetColumn(0)),
                    Vector3.Dot(turn * Vector3.up, world.GetColumn(1)),
                    Vector3.Dot(turn * Vector3.forward, world.GetColumn(2)));
            }
        }

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(position0, rotation0, scale0);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }

        /// <summary>Built from the inverse of each local step (scale, rotation, translation), not by a
        /// general matrix inversion.</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 inverseScale = new Vector3(1f / scale0.x, 1f / scale0.y, 1f / scale0.z);
                Matrix4x4 local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, inverseScale) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation0), Vector3.one);
                Vector3 offset = local.MultiplyVector(-position0);
                local.SetColumn(3, new Vector4(offset.x, offset.y, offset.z, 1f));
                return parentTransform != null ? local * parentTransform.worldToLocalMatrix : local;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            position0 = localPosition;
            this.localRotation = localRotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>With worldPositionStays the world position, rotation and (as far as possible) scale
        /// are kept; otherwise the local values are. A change of activeInHierarchy runs OnEnable or
        /// OnDisable as activation does.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError($"Cannot make '{parent.name}' the parent of '{name}': it is a child of it.");
                return;
            }
            bool before = gameObject.activeInHierarchy;
            Reparent(parent, worldPositionStays);
            bool after = gameObject.activeInHierarchy;
            if (before != after)
            {
                if (after) EngineHost.Activate(gameObject);
                else EngineHost.Deactivate(gameObject);
            }
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Matrix4x4 world = localToWorldMatrix;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = worldRotation;
            position = worldPosition;
            Matrix4x4 basis = (parent != null ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(Vector3.zero, rotation0, Vector3.one);
            Matrix4x4 scale = basis.inverse * world;
            scale0 = new Vector3(scale.m00, scale.m11, scale.m22);
        }

        /// <summary>Follows a path of child names separated by '/', starting at this transform's children.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (Transform current = this; current != null; current = current.parentTransform)
                if (ReferenceEquals(current, parent)) return true;
            return false;
        }
    }
}
