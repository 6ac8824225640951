// Stand-in for Unity's Transform: a TRS hierarchy whose world values are computed through the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Self exists here, while Unity also has World, so Translate and Rotate below always work
    /// in local axes whatever is passed.
    /// </summary>
    public enum Space { Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal Transform() { }
        internal bool hasChanged { get; set; } = true;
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
        public Vector3 eulerAngles => rotation.eulerAngles;
        internal Vector3 lossyScale => parentRaw is null ? ls : Vector3.Scale(parentRaw.lossyScale, ls);
        internal Matrix4x4 localToWorldMatrix => parentRaw is null ? Matrix4x4.TRS(lp, lr, ls) : parentRaw.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Transform parent => parentRaw;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        bool IsChildOf(Transform parent) { for (var x = this; !(x is null); x = x.parentRaw) if (ReferenceEquals(x, parent)) return true; return false; }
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

        public void Translate(Vector3 translation, Space relativeTo) => position += rotation * translation;
        public void Rotate(Vector3 eulers, Space relativeTo) => localRotation = lr * Quaternion.Euler(eulers);
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up); }
    }
}
