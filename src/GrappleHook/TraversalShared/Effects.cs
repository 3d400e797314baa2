/*
 * Three separate helpers for the traversal effects and sounds. CableMesh owns a dynamic tube mesh:
 * Create builds it, Set bends it along a sagging curve, and Rebuild places the rings. Fx is a
 * single hidden, persistent object that pools quad particles. Init must run first, then Puff and
 * Sparks draw particles from the pool under a live cap, and LateUpdate ages, moves, billboards and
 * tints them before returning expired ones. Wav walks the chunks of a RIFF file and turns its
 * 16-bit samples into an AudioClip.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace GrappleHook.TraversalShared
{
    /// <summary>
    /// A sagging tube mesh drawn between two points. It is rebuilt only when
    /// its ends or its sag change.
    /// </summary>
    internal class CableMesh : MonoBehaviour
    {
        /// <summary>
        /// This is the only place _mesh gets built; a CableMesh added any other way keeps a null
        /// mesh, so Set does nothing. sides is clamped to at least 3 and segs to at least 1.
        /// </summary>
        internal static CableMesh Create(string name, Material mat, float radius, int segs = 20, int sides = 6, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var cm = go.AddComponent<CableMesh>();
            cm._radius = radius;
            cm._sides = Mathf.Max(3, sides);
            cm._segs = Mathf.Max(1, segs);
            cm.Init(mat);
            return cm;
        }

        /// <summary>
        /// Vertices are stored ring by ring, so side s of ring r sits at r*_sides+s.
        /// </summary>
        private void Init(Material mat)
        {
            _mesh = new Mesh { name = name + ".Mesh" };
            _mesh.MarkDynamic();
            int rings = _segs + 1, verts = rings * _sides;
            _verts = new Vector3[verts];
            _normals = new Vector3[verts];
            _pts = new Vector3[rings];
            // Each segment/side quad is two triangles, or six indices. The defaults give 21 rings,
            // 126 vertices and 720 indices.
            var tris = new int[_segs * _sides * 6];
            int t = 0;
            for (int r = 0; r < _segs; r++)
            for (int s = 0; s < _sides; s++)
            {
                // (s+1)%_sides wraps the last side back to side 0, which closes the tube. c and d
                // are the same two sides on the next ring.
                int a = r * _sides + s, b = r * _sides + (s + 1) % _sides, c = a + _sides, d = b + _sides;
                tris[t++] = a; tris[t++] = c; tris[t++] = b;
                tris[t++] = b; tris[t++] = c; tris[t++] = d;
            }
            // The vertex arrays are still all zero here; real positions only appear on the first
            // Set.
            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.triangles = tris;
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        /// <summary>Turns the renderer on or off without touching the mesh.</summary>
        internal void Show(bool on) { var mr = GetComponent<MeshRenderer>(); if (mr != null && mr.enabled != on) mr.enabled = on; }

        /// <summary>from→to in world space, with the middle dropped by sag. Nothing is rebuilt
        /// if the ends and the sag are unchanged.</summary>
        internal void Set(Vector3 a, Vector3 b, float sag)
        {
            if (_mesh == null) return;
            // _sag starts at -1, so a first call with any ordinary sag always rebuilds.
            if ((a - _a).sqrMagnitude < 1e-8f && (b - _b).sqrMagnitude < 1e-8f && Mathf.Abs(sag - _sag) < 1e-4f) return;
            _a = a; _b = b; _sag = sag;
            for (int i = 0; i <= _segs; i++)
            {
                float u = (float)i / _segs;
                // 4*sag*u*(1-u) is 0 at both ends and equals sag at the middle. For example, sag
                // 0.3 at u=0.25 drops the point by 4*0.3*0.25*0.75 = 0.225.
                _pts[i] = Vector3.Lerp(a, b, u) + Vector3.down * (4f * sag * u * (1f - u));
            }
            Rebuild();
        }

        private void Rebuild()
        {
            var tr = transform;
            // Each ring is built around the curve's tangent, using world up (or right, when the
            // tangent is nearly vertical) to fix its frame.
            for (int r = 0; r <= _segs; r++)
            {
                // The tangent is a forward difference, except at the last ring, which has no next
                // point and uses a backward difference.
                Vector3 t = r < _segs ? _pts[r + 1] - _pts[r] : _pts[r] - _pts[r - 1];
                if (t.sqrMagnitude < 1e-10f) t = Vector3.forward;
                t.Normalize();
                // When the tangent is within about 18° of vertical (dot above 0.95), crossing it
                // with up would nearly vanish, so right is used instead.
                Vector3 side = Mathf.Abs(Vector3.Dot(t, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
                Vector3 x = Vector3.Cross(t, side).normalized;
                Vector3 y = Vector3.Cross(x, t);
                // _pts are in world space but the mesh is in local space. If the object moves
                // without new ends, Set skips the rebuild and the cable stays where it was built.
                Vector3 centre = tr.InverseTransformPoint(_pts[r]);
                for (int s = 0; s < _sides; s++)
                {
                    float ang = s * Mathf.PI * 2f / _sides;
                    Vector3 world = x * Mathf.Cos(ang) + y * Mathf.Sin(ang);
                    Vector3 n = tr.InverseTransformDirection(world);
                    _verts[r * _sides + s] = centre + n * _radius;
                    _normals[r * _sides + s] = n;
                }
            }
            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            // Bounds are recomputed so that culling follows the new shape.
            _mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // A mesh created in code is not freed along with its GameObject, so it is destroyed
            // here.
            if (_mesh != null) Destroy(_mesh);
        }

        private Mesh _mesh;
        private Vector3[] _verts, _normals;
        private int _sides, _segs;
        private float _radius;
        private Vector3 _a, _b;
        private float _sag = -1f;
        private Vector3[] _pts;
    }
    internal class Fx : MonoBehaviour
    {
        /// <summary>
        /// Puffs grow from Size0 to Size1 over their life. Sparks use Size0 as their width and Len
        /// as their base streak length.
        /// </summary>
        private class Particle
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 Pos, Vel;
            public float Age, Life, Size0, Size1, Len;
            public Color Tint;
            public bool Spark;
            public float Spin;
        }

        /// <summary>
        /// Live is stepped every LateUpdate. Pool holds retired particles, which stay inactive
        /// until Take reuses them.
        /// </summary>
        private static readonly List<Particle> Live = new List<Particle>();
        private static readonly Stack<Particle> Pool = new Stack<Particle>();
        private static Fx _inst;
        private static Material _puff, _spark;
        private static Mesh _quad;
        private static MaterialPropertyBlock _mpb;
        private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");
        /// <summary>
        /// Take returns null at this count, and Puff and Sparks then stop emitting for that call.
        /// </summary>
        private const int MaxLive = 160;

        /// <summary>
        /// The materials are replaced on every call, but the object, property block and quad are
        /// built only once. Before the first call _inst is null, so nothing spawns.
        /// </summary>
        internal static void Init(Material puff, Material spark)
        {
            _puff = puff;
            _spark = spark;
            if (_inst != null) return;
            var go = new GameObject("TraversalFx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _inst = go.AddComponent<Fx>();
            _mpb = new MaterialPropertyBlock();
            _quad = MakeQuad();
        }

        /// <summary>A few puffs of dust spread out along dir, drifting that way, growing and fading.</summary>
        internal static void Puff(Vector3 pos, Vector3 dir, float scale = 1f, int count = 7)
        {
            if (_puff == null) return;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                var q = Take(false);
                if (q == null) return;
                // t runs from 0 to 1 across the burst, spreading the spawn points from 0.02 to
                // 0.08 along dir, times scale. The Max keeps count 1 from dividing by zero.
                float t = (float)i / Mathf.Max(1, count - 1);
                q.Pos = pos + dir * (0.02f + 0.06f * t) * scale;
                q.Vel = (dir * UnityEngine.Random.Range(1.2f, 2.6f) + UnityEngine.Random.insideUnitSphere * 0.7f) * scale;
                q.Life = UnityEngine.Random.Range(0.45f, 0.8f);
                q.Size0 = UnityEngine.Random.Range(0.05f, 0.09f) * scale;
                q.Size1 = UnityEngine.Random.Range(0.22f, 0.36f) * scale;
                q.Tint = new Color(0.85f, 0.87f, 0.9f, UnityEngine.Random.Range(0.4f, 0.6f));
                q.Spin = UnityEngine.Random.Range(-90f, 90f);
            }
        }

        /// <summary>A knot of hot sparks thrown off a surface along its normal.</summary>
        internal static void Sparks(Vector3 pos, Vector3 normal, int count = 12, float speed = 4f)
        {
            if (_spark == null) return;
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                var q = Take(true);
                if (q == null) return;
                q.Pos = pos + normal * 0.02f;
                var dir = (normal + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
                q.Vel = dir * UnityEngine.Random.Range(0.5f, 1.2f) * speed;
                q.Life = UnityEngine.Random.Range(0.18f, 0.42f);
                q.Size0 = q.Size1 = UnityEngine.Random.Range(0.006f, 0.012f);
                q.Len = UnityEngine.Random.Range(0.03f, 0.06f);
                // Multiplying by 3 pushes RGB above 1 for a brighter spark. The alpha of 3 does
                // not matter, because LateUpdate overwrites it.
                q.Tint = new Color(1f, UnityEngine.Random.Range(0.5f, 0.7f), 0.25f, 1f) * 3f;
            }
        }

        private static Particle Take(bool spark)
        {
            // A pooled particle whose Transform has been destroyed is thrown away and rebuilt.
            if (_inst == null || Live.Count >= MaxLive) return null;
            var q = Pool.Count > 0 ? Pool.Pop() : null;
            if (q == null || q.T == null)
            {
                var go = new GameObject("fx");
                go.transform.SetParent(_inst.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                q = new Particle { T = go.transform, R = mr };
            }
            q.R.sharedMaterial = spark ? _spark : _puff;
            q.Spark = spark;
            q.Age = 0f;
            q.T.gameObject.SetActive(true);
            Live.Add(q);
            return q;
        }

        private void LateUpdate()
        {
            if (Live.Count == 0) return;
            var cam = Cam();
            float dt = Time.deltaTime;
            // The loop walks backwards so that RemoveAt does not skip the next particle.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var q = Live[i];
                q.Age += dt;
                // With no camera, every live particle retires on that frame.
                if (q.T == null || q.Age >= q.Life || cam == null)
                {
                    if (q.T != null) q.T.gameObject.SetActive(false);
                    Live.RemoveAt(i);
                    Pool.Push(q);
                    continue;
                }
                // k is the normalized age, going from 0 at spawn to 1 at death.
                float k = q.Age / q.Life;
                if (q.Spark) q.Vel += Physics.gravity * 0.6f * dt;   // hot metal falls
                else q.Vel *= Mathf.Max(0f, 1f - 3.5f * dt);          // a puff of dust slows in the air
                q.Pos += q.Vel * dt;
                Vector3 toCam = cam.position - q.Pos;
                if (toCam.sqrMagnitude < 1e-6f) toCam = Vector3.forward;
                toCam.Normalize();
                q.T.position = q.Pos;
                if (q.Spark)
                {
                    // A streak stretched along its velocity, turned about that axis to face the camera.
                    Vector3 vd = q.Vel.sqrMagnitude > 1e-6f ? q.Vel.normalized : Vector3.up;
                    // This is the part of toCam at right angles to the velocity. Looking along its
                    // negative turns the -Z-facing quad toward the camera while its Y axis stays
                    // on the streak. Looking straight along the streak uses the fallback.
                    Vector3 spin = -Vector3.ProjectOnPlane(toCam, vd);
                    if (spin.sqrMagnitude < 1e-6f) spin = -toCam;
                    q.T.rotation = Quaternion.LookRotation(spin.normalized, vd);
                    // Faster sparks stretch longer; at speed 5 the streak is 1.2 times Len.
                    float len = q.Len * (0.6f + q.Vel.magnitude * 0.12f);
                    q.T.localScale = new Vector3(q.Size0, len, 1f);
                    var c = q.Tint;
                    c.a = 1f - k * k;
                    // Alpha falls as 1-k², and RGB dims to 40% by the end of life.
                    _mpb.SetColor(UnlitColor, c * (1f - 0.6f * k));
                }
                else
                {
                    // A plain billboard, spun about the view axis by Spin degrees per second of
                    // age.
                    q.T.rotation = Quaternion.LookRotation(-toCam, Vector3.up) * Quaternion.Euler(0f, 0f, q.Spin * q.Age);
                    // Ease-out growth: at k=0.5 the size is already 75% of the way from Size0 to
                    // Size1.
                    float s = Mathf.Lerp(q.Size0, q.Size1, 1f - (1f - k) * (1f - k));
                    q.T.localScale = new Vector3(s, s, 1f);
                    var c = q.Tint;
                    // The puff fades in over the first 0.05 s and fades out linearly with k.
                    c.a *= (1f - k) * Mathf.Clamp01(q.Age * 20f);
                    _mpb.SetColor(UnlitColor, c);
                }
                // One block serves every particle; it is applied to each renderer right away, so
                // each keeps its own colour.
                q.R.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// The game's active camera comes first, then Camera.main, then null.
        /// </summary>
        private static Transform Cam()
        {
            var sor = StartOfRound.Instance;
            if (sor != null && sor.activeCamera != null) return sor.activeCamera.transform;
            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>A quad facing -Z, so a billboard is just a look-rotation.</summary>
        private static Mesh MakeQuad()
        {
            var m = new Mesh { name = "TraversalFxQuad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            // The bounds are set larger than the unit quad.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return m;
        }
    }

    /// <summary>
    /// Reads 16-bit PCM WAV data into an AudioClip.
    /// </summary>
    internal static class Wav
    {
        /// <summary>Parse a 16-bit PCM WAV from a stream. null, with a log line, on anything else.</summary>
        public static AudioClip Load(Stream s, string name)
        {
            // A null stream logs an error and returns null.
            if (s == null) { Debug.LogError("[Traversal] sound " + name + " is missing."); return null; }
            // Past this point the stream is disposed however the method exits.
            using (s)
            using (var r = new BinaryReader(s))
            {
                // The 12-byte RIFF header is skipped without checking it.
                r.ReadBytes(12); // RIFF <size> WAVE
                // These defaults apply if no fmt chunk comes before data.
                int chans = 1, rate = 44100, bits = 16; byte[] data = null;
                // The loop continues while more than 8 bytes (one chunk header) remain. Unknown
                // chunks are skipped together with their pad byte when their size is odd.
                while (r.BaseStream.Position < r.BaseStream.Length - 8)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        // In order, the fmt fields are format tag, channels, sample rate, byte
                        // rate, block align and bits per sample; only channels, rate and bits are
                        // kept.
                        r.ReadInt16(); chans = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                        // Any extension bytes beyond the 16 bytes read are skipped.
                        if (size > 16) r.ReadBytes(size - 16);
                    }
                    else if (id == "data") { data = r.ReadBytes(size); break; }
                    else r.ReadBytes(size + (size & 1));
                }
                if (data == null || bits != 16) { Debug.LogError("[Traversal] sound " + name + " isn't 16-bit PCM."); return null; }
                int n = data.Length / 2;
                var f = new float[n];
                // Each signed 16-bit sample is divided by 32768, so -32768 becomes -1.0 and 16384
                // becomes 0.5.
                for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                // Samples are interleaved, so the length per channel is n/chans. For example,
                // 88200 stereo samples give 44100 frames, one second at 44100.
                var c = AudioClip.Create(name, n / chans, chans, rate, false);
                c.SetData(f, 0);
                return c;
            }
        }
    }
}
