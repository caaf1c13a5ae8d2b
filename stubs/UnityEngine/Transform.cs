// Stand-in for UnityEngine (the engine, which cannot be had here): transforms and their parent chains.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        // The scale in the world, ignoring the skew a rotated parent would add.
        internal Vector3 lossyScale => parentTransform == null ? localScale : Scale(parentTransform.lossyScale, localScale, false);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (Transform t = parent; !ReferenceEquals(t, null); t = t.parentTransform)
            {
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot become a child of itself or its children.");
            }
            (Vector3 worldPosition, Quaternion worldRotation, Vector3 worldScale) = (position, rotation, lossyScale);
            Detach();
            parentTransform = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            localScale = Scale(worldScale, parent != null ? parent.lossyScale : Vector3.one, true);
            (rotation, position) = (worldRotation, worldPosition);
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.World) rotation = turn * rotation;
            else localRotation = localRotation * turn;
        }

        // True for the transform itself too.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == parent) return true;
            }
            return false;
        }

        // A point in this transform's local space, in world space.
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localRotation * Scale(localScale, position, false) + localPosition;
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        /// <summary>
        /// InverseTransformPoint and lossyScale are internal in this stub, while Unity makes both
        /// public, so code outside this assembly cannot call them here.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            return Scale(Quaternion.Inverse(localRotation) * (p - localPosition), localScale, true);
        }

        // Component-wise product, or quotient (0 where the divisor is 0).
        private static Vector3 Scale(Vector3 a, Vector3 b, bool divide)
            => divide ? new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z)
                : new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }
}
