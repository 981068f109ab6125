// Stand-in for the Unity engine (UnityEngine.Transform): hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and place in the hierarchy of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        /// <summary>Bumped by every change of any transform, so cached world matrices know they are stale.</summary>
        private static int changeStamp;

        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;
        private Transform parentValue;
        internal List<Transform> children = new List<Transform>();
        private Matrix4x4 cachedLocalToWorld, cachedWorldToLocal;
        private int cachedStamp = -1;

        protected Transform()
        {
        }

        internal static Transform Create() => new Transform();

        public bool hasChanged { get; set; }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>Finds a descendant by a '/'-separated path of names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (t == other) return true;
            }
            return false;
        }

        /// <summary>
        /// A root transform always gives 0 in this stub, unlike Unity, which gives its index among
        /// the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // For a root transform this stub does nothing, unlike Unity, which moves it among the
            // scene's root objects.
            if (parentValue == null) return;
            List<Transform> list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform child in children.ToArray()) child.SetParent(null, true);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>Re-parents; with <paramref name="worldPositionStays"/> the world position, rotation and scale are kept.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to one of its own children.");
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject.RefreshHierarchy();
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Moves this transform under <paramref name="p"/> without touching local values or lifecycle.</summary>
        internal void SetParentRaw(Transform p)
        {
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            Changed();
        }

        internal void DetachForDestroy()
        {
            parentValue?.children.Remove(this);
            parentValue = null;
            Changed();
        }

        /// <summary>Takes the place of <paramref name="old"/> (when a RectTransform replaces a Transform).</summary>
        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            children = old.children;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (Transform child in children) child.parentValue = this;
            old.children = new List<Transform>();
            Changed();
        }

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            parentValue = null;
            children = new List<Transform>();
            cachedStamp = -1;
        }

        private void Changed()
        {
            changeStamp++;
            MarkChanged(this);
        }

        private static void MarkChanged(Transform t)
        {
            t.hasChanged = true;
            foreach (Transform child in t.children) MarkChanged(child);
        }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set
            {
                localPositionValue = value;
                Changed();
            }
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set
            {
                localRotationValue = value;
                Changed();
            }
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set
            {
                localScaleValue = value;
                Changed();
            }
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPosition = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>World scale as the product of the local scales up the hierarchy.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                for (Transform t = parentValue; t != null; t = t.parentValue) s = Vector3.Scale(s, t.localScaleValue);
                return s;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                UpdateCache();
                return cachedLocalToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                UpdateCache();
                return cachedWorldToLocal;
            }
        }

        private void UpdateCache()
        {
            if (cachedStamp == changeStamp) return;
            Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
            cachedLocalToWorld = parentValue == null ? local : parentValue.localToWorldMatrix * local;
            cachedWorldToLocal = cachedLocalToWorld.inverse;
            cachedStamp = changeStamp;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        /// <summary>Moves along the local axes.</summary>
        public void Translate(Vector3 translation) => position += TransformDirection(translation);

        /// <summary>Rotates by Euler angles about the local axes.</summary>
        public void Rotate(Vector3 eulers) => localRotation = localRotationValue * Quaternion.Euler(eulers);

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        /// <summary>Rotates by <paramref name="angle"/> degrees about a local axis.</summary>
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotationValue * Quaternion.AngleAxis(angle, axis);

        /// <summary>Rotates position and orientation about a world-space axis through a world-space point.</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        /// <summary>Points forward at <paramref name="worldPosition"/>, keeping up as close to <paramref name="worldUp"/> as possible.</summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPositionValue = p;
            localRotationValue = r;
            Changed();
        }
    }
}
