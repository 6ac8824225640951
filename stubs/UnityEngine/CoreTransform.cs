// Stand-in for Unity's Transform: a TRS hierarchy whose world values are computed through the parent chain.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal Transform() { }
        public bool hasChanged { get; set; } = true;
        void Changed() { hasChanged = true; for (int i = 0; i < children.Count; i++) children[i].Changed(); }
        internal void SetLocal(Transform from) { lp = from.lp; lr = from.lr; ls = from.ls; Changed(); }
        internal void SetParentRaw(Transform p) { parentRaw?.children.Remove(this); parentRaw = p; p?.children.Add(this); Changed(); }
        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        public Vector3 localPosition { get => lp; set { lp = value; Changed(); } }
        public Quaternion localRotation { get => lr; set { lr = value; Changed(); } }
        public Vector3 localScale { get => ls; set { ls = value; Changed(); } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentRaw is null ? lp : parentRaw.TransformPoint(lp);
            set => localPosition = parentRaw is null ? value : parentRaw.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRaw is null ? lr : parentRaw.rotation * lr;
            set => localRotation = parentRaw is null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentRaw is null ? ls : Vector3.Scale(parentRaw.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => parentRaw is null ? Matrix4x4.TRS(lp, lr, ls) : parentRaw.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; Changed(); }

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root => parentRaw is null ? this : parentRaw.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentRaw is null ? 0 : parentRaw.children.IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent) { for (var x = this; !(x is null); x = x.parentRaw) if (ReferenceEquals(x, parent)) return true; return false; }
        public Transform Find(string n)
        {
            var x = this;
            foreach (var part in n.Split('/')) { x = x.children.FirstOrDefault(c => c.name == part); if (x is null) return null; }
            return x;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentRaw) || (!(p is null) && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                lp = p is null ? wp : p.InverseTransformPoint(wp);
                lr = p is null ? wr : Quaternion.Inverse(p.rotation) * wr;
                ls = p is null ? ws : Div(ws, p.lossyScale);
                Changed();
            }
            GameObject.Refresh(go);
        }

        public Vector3 TransformPoint(Vector3 point) { var w = lr * Vector3.Scale(ls, point) + lp; return parentRaw is null ? w : parentRaw.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 point) { if (!(parentRaw is null)) point = parentRaw.InverseTransformPoint(point); return Div(Quaternion.Inverse(lr) * (point - lp), ls); }
        public Vector3 TransformVector(Vector3 vector) { var w = lr * Vector3.Scale(ls, vector); return parentRaw is null ? w : parentRaw.TransformVector(w); }
        public Vector3 InverseTransformVector(Vector3 vector) { if (!(parentRaw is null)) vector = parentRaw.InverseTransformVector(vector); return Div(Quaternion.Inverse(lr) * vector, ls); }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Translate(Vector3 translation, Space relativeTo = Space.Self) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Turn(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);
        void Turn(Quaternion q, Space relativeTo) { if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
    }
}
