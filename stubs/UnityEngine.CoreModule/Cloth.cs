// Stand-in for UnityEngine.Cloth and ClothSkinningCoefficient. Plain: the
// component keeps the settings the mod gives it and no cloth is simulated, so its vertices stay
// where skinning puts them (the SkinnedMeshRenderer beside it, posed, in that renderer's local space).
using System;

namespace UnityEngine
{
    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    [RequireComponent(typeof(SkinnedMeshRenderer))]
    public sealed class Cloth : Component
    {
        private ClothSkinningCoefficient[] m_Coefficients;
        private CapsuleCollider[] m_CapsuleColliders = new CapsuleCollider[0];

        public bool enabled { get; set; } = true;
        public bool useGravity { get; set; } = true;
        public float damping { get; set; }
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; } = 1f;
        public float friction { get; set; } = 0.5f;
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public bool useTethers { get; set; } = true;
        public float clothSolverFrequency { get; set; } = 120f;
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }

        /// <summary>The skinned positions of the renderer's mesh, in the renderer's local space.</summary>
        public Vector3[] vertices
        {
            get
            {
                SkinnedMeshRenderer smr = GetComponent<SkinnedMeshRenderer>();
                if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable) return new Vector3[0];
                var baked = new Mesh();
                smr.BakeMesh(baked, false);
                return baked.vertices;
            }
        }

        /// <summary>One per vertex; new ones let every vertex move freely.</summary>
        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                int n = VertexCount();
                if (m_Coefficients == null || m_Coefficients.Length != n)
                {
                    m_Coefficients = new ClothSkinningCoefficient[n];
                    for (int i = 0; i < n; i++) m_Coefficients[i] = new ClothSkinningCoefficient { maxDistance = float.MaxValue, collisionSphereDistance = float.MaxValue };
                }
                return (ClothSkinningCoefficient[])m_Coefficients.Clone();
            }
            set
            {
                if (value == null || value.Length != VertexCount())
                {
                    Debug.LogError("Number of coefficients must match number of vertices!");
                    return;
                }
                m_Coefficients = (ClothSkinningCoefficient[])value.Clone();
            }
        }

        public CapsuleCollider[] capsuleColliders
        {
            get => (CapsuleCollider[])m_CapsuleColliders.Clone();
            set => m_CapsuleColliders = value == null ? new CapsuleCollider[0] : (CapsuleCollider[])value.Clone();
        }

        /// <summary>Forgets the transform's motion so a teleport doesn't fling the cloth (nothing moves here).</summary>
        public void ClearTransformMotion()
        {
        }

        private int VertexCount()
        {
            SkinnedMeshRenderer smr = GetComponent<SkinnedMeshRenderer>();
            return smr != null && smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0;
        }
    }
}
