// Stand-in for the Unity engine: Transform, a GameObject's place in the hierarchy. The local values are stored;
// world values are composed through the parents as translation * rotation * scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentValue;
        private Vector3 localPositionValue = Vector3.zero;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = new Vector3(1f, 1f, 1f);

        /// <summary>Direct children, in the order they were attached.</summary>
        internal readonly List<Transform> Children = new List<Transform>();

        internal Transform()
        {
        }

        public Transform parent { get { return parentValue; } }

        internal Transform Root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get
            {
                return (object)parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            }
            set
            {
                localPositionValue = (object)parentValue == null ? value : parentValue.InverseTransformPoint(value);
            }
        }

        public Quaternion rotation
        {
            get
            {
                return (object)parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            }
            set
            {
                localRotationValue = (object)parentValue == null
                    ? value
                    : Quaternion.Inverse(parentValue.rotation) * value;
            }
        }

        public Vector3 right { get { return Quaternion.Rotate(rotation, new Vector3(1f, 0f, 0f)); } }
        public Vector3 up { get { return Quaternion.Rotate(rotation, new Vector3(0f, 1f, 0f)); } }
        public Vector3 forward { get { return Quaternion.Rotate(rotation, new Vector3(0f, 0f, 1f)); } }

        /// <summary>The product of the local scales up the hierarchy (exact while rotations keep axes aligned).</summary>
        internal Vector3 LossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                for (Transform p = parentValue; (object)p != null; p = p.parentValue)
                {
                    s = new Vector3(s.x * p.localScaleValue.x, s.y * p.localScaleValue.y, s.z * p.localScaleValue.z);
                }
                return s;
            }
        }

        /// <summary>A point in this transform's local space to world space.</summary>
        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 scaled = new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            Vector3 inParent = localPositionValue + Quaternion.Rotate(localRotationValue, scaled);
            return (object)parentValue == null ? inParent : parentValue.TransformPoint(inParent);
        }

        /// <summary>A world point to this transform's local space: undoes each level's translation, rotation and scale.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = (object)parentValue == null ? position : parentValue.InverseTransformPoint(position);
            Vector3 p = Quaternion.Rotate(Quaternion.Inverse(localRotationValue), inParent - localPositionValue);
            return new Vector3(Unscale(p.x, localScaleValue.x), Unscale(p.y, localScaleValue.y),
                Unscale(p.z, localScaleValue.z));
        }

        private static float Unscale(float value, float scale)
        {
            return scale == 0f ? 0f : value / scale;
        }

        /// <summary>A world direction to local space: rotation only, scale is not applied.</summary>
        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Rotate(Quaternion.Inverse(rotation), direction);
        }

        /// <summary>
        /// Attaches this transform under parent (null: makes it a root). With worldPositionStays the world
        /// position, rotation and scale are kept; otherwise the local values are kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == (object)parentValue) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = LossyScale;

            Detach();
            parentValue = parent;
            if ((object)parent != null) parent.Children.Add(this);
            else StandInEngine.AddRoot(gameObject);

            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = (object)parent == null ? new Vector3(1f, 1f, 1f) : parent.LossyScale;
                localScaleValue = new Vector3(Unscale(worldScale.x, ps.x), Unscale(worldScale.y, ps.y),
                    Unscale(worldScale.z, ps.z));
            }
        }

        /// <summary>Leaves the parent's child list, or the roots, without joining another.</summary>
        internal void Detach()
        {
            if ((object)parentValue != null) parentValue.Children.Remove(this);
            else StandInEngine.RemoveRoot(gameObject);
        }

        /// <summary>The direct children.</summary>
        public IEnumerator GetEnumerator()
        {
            return Children.ToArray().GetEnumerator();
        }
    }
}
