// Stand-in for Unity's Transform: parent/child hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores only local position, rotation and scale, and recomputes every world value, matrix and
    /// point conversion by walking up the parent chain on each read; SetParent relinks the children
    /// lists through the game object and, when asked, restores the world pose it captured
    /// beforehand.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Transform parent => parentTransform;
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentTransform is null ? lp : parentTransform.TransformPoint(lp);
            set => lp = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? lr : parentTransform.rotation * lr;
            set => lr = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? ls : Vector3.Scale(parentTransform.lossyScale, ls);
        /// <summary>
        /// Read-only here, unlike Unity, where eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => (parentTransform is null ? Matrix4x4.identity : parentTransform.localToWorldMatrix) * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        static Vector3 Unscale(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = lr * Vector3.Scale(ls, position) + lp;
            return parentTransform is null ? v : parentTransform.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (parentTransform is not null) position = parentTransform.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(lr) * (position - lp), ls);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = lr * Vector3.Scale(ls, vector);
            return parentTransform is null ? v : parentTransform.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (parentTransform is not null) vector = parentTransform.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(lr) * vector, ls);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform || parent is not null && parent.IsChildOf(this)) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            gameObject.Rehome(() =>
            {
                parentTransform?.children.Remove(this);
                parentTransform = parent;
                parent?.children.Add(this);
            });
            if (!worldPositionStays) return;
            position = p; rotation = r;
            ls = parent is null ? s : Unscale(s, parent.lossyScale);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
    }
}
