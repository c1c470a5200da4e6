// Stand-in for MagicaCloth2.ClothSerializeData and ClothSerializeData2: a cloth component's
// parameters (what the mod copies from a vanilla cape and tunes) and its selection data (which
// vertices are fixed, moving or left out).
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    [Serializable]
    public class ClothSerializeData
    {
        public enum PaintMode
        {
            /// <summary>Vertex attributes come from the selection data.</summary>
            Manual = 0,
            /// <summary>Vertex attributes come from the paint maps.</summary>
            Texture = 1,
        }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture2D> paintMaps = new List<Texture2D>();
        public List<Transform> rootBones = new List<Transform>();
        public ReductionSettings reductionSetting = new ReductionSettings();
        public CustomSkinningSettings customSkinningSetting = new CustomSkinningSettings();
        public NormalAlignmentSettings normalAlignmentSetting = new NormalAlignmentSettings();
        public CullingSettings cullingSettings = new CullingSettings();

        /// <summary>Particle radius, for collisions.</summary>
        public CurveSerializeData radius = new CurveSerializeData(0.02f);
        public float gravity = 5f;

        public DistanceConstraintSettings distanceConstraint = new DistanceConstraintSettings();
        public TriangleBendingSettings triangleBendingConstraint = new TriangleBendingSettings();
        public AngleRestorationSettings angleRestorationConstraint = new AngleRestorationSettings();
        public TetherSettings tetherConstraint = new TetherSettings();
        public MotionSettings motionConstraint = new MotionSettings();
        public ColliderCollisionSettings colliderCollisionConstraint = new ColliderCollisionSettings();

        /// <summary>
        /// Takes every parameter of another cloth. deepCopy: each settings object and list is a copy
        /// of its own (references to scene objects still point at the same objects); otherwise the
        /// settings objects are shared.
        /// </summary>
        public void Import(ClothSerializeData src, bool deepCopy)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            clothType = src.clothType;
            paintMode = src.paintMode;
            gravity = src.gravity;
            if (deepCopy)
            {
                sourceRenderers = src.sourceRenderers != null ? new List<Renderer>(src.sourceRenderers) : null;
                paintMaps = src.paintMaps != null ? new List<Texture2D>(src.paintMaps) : null;
                rootBones = src.rootBones != null ? new List<Transform>(src.rootBones) : null;
                reductionSetting = src.reductionSetting?.Copy();
                customSkinningSetting = src.customSkinningSetting?.Copy();
                normalAlignmentSetting = src.normalAlignmentSetting?.Copy();
                cullingSettings = src.cullingSettings?.Copy();
                radius = src.radius?.Copy();
                distanceConstraint = src.distanceConstraint?.Copy();
                triangleBendingConstraint = src.triangleBendingConstraint?.Copy();
                angleRestorationConstraint = src.angleRestorationConstraint?.Copy();
                tetherConstraint = src.tetherConstraint?.Copy();
                motionConstraint = src.motionConstraint?.Copy();
                colliderCollisionConstraint = src.colliderCollisionConstraint?.Copy();
            }
            else
            {
                sourceRenderers = src.sourceRenderers;
                paintMaps = src.paintMaps;
                rootBones = src.rootBones;
                reductionSetting = src.reductionSetting;
                customSkinningSetting = src.customSkinningSetting;
                normalAlignmentSetting = src.normalAlignmentSetting;
                cullingSettings = src.cullingSettings;
                radius = src.radius;
                distanceConstraint = src.distanceConstraint;
                triangleBendingConstraint = src.triangleBendingConstraint;
                angleRestorationConstraint = src.angleRestorationConstraint;
                tetherConstraint = src.tetherConstraint;
                motionConstraint = src.motionConstraint;
                colliderCollisionConstraint = src.colliderCollisionConstraint;
            }
        }

        /// <summary>
        /// The parameters as JSON. References to scene objects (renderers, bones, colliders, maps) are
        /// not written: they belong to the scene the cloth is in, not to its parameters.
        /// </summary>
        public string ExportJson() => JsonSerializer.Serialize(this, JsonOptions);

        /// <summary>Takes the parameters from ExportJson's text; false when the text cannot be read.</summary>
        public bool ImportJson(string json)
        {
            ClothSerializeData read;
            try
            {
                read = JsonSerializer.Deserialize<ClothSerializeData>(json, JsonOptions);
            }
            catch (JsonException)
            {
                return false;
            }
            if (read == null) return false;
            Import(read, false);
            return true;
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new SceneReferenceConverter(), new CurveConverter() },
        };

        // Scene objects are written as null, and lists of them as empty lists.
        private class SceneReferenceConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type t) =>
                typeof(UnityEngine.Object).IsAssignableFrom(t)
                || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && typeof(UnityEngine.Object).IsAssignableFrom(t.GetGenericArguments()[0]));

            public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options) =>
                (JsonConverter)Activator.CreateInstance(typeof(Skip<>).MakeGenericType(t));

            private class Skip<T> : JsonConverter<T>
            {
                public override T Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions options)
                {
                    reader.Skip();
                    return typeof(T).IsGenericType ? (T)Activator.CreateInstance(typeof(T)) : default;
                }

                public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
                {
                    if (typeof(T).IsGenericType) { writer.WriteStartArray(); writer.WriteEndArray(); }
                    else writer.WriteNullValue();
                }
            }
        }

        // A curve as its keys: [[time, value, inTangent, outTangent], ...].
        private class CurveConverter : JsonConverter<AnimationCurve>
        {
            public override AnimationCurve Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions options)
            {
                float[][] keys = JsonSerializer.Deserialize<float[][]>(ref reader, options);
                if (keys == null) return null;
                var frames = new Keyframe[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                    frames[i] = new Keyframe(keys[i][0], keys[i][1], keys[i][2], keys[i][3]);
                return new AnimationCurve(frames);
            }

            public override void Write(Utf8JsonWriter writer, AnimationCurve value, JsonSerializerOptions options)
            {
                writer.WriteStartArray();
                foreach (Keyframe k in value.keys)
                {
                    writer.WriteStartArray();
                    writer.WriteNumberValue(k.time);
                    writer.WriteNumberValue(k.value);
                    writer.WriteNumberValue(k.inTangent);
                    writer.WriteNumberValue(k.outTangent);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }
        }
    }

    /// <summary>Which vertices of the cloth are fixed, moving or left out, given by their positions.</summary>
    [Serializable]
    public class SelectionData
    {
        /// <summary>Vertex positions in the renderer's local space.</summary>
        public float3[] positions;
        public VertexAttribute[] attributes;
        /// <summary>A cloth vertex takes the attribute of the nearest position within this distance.</summary>
        public float maxConnectionDistance;
        /// <summary>Set by the user, so the build keeps it instead of making its own.</summary>
        public bool userEdit;
    }

    /// <summary>Data of a build done in the editor ahead of time; the stand-in builds at run time and leaves it empty.</summary>
    [Serializable]
    public class PreBuildSerializeData
    {
    }

    /// <summary>Data kept from the cloth's first initialisation; the stand-in keeps none.</summary>
    [Serializable]
    public class ClothInitSerializeData
    {
    }

    [Serializable]
    public class ClothSerializeData2
    {
        public SelectionData selectionData;
        public PreBuildSerializeData preBuildData = new PreBuildSerializeData();
        public ClothInitSerializeData initData = new ClothInitSerializeData();
    }
}
