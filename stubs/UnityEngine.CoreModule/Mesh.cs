// Stand-in for UnityEngine.Mesh, BoneWeight and UnityEngine.Rendering.IndexFormat: real vertex
// arrays (positions, normals, tangents, uv channels, colours), submesh triangles, bone weights, bind
// poses, blend shapes and bounds, with Unity's copy-on-read arrays and RecalculateNormals /
// RecalculateBounds / RecalculateTangents. Object.Instantiate (Cloner) copies every field.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        /// <summary>
        /// Only Triangles is defined in this stub; Unity's MeshTopology also has Quads, Lines,
        /// LineStrip and Points.
        /// </summary>
        Triangles = 0
    }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        private float m_Weight0, m_Weight1, m_Weight2, m_Weight3;
        private int m_BoneIndex0, m_BoneIndex1, m_BoneIndex2, m_BoneIndex3;

        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }

        public bool Equals(BoneWeight other) =>
            m_BoneIndex0 == other.m_BoneIndex0 && m_BoneIndex1 == other.m_BoneIndex1 && m_BoneIndex2 == other.m_BoneIndex2 && m_BoneIndex3 == other.m_BoneIndex3 &&
            m_Weight0 == other.m_Weight0 && m_Weight1 == other.m_Weight1 && m_Weight2 == other.m_Weight2 && m_Weight3 == other.m_Weight3;
        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => m_BoneIndex0.GetHashCode() ^ (m_BoneIndex1.GetHashCode() << 2) ^ (m_BoneIndex2.GetHashCode() >> 2) ^ (m_BoneIndex3.GetHashCode() >> 1) ^ m_Weight0.GetHashCode();
    }

    public sealed class Mesh : Object
    {
        /// <summary>One blend shape: its name and frames (weight, vertex/normal/tangent deltas).</summary>
        internal sealed class BlendShape
        {
            public string Name;
            public float[] Weights;
            public Vector3[][] DV, DN, DT;
        }

        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        /// <summary>uv channels 0..7, each kept as Vector4 with the dimension it was set with.</summary>
        private Vector4[][] m_UVs = new Vector4[8][];
        private int[] m_UVDims = new int[8];
        private int[][] m_SubMeshes = { new int[0] };
        private MeshTopology[] m_Topologies = { MeshTopology.Triangles };
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        private BlendShape[] m_BlendShapes = new BlendShape[0];
        private Bounds m_Bounds;
        /// <summary>
        /// Nothing in this class sets this to false, so isReadable stays true and CheckReadable
        /// never throws here, whereas in Unity a mesh imported without Read/Write, or one after
        /// UploadMeshData(true), is not readable.
        /// </summary>
        private bool m_Readable = true;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        private void CheckReadable(string what)
        {
            if (!m_Readable) throw new UnityException("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
        }

        // ---- vertex attributes ----

        public Vector3[] vertices
        {
            get { CheckReadable("vertices"); return (Vector3[])m_Vertices.Clone(); }
            set { SetVertexArray(value); }
        }

        private void SetVertexArray(Vector3[] v)
        {
            v = v == null ? new Vector3[0] : (Vector3[])v.Clone();
            int n = v.Length;
            if (n < m_Vertices.Length)
            {
                foreach (int[] s in m_SubMeshes)
                    foreach (int i in s)
                        if (i >= n)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
            }
            if (n != m_Vertices.Length)
            {
                // A new vertex count resizes every other attribute that the mesh has, as Unity does.
                if (m_Normals.Length > 0) m_Normals = Resize(m_Normals, n);
                if (m_Tangents.Length > 0) m_Tangents = Resize(m_Tangents, n);
                if (m_Colors.Length > 0) m_Colors = Resize(m_Colors, n);
                if (m_BoneWeights.Length > 0) m_BoneWeights = Resize(m_BoneWeights, n);
                Vector4[][] uvs = (Vector4[][])m_UVs.Clone();
                for (int c = 0; c < uvs.Length; c++) if (uvs[c] != null) uvs[c] = Resize(uvs[c], n);
                m_UVs = uvs;
                if (m_BlendShapes.Length > 0) m_BlendShapes = new BlendShape[0];
            }
            m_Vertices = v;
        }

        private static T[] Resize<T>(T[] a, int n)
        {
            var r = new T[n];
            Array.Copy(a, r, Math.Min(n, a.Length));
            return r;
        }

        /// <summary>An attribute array must be empty or one entry per vertex; otherwise Unity logs and ignores it.</summary>
        private bool Fits(int length, string what)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] normals
        {
            get { CheckReadable("normals"); return (Vector3[])m_Normals.Clone(); }
            set { var a = value ?? new Vector3[0]; if (Fits(a.Length, "normals")) m_Normals = (Vector3[])a.Clone(); }
        }

        public Vector4[] tangents
        {
            get { CheckReadable("tangents"); return (Vector4[])m_Tangents.Clone(); }
            set { var a = value ?? new Vector4[0]; if (Fits(a.Length, "tangents")) m_Tangents = (Vector4[])a.Clone(); }
        }

        public Color[] colors
        {
            get { CheckReadable("colors"); return (Color[])m_Colors.Clone(); }
            set { var a = value ?? new Color[0]; if (Fits(a.Length, "colors")) m_Colors = (Color[])a.Clone(); }
        }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, ToV4(value), 2); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, ToV4(value), 2); }

        private Vector2[] GetUV(int channel)
        {
            CheckReadable("uv");
            Vector4[] a = m_UVs[channel];
            if (a == null) return new Vector2[0];
            var r = new Vector2[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = new Vector2(a[i].x, a[i].y);
            return r;
        }

        private static Vector4[] ToV4(IList<Vector2> a)
        {
            if (a == null) return null;
            var r = new Vector4[a.Count];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector4(a[i].x, a[i].y, 0f, 0f);
            return r;
        }

        private void SetUV(int channel, Vector4[] a, int dim)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            a = a ?? new Vector4[0];
            if (!Fits(a.Length, "uv")) return;
            Vector4[][] uvs = (Vector4[][])m_UVs.Clone();
            uvs[channel] = a.Length == 0 ? null : a;
            m_UVs = uvs;
            int[] dims = (int[])m_UVDims.Clone();
            dims[channel] = a.Length == 0 ? 0 : dim;
            m_UVDims = dims;
        }

        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, ToV4(uvs), 2);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, ToV4(uvs), 2);

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            if (uvs == null) throw new ArgumentNullException(nameof(uvs));
            uvs.Clear();
            CheckReadable("uv");
            Vector4[] a = m_UVs[channel];
            if (a != null) foreach (Vector4 v in a) uvs.Add(new Vector2(v.x, v.y));
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices?.ToArray());
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public BoneWeight[] boneWeights
        {
            get { CheckReadable("boneWeights"); return (BoneWeight[])m_BoneWeights.Clone(); }
            set { var a = value ?? new BoneWeight[0]; if (Fits(a.Length, "boneWeights")) m_BoneWeights = (BoneWeight[])a.Clone(); }
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_BindPoses.Clone();
            set => m_BindPoses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        // ---- submeshes ----

        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be set to negative value");
                int[][] s = new int[value][];
                MeshTopology[] t = new MeshTopology[value];
                for (int i = 0; i < value; i++)
                {
                    s[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
                    t[i] = i < m_Topologies.Length ? m_Topologies[i] : MeshTopology.Triangles;
                }
                m_SubMeshes = s;
                m_Topologies = t;
            }
        }

        /// <summary>All triangle submeshes one after another; setting it leaves one submesh.</summary>
        public int[] triangles
        {
            get
            {
                CheckReadable("triangles");
                var all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Length; i++) if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_SubMeshes[i]);
                return all.ToArray();
            }
            set
            {
                int[] t = value ?? new int[0];
                if (!IndicesFit(t, "triangles")) return;
                m_SubMeshes = new[] { (int[])t.Clone() };
                m_Topologies = new[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        private bool IndicesFit(int[] idx, string what)
        {
            int n = m_Vertices.Length;
            foreach (int i in idx)
            {
                if (i < 0 || i >= n)
                {
                    Debug.LogError("Failed setting " + what + ". Some indices are referencing out of bounds vertices. IndexCount: " + idx.Length + ", VertexCount: " + n);
                    return false;
                }
            }
            return true;
        }

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);

        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            CheckReadable("triangles");
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return m_Topologies[submesh] == MeshTopology.Triangles ? (int[])m_SubMeshes[submesh].Clone() : new int[0];
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return (uint)m_SubMeshes[submesh].Length;
        }

        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, true, 0);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            int[] t = indices == null ? new int[0] : (int[])indices.Clone();
            // The base vertex is added into the stored indices (base 2 turns 0,1,2 into 2,3,4), so
            // the bounds check and every later read see the shifted values; Unity keeps the base
            // vertex apart and returns the indices without it from GetTriangles(submesh, false),
            // while this stub ignores applyBaseVertex.
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            if (!IndicesFit(t, "triangles")) return;
            int[][] s = (int[][])m_SubMeshes.Clone();
            s[submesh] = t;
            m_SubMeshes = s;
            MeshTopology[] top = (MeshTopology[])m_Topologies.Clone();
            top[submesh] = topology;
            m_Topologies = top;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- blend shapes ----

        public int blendShapeCount => m_BlendShapes.Length;

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < m_BlendShapes.Length; i++) if (m_BlendShapes[i].Name == blendShapeName) return i;
            return -1;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = m_Vertices.Length;
            if (deltaVertices == null || deltaVertices.Length != n) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices array size must match the vertex count.");
            if ((deltaNormals != null && deltaNormals.Length != n) || (deltaTangents != null && deltaTangents.Length != n))
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaNormals and deltaTangents must be null or match the vertex count.");
            int index = GetBlendShapeIndex(shapeName);
            var shapes = new List<BlendShape>(m_BlendShapes);
            BlendShape old = index >= 0 ? shapes[index] : null;
            if (old != null && frameWeight <= old.Weights[old.Weights.Length - 1])
                throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the weight of the previous frame of '" + shapeName + "'.");
            var shape = new BlendShape
            {
                Name = shapeName,
                Weights = Append(old?.Weights, frameWeight),
                DV = Append(old?.DV, (Vector3[])deltaVertices.Clone()),
                DN = Append(old?.DN, deltaNormals != null ? (Vector3[])deltaNormals.Clone() : new Vector3[n]),
                DT = Append(old?.DT, deltaTangents != null ? (Vector3[])deltaTangents.Clone() : new Vector3[n]),
            };
            if (index >= 0) shapes[index] = shape; else shapes.Add(shape);
            m_BlendShapes = shapes.ToArray();
        }

        private static T[] Append<T>(T[] a, T x)
        {
            var r = new T[(a?.Length ?? 0) + 1];
            if (a != null) Array.Copy(a, r, a.Length);
            r[r.Length - 1] = x;
            return r;
        }

        /// <summary>
        /// The vertex, normal and tangent offsets of one blend shape at a weight, as the renderer
        /// applies them: between two frames linearly, below the first frame scaled from zero,
        /// above the last frame carried on along the last step.
        /// </summary>
        internal void BlendShapeDeltas(int shapeIndex, float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)
        {
            BlendShape s = m_BlendShapes[shapeIndex];
            int f = s.Weights.Length;
            int a, b;
            float t;
            if (f == 1 || weight <= s.Weights[0])
            {
                a = -1; b = 0;
                t = s.Weights[0] != 0f ? weight / s.Weights[0] : 0f;
            }
            else
            {
                b = 1;
                while (b < f - 1 && weight > s.Weights[b]) b++;
                a = b - 1;
                t = (weight - s.Weights[a]) / (s.Weights[b] - s.Weights[a]);
            }
            for (int i = 0; i < dv.Length; i++)
            {
                Vector3 v0 = a < 0 ? Vector3.zero : s.DV[a][i], n0 = a < 0 ? Vector3.zero : s.DN[a][i], t0 = a < 0 ? Vector3.zero : s.DT[a][i];
                dv[i] += v0 + (s.DV[b][i] - v0) * t;
                dn[i] += n0 + (s.DN[b][i] - n0) * t;
                dt[i] += t0 + (s.DT[b][i] - t0) * t;
            }
        }

        // ---- recalculation and the rest ----

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_Bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of the (area-weighted) normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Length; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                int[] t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents from the uv layout: per-triangle u and v directions summed per vertex, made orthogonal to the normal.</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            Vector4[] uv = m_UVs[0];
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            Vector3[] nrm = m_Normals.Length == count ? m_Normals : new Vector3[count];
            if (uv != null)
            {
                for (int s = 0; s < m_SubMeshes.Length; s++)
                {
                    if (m_Topologies[s] != MeshTopology.Triangles) continue;
                    int[] t = m_SubMeshes[s];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                        Vector3 e1 = m_Vertices[i1] - m_Vertices[i0], e2 = m_Vertices[i2] - m_Vertices[i0];
                        float s1 = uv[i1].x - uv[i0].x, t1 = uv[i1].y - uv[i0].y;
                        float s2 = uv[i2].x - uv[i0].x, t2 = uv[i2].y - uv[i0].y;
                        float d = s1 * t2 - s2 * t1;
                        if (Mathf.Abs(d) < 1e-12f) continue;
                        float r = 1f / d;
                        Vector3 sdir = (e1 * t2 - e2 * t1) * r;
                        Vector3 tdir = (e2 * s1 - e1 * s2) * r;
                        tan[i0] += sdir; tan[i1] += sdir; tan[i2] += sdir;
                        bit[i0] += tdir; bit[i1] += tdir; bit[i2] += tdir;
                    }
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = nrm[i];
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored, and every call empties the same fields; in Unity, passing
        /// false also resets the vertex attribute layout to the default.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            m_UVs = new Vector4[8][];
            m_UVDims = new int[8];
            m_SubMeshes = new[] { new int[0] };
            m_Topologies = new[] { MeshTopology.Triangles };
            m_BoneWeights = new BoneWeight[0];
            m_BlendShapes = new BlendShape[0];
            m_Bounds = new Bounds();
        }

        // ---- for the skinning in SkinnedMeshRenderer (no copies) ----

        internal Vector3[] RawVertices => m_Vertices;
        internal Vector3[] RawNormals => m_Normals;
        internal Vector4[] RawTangents => m_Tangents;
        internal BoneWeight[] RawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] RawBindPoses => m_BindPoses;

        /// <summary>
        /// Makes this mesh the posed copy of source: the given positions, normals and tangents with
        /// the source's uv, colours and submeshes; no bone weights, bind poses or blend shapes (as
        /// SkinnedMeshRenderer.BakeMesh leaves them).
        /// </summary>
        internal void SetBaked(Mesh source, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            Clear(false);
            m_Vertices = v;
            m_Normals = n;
            m_Tangents = t;
            m_Colors = source.m_Colors;
            m_UVs = (Vector4[][])source.m_UVs.Clone();
            m_UVDims = (int[])source.m_UVDims.Clone();
            m_SubMeshes = (int[][])source.m_SubMeshes.Clone();
            m_Topologies = (MeshTopology[])source.m_Topologies.Clone();
            indexFormat = source.indexFormat;
            RecalculateBounds();
        }
    }
}
