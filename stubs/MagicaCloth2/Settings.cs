// Stand-in for the parameter classes of MagicaCloth2's ClothSerializeData: the settings the mod
// copies from a vanilla cape and tunes. Each keeps its values; Copy makes the deep copy that
// ClothSerializeData.Import uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>A value that may vary along the cloth: a constant, or the value times a curve (0 root, 1 tip).</summary>
    [Serializable]
    public class CurveSerializeData
    {
        public float value;
        public bool useCurve;
        public AnimationCurve curve;

        public CurveSerializeData() { }

        public CurveSerializeData(float value)
        {
            this.value = value;
        }

        internal CurveSerializeData Copy() => new CurveSerializeData
        {
            value = value,
            useCurve = useCurve,
            curve = curve != null ? new AnimationCurve(curve.keys) : null
        };
    }

    /// <summary>How far apart vertices may be and still be merged into one cloth particle.</summary>
    [Serializable]
    public class ReductionSettings
    {
        public float simpleDistance;
        public float shapeDistance;

        internal ReductionSettings Copy() => (ReductionSettings)MemberwiseClone();
    }

    [Serializable]
    public class CustomSkinningSettings
    {
        public bool enable;
        public List<Transform> skinningBones = new List<Transform>();

        internal CustomSkinningSettings Copy() => new CustomSkinningSettings
        {
            enable = enable,
            skinningBones = skinningBones != null ? new List<Transform>(skinningBones) : null
        };
    }

    [Serializable]
    public class NormalAlignmentSettings
    {
        public Transform adjustmentTransform;

        internal NormalAlignmentSettings Copy() => (NormalAlignmentSettings)MemberwiseClone();
    }

    [Serializable]
    public class CullingSettings
    {
        public enum CameraCullingMode { Off = 0, Reset = 1, Keep = 2 }

        public CameraCullingMode cameraCullingMode = CameraCullingMode.Reset;
        public List<Renderer> cameraCullingRenderers = new List<Renderer>();
        public GameObject distanceCullingReferenceObject;

        internal CullingSettings Copy() => new CullingSettings
        {
            cameraCullingMode = cameraCullingMode,
            cameraCullingRenderers = cameraCullingRenderers != null ? new List<Renderer>(cameraCullingRenderers) : null,
            distanceCullingReferenceObject = distanceCullingReferenceObject
        };
    }

    [Serializable]
    public class DistanceConstraintSettings
    {
        public CurveSerializeData stiffness = new CurveSerializeData(1f);

        internal DistanceConstraintSettings Copy() => new DistanceConstraintSettings { stiffness = stiffness?.Copy() };
    }

    [Serializable]
    public class TriangleBendingSettings
    {
        public float stiffness = 1f;

        internal TriangleBendingSettings Copy() => (TriangleBendingSettings)MemberwiseClone();
    }

    [Serializable]
    public class AngleRestorationSettings
    {
        public bool useAngleRestoration = true;
        public CurveSerializeData stiffness = new CurveSerializeData(0.2f);
        public float velocityAttenuation = 0.8f;

        internal AngleRestorationSettings Copy() => new AngleRestorationSettings
        {
            useAngleRestoration = useAngleRestoration,
            stiffness = stiffness?.Copy(),
            velocityAttenuation = velocityAttenuation
        };
    }

    [Serializable]
    public class TetherSettings
    {
        public float distanceCompression = 0.4f;

        internal TetherSettings Copy() => (TetherSettings)MemberwiseClone();
    }

    /// <summary>Limits on how far a vertex may leave its skinned place (max distance, backstop sphere).</summary>
    [Serializable]
    public class MotionSettings
    {
        public bool useMaxDistance;
        public CurveSerializeData maxDistance = new CurveSerializeData(0.3f);
        public bool useBackstop;
        public float backstopRadius = 10f;
        public CurveSerializeData backstopDistance = new CurveSerializeData(0f);
        public float stiffness = 1f;

        internal MotionSettings Copy() => new MotionSettings
        {
            useMaxDistance = useMaxDistance,
            maxDistance = maxDistance?.Copy(),
            useBackstop = useBackstop,
            backstopRadius = backstopRadius,
            backstopDistance = backstopDistance?.Copy(),
            stiffness = stiffness
        };
    }

    [Serializable]
    public class ColliderCollisionSettings
    {
        public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        public List<Transform> collisionBones = new List<Transform>();
        public float friction = 0.05f;

        internal ColliderCollisionSettings Copy() => new ColliderCollisionSettings
        {
            colliderList = colliderList != null ? new List<ColliderComponent>(colliderList) : null,
            collisionBones = collisionBones != null ? new List<Transform>(collisionBones) : null,
            friction = friction
        };
    }
}
