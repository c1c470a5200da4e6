/*
 * Stands in for the mod's real art. Writes into the folder given as the first argument:
 *  - 'armorbundle', the placeholder asset bundle, in the plain zip format that the
 *    UnityEngine.AssetBundle stand-in reads (see AssetBundle.cs there):
 *      objects/<name>.json   a GameObject tree (transforms, SkinnedMeshRenderer, materials)
 *      meshes/<name>.json    a mesh (vertices, normals, tangents, uv, bone weights, bind poses, submeshes)
 *      textures/<name>.png   a Texture2D
 *      sprites/<name>.png    a Sprite over a whole image
 *    For each of the 27 pieces of Plugin.cs: '<Id>_visual' with its 'attach' (helmets) or
 *    'attach_skin' child, which holds a skeleton named as the game's player skeleton and a
 *    SkinnedMeshRenderer whose mesh, named '<TexBase>', is a plain low-poly shell around the body
 *    part the piece covers (head; torso and arms, on to the knees for the coats; hips and legs; a
 *    sheet down the back for capes);
 *    blank textures '<TexBase>_d', '_n', '_mg' ('_e' for the Mirewarden pieces); a blank icon
 *    sprite '<IconName>'.
 *  - 'BlackForestCuff.png', a blank image for CuffWrap.
 * Real art would replace these files; nothing here is shaped for any fitting stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using StbImageWriteSharp;

namespace ArmorBundleMaker
{
    internal static class Program
    {
        private enum Part { Head, Torso, Coat, Legs, Cape }

        /// <summary>Id, TexBase, IconName and covered part of each piece, as Plugin.cs's PieceDef table has them.</summary>
        private static readonly (string Id, string TexBase, string Icon, Part Part)[] Pieces =
        {
            ("HelmetNorseBone", "NorseDeerHelm", "HelmetNorseBone_icon", Part.Head),
            ("ArmorNorseBoneChest", "NorseBoneChest", "ArmorNorseBoneChest_icon", Part.Torso),
            ("ArmorNorseBoneLegs", "NorseBoneLegs", "ArmorNorseBoneLegs_icon", Part.Legs),
            ("HelmetNoreBlackForest", "NoreBlackForestHelm", "HelmetNoreBlackForest_icon", Part.Head),
            ("ArmorNoreBlackForestChest", "NoreBlackForestChest", "ArmorNoreBlackForestChest_icon", Part.Torso),
            ("ArmorNoreBlackForestLegs", "NoreBlackForestLegs", "ArmorNoreBlackForestLegs_icon", Part.Legs),
            ("CapeNoreBlackForest", "NoreBlackForestCape", "CapeNoreBlackForest_icon", Part.Cape),
            ("HelmetMirewarden", "MirewardenHelm", "HelmetMirewarden_icon", Part.Head),
            ("ArmorMirewardenChest", "MirewardenChest", "ArmorMirewardenChest_icon", Part.Coat),
            ("ArmorMirewardenLegs", "MirewardenLegs", "ArmorMirewardenLegs_icon", Part.Legs),
            ("CapeMirewarden", "MirewardenCape", "CapeMirewarden_icon", Part.Cape),
            ("HelmetFellwalker", "FellwalkerHelm", "HelmetFellwalker_icon", Part.Head),
            ("ArmorFellwalkerChest", "FellwalkerChest", "ArmorFellwalkerChest_icon", Part.Torso),
            ("ArmorFellwalkerLegs", "FellwalkerLegs", "ArmorFellwalkerLegs_icon", Part.Legs),
            ("CapeFellwalker", "FellwalkerCape", "CapeFellwalker_icon", Part.Cape),
            ("HelmetVellfari", "VellfariHelm", "HelmetVellfari_icon", Part.Head),
            ("ArmorVellfariChest", "VellfariChest", "ArmorVellfariChest_icon", Part.Coat),
            ("ArmorVellfariLegs", "VellfariLegs", "ArmorVellfariLegs_icon", Part.Legs),
            ("HelmetThokufari", "ThokufariHelm", "HelmetThokufari_icon", Part.Head),
            ("ArmorThokufariChest", "ThokufariChest", "ArmorThokufariChest_icon", Part.Coat),
            ("ArmorThokufariLegs", "ThokufariLegs", "ArmorThokufariLegs_icon", Part.Legs),
            ("HelmetHuldr", "HuldrHelm", "HelmetHuldr_icon", Part.Head),
            ("ArmorHuldrChest", "HuldrChest", "ArmorHuldrChest_icon", Part.Coat),
            ("ArmorHuldrLegs", "HuldrLegs", "ArmorHuldrLegs_icon", Part.Legs),
            ("HelmetGlodvard", "GlodvardHelm", "HelmetGlodvard_icon", Part.Head),
            ("ArmorGlodvardChest", "GlodvardChest", "ArmorGlodvardChest_icon", Part.Coat),
            ("ArmorGlodvardLegs", "GlodvardLegs", "ArmorGlodvardLegs_icon", Part.Legs),
        };

        /// <summary>
        /// The player's rest skeleton as the game stand-in builds it: name, parent and world position
        /// (metres, player at the origin facing +z, y up); every bone has identity rotation.
        /// </summary>
        private static readonly (string Name, string Parent, V3 P)[] Skeleton =
        {
            ("Hips", null, new V3(0f, 1.0f, 0f)),
            ("Spine", "Hips", new V3(0f, 1.1f, 0f)),
            ("Spine1", "Spine", new V3(0f, 1.25f, 0f)),
            ("Spine2", "Spine1", new V3(0f, 1.4f, 0f)),
            ("Neck", "Spine2", new V3(0f, 1.55f, 0f)),
            ("Head", "Neck", new V3(0f, 1.65f, 0f)),
            ("LeftShoulder", "Spine2", new V3(-0.08f, 1.5f, 0f)),
            ("LeftArm", "LeftShoulder", new V3(-0.18f, 1.48f, 0f)),
            ("LeftForeArm", "LeftArm", new V3(-0.45f, 1.48f, 0f)),
            ("LeftHand", "LeftForeArm", new V3(-0.7f, 1.48f, 0f)),
            ("RightShoulder", "Spine2", new V3(0.08f, 1.5f, 0f)),
            ("RightArm", "RightShoulder", new V3(0.18f, 1.48f, 0f)),
            ("RightForeArm", "RightArm", new V3(0.45f, 1.48f, 0f)),
            ("RightHand", "RightForeArm", new V3(0.7f, 1.48f, 0f)),
            ("LeftUpLeg", "Hips", new V3(-0.1f, 0.95f, 0f)),
            ("LeftLeg", "LeftUpLeg", new V3(-0.1f, 0.52f, 0f)),
            ("LeftFoot", "LeftLeg", new V3(-0.1f, 0.08f, 0f)),
            ("RightUpLeg", "Hips", new V3(0.1f, 0.95f, 0f)),
            ("RightLeg", "RightUpLeg", new V3(0.1f, 0.52f, 0f)),
            ("RightFoot", "RightLeg", new V3(0.1f, 0.08f, 0f)),
        };

        private static int Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : ".";
            Directory.CreateDirectory(dir);
            string bundlePath = Path.Combine(dir, "armorbundle");
            using (var file = File.Create(bundlePath))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                foreach (var p in Pieces)
                {
                    Shell shell = p.Part == Part.Head ? Helmet() : p.Part == Part.Torso ? Torso(false) : p.Part == Part.Coat ? Torso(true) : p.Part == Part.Legs ? Legs() : Cape();
                    Add(zip, "meshes/" + p.TexBase + ".json", shell.ToJson(p.TexBase).ToJsonString());
                    Add(zip, "objects/" + p.Id + "_visual.json", Visual(p.Id, p.TexBase, p.Part, shell).ToJsonString());
                    Add(zip, "textures/" + p.TexBase + "_d.png", Png(16, 16, 200, 200, 200, 255));
                    Add(zip, "textures/" + p.TexBase + "_n.png", Png(16, 16, 128, 128, 255, 255));
                    Add(zip, "textures/" + p.TexBase + "_mg.png", Png(16, 16, 0, 0, 0, 128));
                    if (p.Id.Contains("Mirewarden")) Add(zip, "textures/" + p.TexBase + "_e.png", Png(16, 16, 0, 0, 0, 255));
                    Add(zip, "sprites/" + p.Icon + ".png", Png(64, 64, 128, 128, 128, 255));
                }
            }
            File.WriteAllBytes(Path.Combine(dir, "BlackForestCuff.png"), Png(16, 16, 200, 200, 200, 255));
            Console.WriteLine("ArmorBundleMaker: wrote " + bundlePath + " (" + Pieces.Length + " pieces) and BlackForestCuff.png");
            return 0;
        }

        private static void Add(ZipArchive zip, string name, string text) => Add(zip, name, System.Text.Encoding.UTF8.GetBytes(text));

        private static void Add(ZipArchive zip, string name, byte[] data)
        {
            var e = zip.CreateEntry(name, CompressionLevel.Fastest);
            // A fixed date keeps the bundle identical from build to build.
            e.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using (var s = e.Open()) s.Write(data, 0, data.Length);
        }

        /// <summary>A blank one-colour PNG.</summary>
        private static byte[] Png(int w, int h, byte r, byte g, byte b, byte a)
        {
            var px = new byte[w * h * 4];
            for (int i = 0; i < px.Length; i += 4) { px[i] = r; px[i + 1] = g; px[i + 2] = b; px[i + 3] = a; }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(px, w, h, ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        // ---- the GameObject description ----

        /// <summary>
        /// '<Id>_visual' -> 'attach' or 'attach_skin' -> the renderer object '<TexBase>' and the
        /// skeleton. Helmets carry only a Head bone at the attach point, because the game hangs
        /// 'attach' on the head; the others carry the whole skeleton from 'Armature/Hips'.
        /// </summary>
        private static JsonObject Visual(string id, string texBase, Part part, Shell shell)
        {
            var attach = Node(part == Part.Head ? "attach" : "attach_skin", V3.Zero);
            var renderer = Node(texBase, V3.Zero);
            var textures = new JsonObject
            {
                ["_MainTex"] = texBase + "_d",
                ["_BumpMap"] = texBase + "_n",
                ["_MetallicGlossMap"] = texBase + "_mg",
            };
            renderer["skin"] = new JsonObject
            {
                ["mesh"] = texBase,
                ["bones"] = new JsonArray(shell.Bones.Select(b => (JsonNode)b).ToArray()),
                ["rootBone"] = part == Part.Head ? "Head" : "Hips",
                ["materials"] = new JsonArray(new JsonObject { ["name"] = texBase + "_mat", ["shader"] = "Standard", ["textures"] = textures }),
            };
            var children = new JsonArray { renderer };
            if (part == Part.Head) children.Add(Node("Head", V3.Zero));
            else
            {
                var armature = Node("Armature", V3.Zero);
                armature["children"] = new JsonArray { BoneNode("Hips", V3.Zero) };
                children.Add(armature);
            }
            attach["children"] = children;
            var root = Node(id + "_visual", V3.Zero);
            root["children"] = new JsonArray { attach };
            return root;
        }

        private static JsonObject BoneNode(string name, V3 parentPos)
        {
            V3 p = Skeleton.First(b => b.Name == name).P;
            var node = Node(name, p - parentPos);
            var kids = Skeleton.Where(b => b.Parent == name).Select(b => (JsonNode)BoneNode(b.Name, p)).ToArray();
            if (kids.Length > 0) node["children"] = new JsonArray(kids);
            return node;
        }

        private static JsonObject Node(string name, V3 local) => new JsonObject
        {
            ["name"] = name,
            ["position"] = Floats(local.X, local.Y, local.Z),
            ["rotation"] = Floats(0f, 0f, 0f, 1f),
            ["scale"] = Floats(1f, 1f, 1f),
        };

        internal static JsonArray Floats(params float[] v) =>
            new JsonArray(v.Select(f => (JsonNode)JsonValue.Create(MathF.Round(f, 5))).ToArray());

        // ---- the shells ----

        /// <summary>A dome round the head, in the Head bone's space (the helmet hangs on that bone).</summary>
        private static Shell Helmet()
        {
            var s = new Shell(new[] { "Head" });
            float[] ys = { -0.04f, 0.02f, 0.08f, 0.14f, 0.19f, 0.23f };
            float[] rs = { 0.12f, 0.13f, 0.135f, 0.125f, 0.1f, 0.06f };
            var rings = ys.Select((y, i) => new Ring(new V3(0f, y, 0f), rs[i], rs[i] + 0.015f, new[] { ("Head", 1f) })).ToArray();
            s.Tube(rings, V3.Right, V3.Forward, 12, 0f, 1f, 0f, 1f, new V3(0f, 0.25f, 0f));
            return s;
        }

        /// <summary>
        /// A tube round the trunk from the hips to the neck, and a sleeve down each arm to the wrist.
        /// A coat's trunk goes on below the hips to about the knees, widening a little, its lower
        /// rings on Hips and both thighs.
        /// </summary>
        private static Shell Torso(bool coat)
        {
            string[] spine = { "Hips", "Spine", "Spine1", "Spine2", "Neck" };
            string[] thighs = coat ? new[] { "LeftUpLeg", "RightUpLeg" } : new string[0];
            var s = new Shell(spine.Concat(ArmBones("Left")).Concat(ArmBones("Right")).Concat(thighs).ToArray());
            var chain = Chain(spine, b => Pos(b).Y);
            float[] ys = { 0.95f, 1.1f, 1.25f, 1.4f, 1.5f, 1.58f };
            float[] rx = { 0.17f, 0.16f, 0.17f, 0.19f, 0.17f, 0.09f };
            float[] rz = { 0.12f, 0.115f, 0.12f, 0.13f, 0.12f, 0.08f };
            var trunk = ys.Select((y, i) => new Ring(new V3(0f, y, 0f), rx[i], rz[i], Weights(chain, y))).ToList();
            if (coat)
            {
                // Hem first, so the rings still rise along the tube.
                trunk.InsertRange(0, new[]
                {
                    new Ring(new V3(0f, 0.5f, 0f), 0.23f, 0.17f, new[] { ("Hips", 0.4f), ("LeftUpLeg", 0.3f), ("RightUpLeg", 0.3f) }),
                    new Ring(new V3(0f, 0.65f, 0f), 0.215f, 0.155f, new[] { ("Hips", 0.4f), ("LeftUpLeg", 0.3f), ("RightUpLeg", 0.3f) }),
                    new Ring(new V3(0f, 0.8f, 0f), 0.2f, 0.14f, new[] { ("Hips", 0.5f), ("LeftUpLeg", 0.25f), ("RightUpLeg", 0.25f) }),
                });
            }
            s.Tube(trunk.ToArray(), V3.Right, V3.Forward, 14, 0f, 0.5f, 0f, 1f, null);
            for (int side = 0; side < 2; side++)
            {
                string pre = side == 0 ? "Left" : "Right";
                float sx = side == 0 ? -1f : 1f;
                var arm = Chain(ArmBones(pre), b => Math.Abs(Pos(b).X));
                float[] xs = { 0.12f, 0.2f, 0.32f, 0.45f, 0.57f, 0.68f };
                float[] rr = { 0.075f, 0.07f, 0.062f, 0.055f, 0.05f, 0.045f };
                var sleeve = xs.Select((x, i) => new Ring(new V3(sx * x, 1.48f, 0f), rr[i], rr[i], Weights(arm, x))).ToArray();
                s.Tube(sleeve, V3.Up, V3.Forward, 8, 0.5f + 0.25f * side, 0.75f + 0.25f * side, 0f, 1f, null);
            }
            return s;
        }

        /// <summary>A ring round the hips and a tube down each leg to the ankle.</summary>
        private static Shell Legs()
        {
            var s = new Shell(new[] { "Hips" }.Concat(LegBones("Left")).Concat(LegBones("Right")).ToArray());
            var hips = new[]
            {
                new Ring(new V3(0f, 1.08f, 0f), 0.17f, 0.12f, new[] { ("Hips", 1f) }),
                new Ring(new V3(0f, 0.98f, 0f), 0.18f, 0.13f, new[] { ("Hips", 1f) }),
                new Ring(new V3(0f, 0.9f, 0f), 0.19f, 0.13f, new[] { ("Hips", 0.5f), ("LeftUpLeg", 0.25f), ("RightUpLeg", 0.25f) }),
            };
            s.Tube(hips, V3.Right, V3.Forward, 14, 0f, 0.5f, 0f, 0.25f, null);
            for (int side = 0; side < 2; side++)
            {
                string pre = side == 0 ? "Left" : "Right";
                float sx = side == 0 ? -0.1f : 0.1f;
                var leg = Chain(LegBones(pre), b => -Pos(b).Y);
                float[] ys = { 0.92f, 0.75f, 0.6f, 0.52f, 0.4f, 0.22f, 0.08f };
                float[] rr = { 0.09f, 0.085f, 0.075f, 0.07f, 0.068f, 0.06f, 0.058f };
                var tube = ys.Select((y, i) => new Ring(new V3(sx, y, 0f), rr[i], rr[i] + 0.01f, Weights(leg, -y))).ToArray();
                s.Tube(tube, V3.Right, V3.Forward, 10, 0.5f + 0.25f * side, 0.75f + 0.25f * side, 0f, 1f, null);
            }
            return s;
        }

        /// <summary>A sheet down the back from the shoulders to below the knees, bowed a little outwards.</summary>
        private static Shell Cape()
        {
            string[] spine = { "Hips", "Spine", "Spine1", "Spine2", "Neck" };
            var s = new Shell(spine);
            var chain = Chain(spine, b => Pos(b).Y);
            const int nx = 7, ny = 10;
            for (int j = 0; j < ny; j++)
            {
                float v = j / (float)(ny - 1);
                float y = 1.52f - 1.0f * v;
                var w = Weights(chain, y);
                for (int i = 0; i < nx; i++)
                {
                    float u = i / (float)(nx - 1);
                    float x = -0.25f - 0.05f * v + (0.5f + 0.1f * v) * u;
                    float xn = x / (0.25f + 0.05f * v);
                    var p = new V3(x, y, -0.135f - 0.03f * (1f - xn * xn) - 0.04f * v);
                    var n = new V3(0.12f * xn, 0f, -1f).Normalized;
                    s.Vertex(p, n, V3.Left, V3.Down, u, 1f - v, w);
                }
            }
            for (int j = 0; j < ny - 1; j++)
                for (int i = 0; i < nx - 1; i++)
                    s.Quad(j * nx + i, j * nx + i + 1, (j + 1) * nx + i + 1, (j + 1) * nx + i);
            return s;
        }

        private static string[] ArmBones(string pre) => new[] { pre + "Shoulder", pre + "Arm", pre + "ForeArm", pre + "Hand" };
        private static string[] LegBones(string pre) => new[] { pre + "UpLeg", pre + "Leg", pre + "Foot" };
        private static V3 Pos(string bone) => Skeleton.First(b => b.Name == bone).P;
        private static (string Bone, float At)[] Chain(string[] bones, Func<string, float> at) => bones.Select(b => (b, at(b))).ToArray();

        /// <summary>
        /// Weights along a chain of joints (coordinates rising): a point between joint i and i+1
        /// belongs to bone i, blending half-and-half into the neighbouring bone right at a joint
        /// and fading out 6 cm from it.
        /// </summary>
        private static (string, float)[] Weights((string Bone, float At)[] chain, float c)
        {
            const float blend = 0.06f;
            if (c <= chain[0].At) return new[] { (chain[0].Bone, 1f) };
            int i = 0;
            while (i + 1 < chain.Length && c >= chain[i + 1].At) i++;
            var w = new List<(string, float)>();
            float own = 1f;
            if (i + 1 < chain.Length && chain[i + 1].At - c < blend)
            {
                float k = 0.5f * (1f - (chain[i + 1].At - c) / blend);
                w.Add((chain[i + 1].Bone, k)); own -= k;
            }
            if (i > 0 && c - chain[i].At < blend)
            {
                float k = 0.5f * (1f - (c - chain[i].At) / blend);
                w.Add((chain[i - 1].Bone, k)); own -= k;
            }
            w.Insert(0, (chain[i].Bone, own));
            return w.ToArray();
        }

        /// <summary>The mesh's bind poses: for bones at rest with identity rotation, a move by minus the bone's position.</summary>
        internal static float[] BindPose(string bone, Shell shell)
        {
            V3 p = shell.Bones.Length == 1 && bone == "Head" ? V3.Zero : Pos(bone);
            return new[] { 1f, 0f, 0f, -p.X, 0f, 1f, 0f, -p.Y, 0f, 0f, 1f, -p.Z, 0f, 0f, 0f, 1f };
        }
    }

    internal readonly struct Ring
    {
        public readonly V3 C;
        public readonly float Ra, Rb;
        public readonly (string, float)[] W;
        public Ring(V3 c, float ra, float rb, (string, float)[] w) { C = c; Ra = ra; Rb = rb; W = w; }
    }

    /// <summary>The mesh being built: vertex arrays, one submesh, bone weights by bone name.</summary>
    internal sealed class Shell
    {
        public readonly string[] Bones;
        private readonly List<V3> _v = new List<V3>(), _n = new List<V3>();
        private readonly List<float[]> _t = new List<float[]>();
        private readonly List<float> _uv = new List<float>();
        private readonly List<int> _tri = new List<int>();
        private readonly List<(string, float)[]> _w = new List<(string, float)[]>();

        public Shell(string[] bones) { Bones = bones; }

        public int Vertex(V3 p, V3 n, V3 dPdu, V3 dPdv, float u, float v, (string, float)[] w)
        {
            V3 t = (dPdu - n * V3.Dot(n, dPdu)).Normalized;
            // Unity's bitangent is cross(normal, tangent) * w; w points it along the v direction.
            float sign = V3.Dot(V3.Cross(n, t), dPdv) < 0f ? -1f : 1f;
            _v.Add(p); _n.Add(n); _t.Add(new[] { t.X, t.Y, t.Z, sign });
            _uv.Add(u); _uv.Add(v);
            _w.Add(w);
            return _v.Count - 1;
        }

        /// <summary>Two triangles, wound so that their face normal agrees with the vertex normals (Unity's clockwise front).</summary>
        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        private void Tri(int a, int b, int c)
        {
            V3 face = V3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
            if (V3.Dot(face, _n[a] + _n[b] + _n[c]) < 0f) { int x = b; b = c; c = x; }
            _tri.Add(a); _tri.Add(b); _tri.Add(c);
        }

        /// <summary>
        /// A tube through elliptic rings (axes a and b, radii Ra and Rb), seg segments round with a
        /// repeated seam column for the uv; uv spans [u0,u1] x [v0,v1]. A pole closes the last ring when given.
        /// </summary>
        public void Tube(Ring[] rings, V3 a, V3 b, int seg, float u0, float u1, float v0, float v1, V3? pole)
        {
            int start = _v.Count;
            for (int k = 0; k < rings.Length; k++)
            {
                Ring r = rings[k];
                V3 along = rings[Math.Min(k + 1, rings.Length - 1)].C - rings[Math.Max(k - 1, 0)].C;
                for (int j = 0; j <= seg; j++)
                {
                    float th = 2f * MathF.PI * j / seg;
                    float c = MathF.Cos(th), s = MathF.Sin(th);
                    V3 p = r.C + a * (c * r.Ra) + b * (s * r.Rb);
                    V3 n = (a * (c / r.Ra) + b * (s / r.Rb)).Normalized;
                    V3 dPdu = a * (-s * r.Ra) + b * (c * r.Rb);
                    V3 dPdv = along.Length > 1e-6f ? along : V3.Cross(a, b);
                    Vertex(p, n, dPdu, dPdv, u0 + (u1 - u0) * j / seg, v0 + (v1 - v0) * k / (rings.Length - 1), r.W);
                }
            }
            for (int k = 0; k + 1 < rings.Length; k++)
                for (int j = 0; j < seg; j++)
                {
                    int i0 = start + k * (seg + 1) + j, i1 = i0 + 1, i2 = i0 + seg + 2, i3 = i0 + seg + 1;
                    Quad(i0, i1, i2, i3);
                }
            if (pole.HasValue)
            {
                Ring last = rings[rings.Length - 1];
                V3 up = (pole.Value - last.C).Normalized;
                int top = Vertex(pole.Value, up, a, b, 0.5f * (u0 + u1), v1, last.W);
                int lastRow = start + (rings.Length - 1) * (seg + 1);
                for (int j = 0; j < seg; j++) Tri(lastRow + j, lastRow + j + 1, top);
            }
        }

        public JsonObject ToJson(string name)
        {
            var bw = new List<float>();
            foreach (var w in _w)
            {
                // At most four influences, strongest first, summing to one; unused slots are bone 0 with weight 0.
                var top = w.OrderByDescending(x => x.Item2).Take(4).ToArray();
                float sum = top.Sum(x => x.Item2);
                for (int i = 0; i < 4; i++) bw.Add(i < top.Length ? Array.IndexOf(Bones, top[i].Item1) : 0);
                for (int i = 0; i < 4; i++) bw.Add(i < top.Length ? top[i].Item2 / sum : 0f);
            }
            return new JsonObject
            {
                ["name"] = name,
                ["vertices"] = Program.Floats(_v.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()),
                ["normals"] = Program.Floats(_n.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()),
                ["tangents"] = Program.Floats(_t.SelectMany(t => t).ToArray()),
                ["uv"] = Program.Floats(_uv.ToArray()),
                ["boneWeights"] = Program.Floats(bw.ToArray()),
                ["bindposes"] = Program.Floats(Bones.SelectMany(b => Program.BindPose(b, this)).ToArray()),
                ["submeshes"] = new JsonArray(new JsonArray(_tri.Select(i => (JsonNode)i).ToArray())),
            };
        }
    }

    internal readonly struct V3
    {
        public readonly float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly V3 Zero = new V3(0f, 0f, 0f), Up = new V3(0f, 1f, 0f), Down = new V3(0f, -1f, 0f),
            Right = new V3(1f, 0f, 0f), Left = new V3(-1f, 0f, 0f), Forward = new V3(0f, 0f, 1f);
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float k) => new V3(a.X * k, a.Y * k, a.Z * k);
        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public float Length => MathF.Sqrt(Dot(this, this));
        public V3 Normalized => this * (1f / Length);
    }
}
