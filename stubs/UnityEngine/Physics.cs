// A plain stand-in for Unity's physics queries and character controller: rays and sphere casts
// against box, mesh and capsule colliders, and a capsule that moves and slides along solid colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        protected Collider() { all.Add(this); }
        public bool enabled = true;
        public bool isTrigger;
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;

        /// <summary>The ray against this collider grown by r: the nearest entry within max, seen from outside.</summary>
        internal abstract bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n);
        /// <summary>Moves a sphere out of this collider; the push applied, or zero.</summary>
        internal abstract Vector3 Push(ref Vector3 c, float r);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        /// <summary>
        /// The sphere cast is modelled by growing the box by r along each local axis, so its
        /// corners and edges stay square, whereas Unity sweeps a true sphere whose contact region
        /// has rounded corners. For example, a sphere passing diagonally just outside a corner can
        /// report a hit here that Unity would not.
        /// </summary>
        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            var s = transform.lossyScale;
            var g = new Vector3(r / Mathf.Abs(s.x), r / Mathf.Abs(s.y), r / Mathf.Abs(s.z));
            Vector3 lo = transform.InverseTransformPoint(o) - center, ld = transform.InverseTransformVector(d);
            Vector3 h = size / 2 + g;
            float t0 = float.MinValue, t1 = float.MaxValue; int axis = 0; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float p = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, v = i == 0 ? ld.x : i == 1 ? ld.y : ld.z, e = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Mathf.Abs(v) < 1e-9f) { if (p < -e || p > e) { t = 0; n = default; return false; } continue; }
                float a = (-e - p) / v, b = (e - p) / v;
                float sg = -1;
                if (a > b) { (a, b) = (b, a); sg = 1; }
                if (a > t0) { t0 = a; axis = i; sign = sg; }
                t1 = Mathf.Min(t1, b);
            }
            t = Mathf.Max(0, t0);
            var ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            n = (transform.rotation * ln).normalized;
            return t0 <= t1 && t1 >= 0 && t <= max;
        }

        internal override Vector3 Push(ref Vector3 c, float r)
        {
            var l = transform.InverseTransformPoint(c) - center;
            var h = size / 2;
            var q = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            Vector3 wq = transform.TransformPoint(q + center), d = c - wq;
            Vector3 push;
            if (d.sqrMagnitude > 1e-10f)
            {
                if (d.magnitude >= r) return Vector3.zero;
                push = d.normalized * (r - d.magnitude);
            }
            else
            {
                // Inside: out through the nearest face.
                var pen = new Vector3(h.x - Mathf.Abs(l.x), h.y - Mathf.Abs(l.y), h.z - Mathf.Abs(l.z));
                var ln = pen.x <= pen.y && pen.x <= pen.z ? new Vector3(Mathf.Sign(l.x) * (pen.x + r), 0, 0)
                    : pen.y <= pen.z ? new Vector3(0, Mathf.Sign(l.y) * (pen.y + r), 0) : new Vector3(0, 0, Mathf.Sign(l.z) * (pen.z + r));
                push = transform.rotation * Vector3.Scale(ln, transform.lossyScale);
            }
            c += push;
            return push;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        Vector3[] tri;                    // world-space corners, three a triangle
        Vector3[] nrm;                    // front-face unit normals
        int[] stamp;
        int query, builtVersion = -1;
        Mesh builtMesh;
        readonly Dictionary<(int, int), List<int>> grid = new Dictionary<(int, int), List<int>>();
        const float Cell = 2f;
        static int C(float v) => Mathf.FloorToInt(v / Cell);

        /// <summary>
        /// Triangles are baked into world space only when the mesh or its version changes. Moving,
        /// rotating or scaling this collider's transform afterwards leaves the old triangles in
        /// place, while Unity's mesh collider follows its transform.
        /// </summary>
        void Build()
        {
            if (builtMesh == sharedMesh && builtVersion == sharedMesh.version) return;
            builtMesh = sharedMesh; builtVersion = sharedMesh.version;
            var v = sharedMesh.vertices; var ix = sharedMesh.triangles;
            int n = ix.Length / 3;
            tri = new Vector3[n * 3]; nrm = new Vector3[n]; stamp = new int[n];
            grid.Clear();
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < 3; k++) tri[i * 3 + k] = transform.TransformPoint(v[ix[i * 3 + k]]);
                Vector3 a = tri[i * 3], b = tri[i * 3 + 1], c = tri[i * 3 + 2];
                nrm[i] = Vector3.Cross(b - a, c - a).normalized;
                for (int x = C(Mathf.Min(a.x, Mathf.Min(b.x, c.x))); x <= C(Mathf.Max(a.x, Mathf.Max(b.x, c.x))); x++)
                    for (int z = C(Mathf.Min(a.z, Mathf.Min(b.z, c.z))); z <= C(Mathf.Max(a.z, Mathf.Max(b.z, c.z))); z++)
                    {
                        if (!grid.TryGetValue((x, z), out var l)) grid[(x, z)] = l = new List<int>();
                        l.Add(i);
                    }
            }
        }

        /// <summary>The triangles in the cells under an xz box, each once.</summary>
        IEnumerable<int> Near(float x0, float z0, float x1, float z1)
        {
            query++;
            for (int x = C(x0); x <= C(x1); x++)
                for (int z = C(z0); z <= C(z1); z++)
                    if (grid.TryGetValue((x, z), out var l))
                        foreach (var i in l) if (stamp[i] != query) { stamp[i] = query; yield return i; }
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            Build();
            t = float.MaxValue; n = default;
            // Walks the ray a metre at a time, so the nearest hit ends the search early.
            for (float s = 0; s < max; s += 1f)
            {
                float e = Mathf.Min(max, s + 1f);
                Vector3 a = o + d * s, b = o + d * e;
                foreach (var i in Near(Mathf.Min(a.x, b.x) - r, Mathf.Min(a.z, b.z) - r, Mathf.Max(a.x, b.x) + r, Mathf.Max(a.z, b.z) + r))
                {
                    var off = nrm[i] * r;
                    // For a sphere cast, each triangle is pushed out along its normal by r and
                    // only the face plane is tested. Hits on triangle edges and corners, which
                    // Unity's sphere cast reports, are missed here.
                    if (Vector3.Dot(d, nrm[i]) < 0 && RayTri(o, d, tri[i * 3] + off, tri[i * 3 + 1] + off, tri[i * 3 + 2] + off, out float ti) && ti <= max && ti < t) { t = ti; n = nrm[i]; }
                }
                if (t <= e) return true;
            }
            return false;
        }

        static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1 / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0;
        }

        internal override Vector3 Push(ref Vector3 c, float r)
        {
            Build();
            var total = Vector3.zero;
            foreach (var i in Near(c.x - r, c.z - r, c.x + r, c.z + r))
            {
                var q = Closest(c, tri[i * 3], tri[i * 3 + 1], tri[i * 3 + 2]);
                var d = c - q;
                float m = d.magnitude;
                if (m >= r) continue;
                var push = (m > 1e-6f ? d / m : nrm[i]) * (r - m);
                c += push; total += push;
            }
            return total;
        }

        /// <summary>The point of triangle abc nearest to p.</summary>
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    /// <summary>An upright capsule from center, height and radius; queries hit it as a solid collider.</summary>
    public class CharacterController : Collider
    {
        public float height = 2, radius = 0.5f, stepOffset = 0.3f, slopeLimit = 45;
        public Vector3 center;
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        float Half => Mathf.Max(0, height / 2 - radius);
        Vector3 Mid => transform.position + center;

        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            float R = radius + r; t = float.MaxValue; n = default;
            var m = Mid;
            // The side: an upright cylinder between the two end spheres.
            Vector2 po = new Vector2(o.x - m.x, o.z - m.z), pd = new Vector2(d.x, d.z);
            float A = pd.sqrMagnitude, B = 2 * (po.x * pd.x + po.y * pd.y), Cc = po.sqrMagnitude - R * R;
            if (A > 1e-9f && B * B - 4 * A * Cc >= 0)
            {
                float tc = (-B - Mathf.Sqrt(B * B - 4 * A * Cc)) / (2 * A);
                float y = o.y + d.y * tc - m.y;
                if (tc >= 0 && Mathf.Abs(y) <= Half) { t = tc; var p = o + d * tc - m; n = new Vector3(p.x, 0, p.z).normalized; }
            }
            foreach (var e in new[] { m + Vector3.up * Half, m - Vector3.up * Half })
            {
                var oc = o - e;
                float b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - R * R, disc = b * b - c;
                if (c > 0 && disc >= 0 && -b - Mathf.Sqrt(disc) >= 0 && -b - Mathf.Sqrt(disc) < t) { t = -b - Mathf.Sqrt(disc); n = (o + d * t - e).normalized; }
            }
            return t <= max;
        }

        internal bool Inside(Vector3 p, float r)
        {
            var m = Mid;
            var q = new Vector3(m.x, Mathf.Clamp(p.y, m.y - Half, m.y + Half), m.z);
            return (p - q).magnitude < radius + r;
        }

        /// <summary>
        /// Another capsule never pushes a moving one out, so Move passes through other character
        /// controllers, whereas in Unity two character controllers block each other.
        /// </summary>
        internal override Vector3 Push(ref Vector3 c, float r) => Vector3.zero;

        /// <summary>Moves the capsule, sliding along every solid collider it meets.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var flags = CollisionFlags.None;
            int steps = Mathf.Max(1, Mathf.CeilToInt(motion.magnitude / (radius * 0.5f)));
            var pos = transform.position;
            int spheres = Mathf.Max(2, Mathf.CeilToInt(2 * Half / radius) + 1);
            var solids = Collider.all.FindAll(c => c != this && !c.isTrigger && c.Live);
            for (int s = 0; s < steps; s++)
            {
                pos += motion / steps;
                for (int k = 0; k < spheres; k++)
                {
                    float y = center.y - Half + 2 * Half * k / (spheres - 1);
                    foreach (var col in solids)
                    {
                        var c = pos + new Vector3(center.x, y, center.z);
                        var push = col.Push(ref c, radius);
                        if (push == Vector3.zero) continue;
                        pos += push;
                        var dir = push.normalized;
                        flags |= dir.y > 0.7f ? CollisionFlags.Below : dir.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                    }
                }
            }
            transform.position = pos;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    public static class Physics
    {
        static List<RaycastHit> Cast(Vector3 o, Vector3 d, float r, float max, int mask, QueryTriggerInteraction q, bool nearestOnly)
        {
            d = d.normalized;
            Collider.all.RemoveAll(c => c.destroyed);
            var res = new List<RaycastHit>();
            foreach (var c in Collider.all.ToArray())
            {
                if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                // A ray that starts inside a capsule misses it; a sphere cast reports distance 0.
                if (c is CharacterController cc && cc.Inside(o, r))
                {
                    if (r > 0) res.Add(new RaycastHit { collider = c, normal = -d });
                    continue;
                }
                if (!c.Cast(o, d, r, max, out float t, out var n)) continue;
                if (t <= 0 && r <= 0) continue;
                res.Add(new RaycastHit { collider = c, distance = t, normal = n, point = t <= 0 ? Vector3.zero : o + d * t - n * r });
            }
            if (nearestOnly && res.Count > 1) res.Sort((a, b) => a.distance.CompareTo(b.distance));
            return res;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var l = Cast(origin, direction, 0, maxDistance, layerMask, q, true);
            hit = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(origin, direction, 0, maxDistance, layerMask, q, false).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(origin, direction, radius, maxDistance, layerMask, q, false).ToArray();
    }
}
