// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer,
// SkinQuality, QualitySettings' skin weights and
// UnityEngine.Rendering.ShadowCastingMode. Nothing is drawn: renderers keep their materials
// (instancing them on .materials as Unity does) and bounds, and
// SkinnedMeshRenderer.BakeMesh does real linear blend skinning (blend shapes first, then the bones'
// localToWorldMatrix times the bind poses, into the renderer's own space).
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

namespace UnityEngine
{
    public enum SkinQuality
    {
        Auto = 0
    }

    public enum SkinWeights
    {
        None = 0,
        FourBones = 4
    }

    public static class QualitySettings
    {
        public static SkinWeights skinWeights { get; } = SkinWeights.FourBones;
        public static int vSyncCount { get; set; } = 1;
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private bool m_HasLocalBounds;
        private Bounds m_LocalBounds;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>All materials as this renderer's own copies, named "&lt;name&gt; (Instance)".</summary>
        public Material[] materials
        {
            get
            {
                Material[] m = (Material[])m_Materials.Clone();
                for (int i = 0; i < m.Length; i++)
                {
                    if (m[i] != null && !ReferenceEquals(m[i].m_InstanceOwner, this)) m[i] = Instance(m[i]);
                }
                m_Materials = m;
                return (Material[])m.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instance(Material shared)
        {
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            copy.m_InstanceOwner = this;
            return copy;
        }

        /// <summary>Bounds in the space of BoundsSpace (the renderer's own, or a skinned renderer's root bone).</summary>
        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : DefaultLocalBounds();
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        internal virtual Bounds DefaultLocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;

        /// <summary>World-space axis-aligned box round the local bounds.</summary>
        public virtual Bounds bounds => Transformed(localBounds, BoundsSpace.localToWorldMatrix);

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ext = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds DefaultLocalBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.DefaultLocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_Mesh;
        private Transform[] m_Bones = new Transform[0];
        private Transform m_RootBone;
        private float[] m_BlendShapeWeights = new float[0];

        public SkinQuality quality { get; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone
        {
            get => m_RootBone;
            set => m_RootBone = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || (m_Mesh != null && index >= m_Mesh.blendShapeCount)) return;
            if (index >= m_BlendShapeWeights.Length)
            {
                var w = new float[index + 1];
                Array.Copy(m_BlendShapeWeights, w, m_BlendShapeWeights.Length);
                m_BlendShapeWeights = w;
            }
            m_BlendShapeWeights[index] = value;
        }

        internal override Bounds DefaultLocalBounds() => m_Mesh != null ? m_Mesh.bounds : base.DefaultLocalBounds();
        internal override Transform BoundsSpace => m_RootBone != null ? m_RootBone : transform;

        /// <summary>With updateWhenOffscreen the box round the posed vertices, else the local bounds carried by the root bone.</summary>
        public override Bounds bounds
        {
            get
            {
                if (!updateWhenOffscreen || m_Mesh == null || !m_Mesh.isReadable || m_Mesh.vertexCount == 0) return base.bounds;
                Vector3[] world = Skin(Matrix4x4.identity, out _, out _);
                var b = new Bounds(world[0], Vector3.zero);
                foreach (Vector3 v in world) b.Encapsulate(v);
                return b;
            }
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// The current pose into mesh: with useScale the vertices are in the renderer's position and
        /// rotation frame but keep the world size; without, they are fully in its local space.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_Mesh == null) { mesh.Clear(); return; }
            Transform t = transform;
            Matrix4x4 toLocal = useScale
                ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse
                : t.worldToLocalMatrix;
            Vector3[] v = Skin(toLocal, out Vector3[] n, out Vector4[] tan);
            mesh.SetBaked(m_Mesh, v, n, tan);
        }

        /// <summary>
        /// Linear blend skinning of the shared mesh into the space of 'to' (given from world space):
        /// blend shapes by their weights, then each vertex by up to four bones (limited by quality),
        /// bone matrix = bone.localToWorldMatrix * bindpose. Without bones or weights the mesh
        /// follows this renderer's transform.
        /// </summary>
        private Vector3[] Skin(Matrix4x4 to, out Vector3[] normals, out Vector4[] tangents)
        {
            Mesh m = m_Mesh;
            if (!m.isReadable) throw new UnityException("BakeMesh: mesh '" + m.name + "' is not readable");
            Vector3[] src = m.RawVertices;
            Vector3[] srcN = m.RawNormals;
            Vector4[] srcT = m.RawTangents;
            int count = src.Length;

            var pv = (Vector3[])src.Clone();
            var pn = srcN.Length == count ? (Vector3[])srcN.Clone() : null;
            Vector3[] dt = null;
            if (m.blendShapeCount > 0)
            {
                var dv = new Vector3[count];
                var dn = new Vector3[count];
                dt = new Vector3[count];
                for (int s = 0; s < m.blendShapeCount && s < m_BlendShapeWeights.Length; s++)
                    if (m_BlendShapeWeights[s] != 0f) m.BlendShapeDeltas(s, m_BlendShapeWeights[s], dv, dn, dt);
                for (int i = 0; i < count; i++)
                {
                    pv[i] += dv[i];
                    if (pn != null) pn[i] += dn[i];
                }
            }

            BoneWeight[] weights = m.RawBoneWeights;
            Matrix4x4[] bind = m.RawBindPoses;
            Matrix4x4 self = to * transform.localToWorldMatrix;
            var boneMats = new Matrix4x4[m_Bones.Length];
            for (int b = 0; b < boneMats.Length; b++)
                boneMats[b] = m_Bones[b] != null && b < bind.Length ? to * m_Bones[b].localToWorldMatrix * bind[b] : self;
            bool skinned = weights.Length == count && boneMats.Length > 0;
            int maxBones = quality == SkinQuality.Auto ? (int)QualitySettings.skinWeights : (int)quality;
            if (maxBones <= 0 || maxBones > 4) maxBones = 4;

            var outV = new Vector3[count];
            normals = pn != null ? new Vector3[count] : new Vector3[0];
            tangents = srcT.Length == count ? new Vector4[count] : new Vector4[0];
            var idx = new int[4];
            var w = new float[4];
            for (int i = 0; i < count; i++)
            {
                Matrix4x4 k = self;
                if (skinned)
                {
                    BoneWeight bw = weights[i];
                    idx[0] = bw.boneIndex0; idx[1] = bw.boneIndex1; idx[2] = bw.boneIndex2; idx[3] = bw.boneIndex3;
                    w[0] = bw.weight0; w[1] = bw.weight1; w[2] = bw.weight2; w[3] = bw.weight3;
                    float sum = 0f;
                    for (int j = 0; j < 4; j++)
                    {
                        if (j >= maxBones || idx[j] < 0 || idx[j] >= boneMats.Length) w[j] = 0f;
                        sum += w[j];
                    }
                    if (sum > 0f)
                    {
                        k = new Matrix4x4();
                        for (int j = 0; j < 4; j++)
                            if (w[j] > 0f) AddScaled(ref k, boneMats[idx[j]], w[j] / sum);
                    }
                }
                outV[i] = k.MultiplyPoint3x4(pv[i]);
                if (pn != null) normals[i] = k.MultiplyVector(pn[i]).normalized;
                if (tangents.Length > 0)
                {
                    Vector3 tv = new Vector3(srcT[i].x, srcT[i].y, srcT[i].z);
                    if (dt != null) tv += dt[i];
                    Vector3 r = k.MultiplyVector(tv).normalized;
                    tangents[i] = new Vector4(r.x, r.y, r.z, srcT[i].w);
                }
            }
            return outV;
        }

        private static void AddScaled(ref Matrix4x4 k, Matrix4x4 m, float s)
        {
            k.m00 += m.m00 * s; k.m01 += m.m01 * s; k.m02 += m.m02 * s; k.m03 += m.m03 * s;
            k.m10 += m.m10 * s; k.m11 += m.m11 * s; k.m12 += m.m12 * s; k.m13 += m.m13 * s;
            k.m20 += m.m20 * s; k.m21 += m.m21 * s; k.m22 += m.m22 * s; k.m23 += m.m23 * s;
            k.m33 = 1f;
        }
    }
}
