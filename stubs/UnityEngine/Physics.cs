// Stand-in for Unity's physics: every collider is a world axis-aligned box; CharacterController, Raycast and CheckBox resolve against them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true, m_IsTrigger;
        internal Vector3 cacheMin, cacheMax; internal bool cached, hasBox;
        public Collider() { Physics.Register(this); }
        public bool enabled { get => m_Enabled; set { m_Enabled = value; Changed(); } }
        public bool isTrigger { get => m_IsTrigger; set { m_IsTrigger = value; Changed(); } }
        internal void Changed() { cached = false; Physics.Changed(); }
        /// <summary>The world axis-aligned box.</summary>
        public Bounds bounds { get { var b = new Bounds(); if (WorldBox(out var lo, out var hi)) b.SetMinMax(lo, hi); else b.center = transform.position; return b; } }
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }
        /// <summary>
        /// Any rotation or shear is covered by the world axis-aligned box that encloses the local
        /// box. A rotated collider therefore blocks a larger region here than in Unity, which
        /// collides with the oriented shape.
        /// </summary>
        internal virtual bool WorldBox(out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            if (!LocalBox(out var c, out var s)) return false;
            var m = transform.localToWorldMatrix; var p = m.MultiplyPoint3x4(c);
            var e = new Vector3(
                (Math.Abs(m.m00) * s.x + Math.Abs(m.m01) * s.y + Math.Abs(m.m02) * s.z) * .5f,
                (Math.Abs(m.m10) * s.x + Math.Abs(m.m11) * s.y + Math.Abs(m.m12) * s.z) * .5f,
                (Math.Abs(m.m20) * s.x + Math.Abs(m.m21) * s.y + Math.Abs(m.m22) * s.z) * .5f);
            min = p - e; max = p + e; return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set { m_Center = value; Changed(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Changed(); } }
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = m_Center; s = m_Size; return true; }
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; Changed(); } }
        /// <summary>
        /// Collides as the axis-aligned box of the mesh bounds, unlike Unity, whose MeshCollider
        /// collides with the triangles or with their convex hull.
        /// </summary>
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            var mesh = m_Mesh; if (mesh == null) { var filter = GetComponent<MeshFilter>(); mesh = filter != null ? filter.sharedMesh : null; }
            if (mesh == null) { c = s = Vector3.zero; return false; }
            var b = mesh.bounds; c = b.center; s = b.size; return true;
        }
    }

    /// <summary>An upright box (radius, height/2, radius) that moves Y, then X, then Z, stopping at contact and stepping up low ledges.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2;
        public float radius { get; set; } = .5f;
        public float stepOffset { get; set; } = .3f;
        public float slopeLimit { get; set; } = 45;
        public float skinWidth { get; set; } = .08f;
        public bool isGrounded { get; private set; }

        /// <summary>
        /// The controller is a box here, not Unity's capsule, so its rounded bottom and sides act
        /// as square edges.
        /// </summary>
        internal override bool WorldBox(out Vector3 min, out Vector3 max)
        {
            var t = transform; var p = t.TransformPoint(center); var s = t.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z)), h = Math.Max(height * .5f * Math.Abs(s.y), r);
            var e = new Vector3(r, h, r); min = p - e; max = p + e; return true;
        }

        /// <summary>
        /// Unlike Unity, Move returns nothing instead of CollisionFlags and never reads slopeLimit
        /// or skinWidth. It moves along Y, then X, then Z in turn, with no sliding along slopes.
        /// isGrounded is also set when a GroundProbe check below finds a collider, even when the
        /// motion has no downward part.
        /// </summary>
        public void Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            var t = transform; var start = t.position;
            WorldBox(out var lo, out var hi);
            float[] box = { lo.x, lo.y, lo.z, hi.x, hi.y, hi.z }, raised = new float[6];
            float[] d = { motion.x, motion.y, motion.z }, moved = new float[3];
            Physics.Gather();
            moved[1] = Physics.Sweep(t, box, 1, d[1], out _);
            box[1] += moved[1]; box[4] += moved[1];
            bool grounded = d[1] < 0 && moved[1] != d[1] || d[1] <= 0 && Physics.Sweep(t, box, 1, -Physics.GroundProbe, out _) > -Physics.GroundProbe;
            for (int axis = 0; axis < 3; axis += 2)
            {
                if (d[axis] == 0) continue;
                float m = Physics.Sweep(t, box, axis, d[axis], out float top);
                if (m != d[axis])
                {
                    float rise = top - box[1];
                    if (grounded && rise > 0 && rise <= stepOffset && Physics.Sweep(t, box, 1, rise, out _) == rise)
                    {
                        Array.Copy(box, raised, 6); raised[1] += rise; raised[4] += rise;
                        float stepped = Physics.Sweep(t, raised, axis, d[axis], out _);
                        if (Math.Abs(stepped) > Math.Abs(m) + 1e-4f) { Array.Copy(raised, box, 6); moved[1] += rise; m = stepped; }
                    }
                }
                box[axis] += m; box[axis + 3] += m; moved[axis] = m;
            }
            var delta = new Vector3(moved[0], moved[1], moved[2]);
            t.position = start + delta;
            isGrounded = grounded;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        internal const float GroundProbe = .01f;
        const float Eps = 1e-3f;

        static readonly List<Collider> registry = new List<Collider>();
        static readonly List<CharacterController> controllers = new List<CharacterController>();
        // Live boxes: bx holds min xyz, max xyz of box i at i*6; bc its collider. Static colliders first, then controllers.
        static float[] bx = new float[6 * 512];
        static Collider[] bc = new Collider[512];
        static int statics, total, frame = -1;
        static bool dirty = true;

        static int pruneAt = 1024;
        internal static void Register(Collider c)
        {
            registry.Add(c); dirty = true;
            if (registry.Count >= pruneAt) { registry.RemoveAll(x => x == null); pruneAt = Math.Max(1024, registry.Count * 2); }
        }
        internal static void Changed() { dirty = true; }
        public static void SyncTransforms() { dirty = true; }

        static void Put(int i, Collider c, Vector3 lo, Vector3 hi)
        {
            if (i == bc.Length) { Array.Resize(ref bc, i * 2); Array.Resize(ref bx, i * 12); }
            int o = i * 6; bc[i] = c; bx[o] = lo.x; bx[o + 1] = lo.y; bx[o + 2] = lo.z; bx[o + 3] = hi.x; bx[o + 4] = hi.y; bx[o + 5] = hi.z;
        }

        // The list of live boxes is rebuilt once a frame (or when a collider changes); a collider's box is recomputed only
        // when its transform moved (Transform.hasChanged, reset here). Controllers are measured on every query.
        internal static void Gather()
        {
            if (dirty || frame != Time.frameCount)
            {
                dirty = false; frame = Time.frameCount; statics = 0; controllers.Clear(); int keep = 0;
                for (int i = 0; i < registry.Count; i++)
                {
                    var c = registry[i]; if (c == null) continue;
                    registry[keep++] = c;
                    if (!Live(c)) continue;
                    if (c is CharacterController cc) { controllers.Add(cc); continue; }
                    if (!c.cached || c.transform.hasChanged) { c.hasBox = c.WorldBox(out c.cacheMin, out c.cacheMax); c.cached = true; }
                    if (c.hasBox) Put(statics++, c, c.cacheMin, c.cacheMax);
                }
                registry.RemoveRange(keep, registry.Count - keep);
                // Clears Transform.hasChanged on every static collider, which Unity's physics
                // never resets. Game code reading that flag sees it cleared after any Move,
                // Raycast or CheckBox that rebuilds the box list.
                for (int i = 0; i < statics; i++) bc[i].transform.hasChanged = false;
            }
            total = statics;
            foreach (var cc in controllers) { cc.WorldBox(out var lo, out var hi); Put(total++, cc, lo, hi); }
        }
        static bool Live(Collider c) { if (c == null || !c.enabled) return false; var go = c.gameObject; return go != null && go.activeInHierarchy; }
        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return Live(c) && (layerMask & 1 << c.gameObject.layer) != 0;
        }
        static bool Within(Transform t, Transform root) { for (; !ReferenceEquals(t, null); t = t.parent) if (ReferenceEquals(t, root)) return true; return false; }

        // How far box (min xyz, max xyz) moving d along axis gets before touching a solid collider outside root's hierarchy; top = that collider's top.
        internal static float Sweep(Transform root, float[] box, int axis, float d, out float top)
        {
            top = float.NegativeInfinity; if (d == 0) return 0;
            int a1 = axis == 0 ? 1 : 0, a2 = axis == 2 ? 1 : 2; float limit = d;
            float lo1 = box[a1] + Eps, hi1 = box[a1 + 3] - Eps, lo2 = box[a2] + Eps, hi2 = box[a2 + 3] - Eps, front = box[axis + 3], back = box[axis];
            var b = bx;
            for (int i = 0, o = 0; i < total; i++, o += 6)
            {
                if (b[o + a1] >= hi1 || b[o + a1 + 3] <= lo1 || b[o + a2] >= hi2 || b[o + a2 + 3] <= lo2) continue;
                float gap;
                if (d > 0) { if (b[o + axis] < front - Eps) continue; gap = b[o + axis] - front; if (gap > limit) continue; }
                else { if (b[o + axis + 3] > back + Eps) continue; gap = b[o + axis + 3] - back; if (gap < limit) continue; }
                var c = bc[i]; if (c.isTrigger || !Live(c) || Within(c.transform, root)) continue;
                if (gap == limit) top = Math.Max(top, b[o + 4]); else { limit = gap; top = b[o + 4]; }
            }
            return limit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; direction = direction.normalized; if (direction == Vector3.zero) return false;
            float[] o = { origin.x, origin.y, origin.z }, dir = { direction.x, direction.y, direction.z };
            Gather(); int found = -1, face = 0; float best = maxDistance; var b = bx;
            for (int i = 0; i < total; i++)
            {
                // Slab test; a ray starting inside a box (near < 0) ignores it.
                float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0; bool miss = false;
                for (int k = 0; k < 3 && !miss; k++)
                {
                    float lo = b[i * 6 + k], hi = b[i * 6 + k + 3];
                    if (Math.Abs(dir[k]) < 1e-12f) { miss = o[k] < lo || o[k] > hi; continue; }
                    float t1 = (lo - o[k]) / dir[k], t2 = (hi - o[k]) / dir[k];
                    if (t1 > t2) { var sw = t1; t1 = t2; t2 = sw; }
                    if (t1 > near) { near = t1; axis = k; }
                    if (t2 < far) far = t2;
                    miss = near > far;
                }
                if (miss || near < 0 || near > best || !Accept(bc[i], layerMask, queryTriggerInteraction)) continue;
                best = near; found = i; face = axis;
            }
            if (found < 0) return false;
            var normal = Vector3.zero; normal[face] = dir[face] > 0 ? -1 : 1;
            hitInfo = new RaycastHit { point = origin + direction * best, normal = normal, collider = bc[found] };
            return true;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // A rotated box is tested as its enclosing axis-aligned box against other axis-aligned
            // boxes, so it can report overlaps that Unity's oriented test would not.
            var m = Matrix4x4.Rotate(orientation.x == 0 && orientation.y == 0 && orientation.z == 0 ? Quaternion.identity : orientation);
            var e = new Vector3(
                Math.Abs(m.m00) * halfExtents.x + Math.Abs(m.m01) * halfExtents.y + Math.Abs(m.m02) * halfExtents.z,
                Math.Abs(m.m10) * halfExtents.x + Math.Abs(m.m11) * halfExtents.y + Math.Abs(m.m12) * halfExtents.z,
                Math.Abs(m.m20) * halfExtents.x + Math.Abs(m.m21) * halfExtents.y + Math.Abs(m.m22) * halfExtents.z);
            float x0 = center.x - e.x, y0 = center.y - e.y, z0 = center.z - e.z, x1 = center.x + e.x, y1 = center.y + e.y, z1 = center.z + e.z;
            Gather(); var b = bx;
            for (int i = 0, o = 0; i < total; i++, o += 6)
                if (b[o] < x1 && b[o + 3] > x0 && b[o + 1] < y1 && b[o + 4] > y0 && b[o + 2] < z1 && b[o + 5] > z0 && Accept(bc[i], layerMask, queryTriggerInteraction)) return true;
            return false;
        }
    }
}
