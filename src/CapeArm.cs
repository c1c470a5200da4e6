/*
 * Rebuilds a skinned cloak mesh so that vertices near each upper-arm segment take weight from the
 * arm bone, then patches the back of the rebuilt copy. Apply filters renderers by mesh name and
 * looks the source mesh up in a cache. On a miss it calls Build, which works in the bind-pose
 * space given by the mesh's bindposes and hands its copy to CloseBackSlit. CloseBackSlit welds
 * vertices into grid places, fans small rim loops shut, sews coincident edges, copies bone weights
 * across coincident corners and adds a backing grid, writing everything back in one pass at the
 * end. All sizes scale with a body unit measured once in Build and passed down.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ArmorSet
{
    // Rebinds the cloak's vertices over the shoulders and upper arms so they move with the arm bones,
    // then closes the opening in the middle of the back, sews split seams on the back and lays a
    // backing under the cloak.
    internal static class CapeArm
    {
        /// <summary>
        /// Maps each source mesh to the mesh Build made from it, or to null when Build gave up. A
        /// failed build is therefore not retried for the same source, and a renderer already
        /// holding a built mesh is recognised through ContainsValue.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Cache = new Dictionary<Mesh, Mesh>();

        /// <summary>Index of the transform with this name, or -1.</summary>
        private static int Find(Transform[] bones, string name)
        {
            // Linear scan that returns the first match; null entries in the bone array are skipped
            // rather than dereferenced.
            for (int b = 0; b < bones.Length; b++)
            {
                if (bones[b] != null && bones[b].name == name) return b;
            }

            return -1;
        }

        /// <summary>
        /// Swaps the renderer's shared mesh for the rebuilt one. Only meshes whose name contains
        /// the cape name are touched, and every renderer sharing a source mesh receives the same
        /// built instance.
        /// </summary>
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.name.Contains("NoreBlackForestCape"))
            {
                return;
            }
            // Any exception is noted and the renderer keeps its mesh. Cache is written only after
            // Build returns, so a throw inside Build leaves no entry and the next call tries
            // again.
            try
            {
                Mesh src = smr.sharedMesh;

                // A mesh this class built is already rebound.
                if (Cache.ContainsValue(src)) return;

                // A stored null counts as a hit here, so the mesh is left as it is without
                // rebuilding.
                if (!Cache.TryGetValue(src, out Mesh mesh))
                {
                    mesh = Build(src, smr.bones);
                    Cache[src] = mesh;
                }
                if (mesh != null) smr.sharedMesh = mesh;
            }
            catch (Exception e)
            {
                RibCape.Note("Cape on the arms: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Builds a frame at the neck from the bind poses: up runs from hips to neck, and side runs
        /// from the right shoulder to the left with its up component removed. Later a back axis is
        /// taken as their cross product, flipped toward the mesh's mean. Heights, across and
        /// outward distances are measured from the neck along these axes in body units. Returns
        /// with the mesh untouched unless Neck, Hips and both shoulders are found.
        /// </summary>
        private static void CloseBackSlit(Mesh m, Transform[] bones, float unit)
        {
            Matrix4x4[] bindposes = m.bindposes;
            int neck = Find(bones, "Neck");
            int hips = Find(bones, "Hips");
            int leftShoulder = Find(bones, "LeftShoulder");
            int rightShoulder = Find(bones, "RightShoulder");
            if (neck < 0 || hips < 0 || leftShoulder < 0 || rightShoulder < 0)
            {
                return;
            }

            // The inverse bind pose maps the bone's origin into mesh space, giving the joint's
            // position in the pose the vertices were modelled in.
            Vector3 neckPos = bindposes[neck].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 up = (neckPos - bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero)).normalized;
            Vector3 side = bindposes[leftShoulder].inverse.MultiplyPoint3x4(Vector3.zero)
                           - bindposes[rightShoulder].inverse.MultiplyPoint3x4(Vector3.zero);
            // Removing the up part keeps side perpendicular to up, so across and height readings
            // do not mix.
            side = (side - up * Vector3.Dot(side, up)).normalized;

            // Attribute arrays are kept only when their length equals the vertex count. outWeights
            // is always built, so every appended vertex must add one weight to keep the arrays
            // aligned.
            List<Vector3> verts = new List<Vector3>(m.vertices);
            int count = verts.Count;
            Vector3[] normals = m.normals;
            Vector2[] uvs = m.uv;
            BoneWeight[] weights = m.boneWeights;
            Vector4[] tangents = m.tangents;
            Color[] colors = m.colors;

            // Vertices that round to the same cell share a place.
            float cell = 0.0006f * unit;
            // Example with unit 1: cell is 0.0006, so vertices at x 0.0001 and 0.0002 both round
            // to 0 and share a place. A place's position is taken from placeVertex, the first
            // vertex met in that cell.
            Dictionary<Vector3Int, int> placeOf = new Dictionary<Vector3Int, int>();
            int[] place = new int[count];
            List<int> placeVertex = new List<int>();
            for (int vi = 0; vi < count; vi++)
            {
                Vector3Int key = new Vector3Int(
                    Mathf.RoundToInt(verts[vi].x / cell),
                    Mathf.RoundToInt(verts[vi].y / cell),
                    Mathf.RoundToInt(verts[vi].z / cell));
                if (!placeOf.TryGetValue(key, out int p))
                {
                    p = placeVertex.Count;
                    placeOf[key] = p;
                    placeVertex.Add(vi);
                }
                place[vi] = p;
            }

            // Faces on each edge between places; an edge with a single face lies on a rim.
            int[] tris = m.GetTriangles(0);
            Dictionary<long, HashSet<long>> edgeFaces = new Dictionary<long, HashSet<long>>();
            // Faces are counted by place, not by vertex index, so welded copies of a vertex count
            // as one corner.
            for (int ti = 0; ti + 2 < tris.Length; ti += 3)
            {
                int p0 = place[tris[ti]];
                int p1 = place[tris[ti + 1]];
                int p2 = place[tris[ti + 2]];
                // A triangle with two corners in the same place has collapsed after welding and
                // would give a false rim edge, so it is left out.
                if (p0 == p1 || p1 == p2 || p0 == p2) continue;

                int low = Mathf.Min(p0, Mathf.Min(p1, p2));
                int high = Mathf.Max(p0, Mathf.Max(p1, p2));
                int middle = p0 + p1 + p2 - low - high;
                // The sorted place triple identifies a face whatever its corner order and winding.
                // A triangle drawn twice over the same places, such as a back-facing copy, adds
                // only one entry to each edge's set.
                long face = (low * 2000003L + middle) * 2000003L + high;
                for (int e = 0; e < 3; e++)
                {
                    int pa = place[tris[ti + e]];
                    int pb = place[tris[ti + (e + 1) % 3]];
                    // Packs the sorted place pair into one key, which the next loop splits again
                    // with / and %. This holds while place indices stay below 4000037.
                    long edge = pa < pb ? pa * 4000037L + pb : pb * 4000037L + pa;
                    if (!edgeFaces.TryGetValue(edge, out HashSet<long> faces))
                    {
                        faces = new HashSet<long>();
                        edgeFaces[edge] = faces;
                    }
                    faces.Add(face);
                }
            }

            Dictionary<int, List<int>> rimNeighbours = new Dictionary<int, List<int>>();
            List<int[]> rimEdges = new List<int[]>();
            foreach (KeyValuePair<long, HashSet<long>> pair in edgeFaces)
            {
                // Edges touched by two or more distinct faces are inner edges; only single-face
                // edges are rims.
                if (pair.Value.Count != 1) continue;

                int pa = (int)(pair.Key / 4000037L);
                int pb = (int)(pair.Key % 4000037L);
                rimEdges.Add(new[] { pa, pb });
                if (!rimNeighbours.TryGetValue(pa, out List<int> fromA))
                {
                    fromA = new List<int>();
                    rimNeighbours[pa] = fromA;
                }
                fromA.Add(pb);
                if (!rimNeighbours.TryGetValue(pb, out List<int> fromB))
                {
                    fromB = new List<int>();
                    rimNeighbours[pb] = fromB;
                }
                fromB.Add(pa);
            }

            HashSet<int> visited = new HashSet<int>();
            List<int> newTris = new List<int>();
            int closed = 0;
            StringBuilder openings = new StringBuilder();
            // outVerts is the same list as verts, so vertices appended below sit past count and
            // every loop bounded by count keeps ignoring them.
            List<Vector3> outVerts = verts;
            List<Vector3> outNormals = normals != null && normals.Length == count ? new List<Vector3>(normals) : null;
            List<Vector2> outUvs = uvs != null && uvs.Length == count ? new List<Vector2>(uvs) : null;
            List<BoneWeight> outWeights = new List<BoneWeight>(weights);
            List<Vector4> outTangents = tangents != null && tangents.Length == count ? new List<Vector4>(tangents) : null;
            List<Color> outColors = colors != null && colors.Length == count ? new List<Color>(colors) : null;

            // Each rim loop small enough and close under the neck on the mid-line is closed with a fan
            // to its centre.
            foreach (int start in new List<int>(rimNeighbours.Keys))
            {
                // Each unvisited rim place seeds a depth-first walk that collects its whole
                // connected rim component. Places come out in walk order, not around the loop,
                // which is why the fan below is built from rimEdges rather than from consecutive
                // loop entries.
                if (visited.Contains(start)) continue;

                List<int> loop = new List<int>();
                Stack<int> stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop();
                    if (!visited.Add(p)) continue;
                    loop.Add(p);
                    foreach (int next in rimNeighbours[p])
                    {
                        if (!visited.Contains(next)) stack.Push(next);
                    }
                }

                Vector3 centre = Vector3.zero;
                foreach (int p in loop) centre += verts[placeVertex[p]];
                centre /= loop.Count;

                // Components of 4 to 40 places are considered. Larger ones are noted as openings,
                // and smaller ones are dropped without a note.
                if (loop.Count < 4 || loop.Count > 40)
                {
                    if (loop.Count >= 4) openings.Append(" [" + loop.Count + " places: too many]");
                    continue;
                }

                Vector3 offset = centre - neckPos;
                float height = Vector3.Dot(offset, up) / unit;
                float across = Vector3.Dot(offset, side) / unit;
                float length = 0f;
                foreach (int p in loop) length = Mathf.Max(length, (verts[placeVertex[p]] - centre).magnitude);

                // With unit 1, a loop is closed only if its centre lies within 0.24 to either side
                // of the neck and between 0.03 above and 0.32 below it, with no rim place more
                // than 0.2 from the centre. Any other loop is noted and left open.
                if (Mathf.Abs(across) > 0.24f || height > 0.03f || height < -0.32f || length > 0.2f * unit)
                {
                    openings.Append(" [" + loop.Count + " places, " + (across * 70f).ToString("0") + " cm out, "
                                    + (-height * 70f).ToString("0") + " cm down, "
                                    + (length / unit * 140f).ToString("0") + " cm long: left open]");
                    continue;
                }

                HashSet<int> inLoop = new HashSet<int>(loop);
                // The hub vertex takes normal, UV, weights, tangent and colour from the first
                // place's vertex, so it skins with that corner.
                int hub = outVerts.Count;
                int source = placeVertex[loop[0]];
                outVerts.Add(centre);
                if (outNormals != null) outNormals.Add(normals[source]);
                if (outUvs != null) outUvs.Add(uvs[source]);
                outWeights.Add(weights[source]);
                if (outTangents != null) outTangents.Add(tangents[source]);
                if (outColors != null) outColors.Add(colors[source]);

                // Every rim edge with both ends in this component becomes a triangle to the hub,
                // emitted in both windings so the patch is drawn from either side. For example, a
                // 6-place loop adds 12 triangles.
                foreach (int[] edge in rimEdges)
                {
                    if (inLoop.Contains(edge[0]) && inLoop.Contains(edge[1]))
                    {
                        newTris.Add(hub);
                        newTris.Add(placeVertex[edge[0]]);
                        newTris.Add(placeVertex[edge[1]]);
                        newTris.Add(hub);
                        newTris.Add(placeVertex[edge[1]]);
                        newTris.Add(placeVertex[edge[0]]);
                    }
                }
                closed++;
                RibCape.Note("Cape: " + m.name + ": slit in the back (" + loop.Count + " rim places, "
                             + (-height * 70f).ToString("0") + " cm under the neck joint, "
                             + (length / unit * 70f * 2f).ToString("0") + " cm long) closed.");
            }

            // Triangles on the back that meet at a place without sharing the same corners are sewn together.
            int sewn = 0;
            try
            {
                // Detects a mesh whose second half repeats the first half's positions, and if so
                // scans only the first half. For 2000 vertices, half is 1000 and every 15th vertex
                // is compared, about 67 checks, each within a squared distance of 1e-12.
                int half = count / 2;
                bool doubled = count % 2 == 0 && half > 0;
                for (int vi = 0; doubled && vi < half; vi += Mathf.Max(1, half / 64))
                {
                    if ((verts[vi] - verts[vi + half]).sqrMagnitude > 1e-12f) doubled = false;
                }
                int frontCount = doubled ? half : count;

                Vector3 back = Vector3.Cross(side, up).normalized;
                Vector3 mean = Vector3.zero;
                for (int vi = 0; vi < count; vi++) mean += verts[vi];
                mean /= Mathf.Max(1, count);
                // The back axis is flipped to point toward the mean of the vertices, so it points
                // to the side the cloth lies on whatever the handedness of side and up.
                if (Vector3.Dot(mean - neckPos, back) < 0f) back = -back;

                Dictionary<long, List<int>> splitEdges = new Dictionary<long, List<int>>();
                for (int ti = 0; ti + 2 < tris.Length; ti += 3)
                {
                    // Triangles touching the repeated half are skipped; in a mesh with no repeat,
                    // frontCount is count and all triangles take part.
                    if (tris[ti] >= frontCount || tris[ti + 1] >= frontCount || tris[ti + 2] >= frontCount) continue;

                    for (int e = 0; e < 3; e++)
                    {
                        int va = tris[ti + e];
                        int vb = tris[ti + (e + 1) % 3];
                        int pa = place[va];
                        int pb = place[vb];
                        if (pa == pb) continue;

                        Vector3 offset = (verts[va] + verts[vb]) * 0.5f - neckPos;
                        float height = Vector3.Dot(offset, up) / unit;
                        // Only edges whose midpoint lies in the back region are kept: within 0.24
                        // units to either side, from 0.03 above to 0.34 below the neck, and at
                        // least 0.02 units behind it.
                        if (Mathf.Abs(Vector3.Dot(offset, side)) / unit > 0.24f || height > 0.03f || height < -0.34f
                            || Vector3.Dot(offset, back) < 0.02f * unit)
                        {
                            continue;
                        }

                        // Ordering by place puts va at the lower place in every entry, so the
                        // vertex pairs stored under one key line up end to end.
                        if (pa > pb)
                        {
                            int swapPlace = pa;
                            pa = pb;
                            pb = swapPlace;
                            int swapVertex = va;
                            va = vb;
                            vb = swapVertex;
                        }
                        long key = pa * 4000037L + pb;
                        if (!splitEdges.TryGetValue(key, out List<int> ends))
                        {
                            ends = new List<int>();
                            splitEdges[key] = ends;
                        }
                        // Each triangle adds its own pair, so an edge shared by two triangles
                        // through the same two vertices is stored twice with identical ends.
                        ends.Add(va);
                        ends.Add(vb);
                    }
                }

                foreach (List<int> ends in splitEdges.Values)
                {
                    // Every later pair is compared only with the first pair; identical pairs are
                    // the ordinary shared edge and are skipped.
                    for (int e = 2; e + 1 < ends.Count; e += 2)
                    {
                        int a0 = ends[0];
                        int a1 = ends[1];
                        int b0 = ends[e];
                        int b1 = ends[e + 1];
                        if (a0 == b0 && a1 == b1) continue;

                        // Where the vertex indices differ, the quad a0 a1 b1 b0 between the two
                        // copies of the edge is filled with two triangles, each in both windings.
                        // A side whose ends already coincide is left out, so a split at one end
                        // adds only one triangle pair.
                        if (a0 != b0)
                        {
                            newTris.Add(a0);
                            newTris.Add(a1);
                            newTris.Add(b0);
                            newTris.Add(a0);
                            newTris.Add(b0);
                            newTris.Add(a1);
                        }
                        if (a1 != b1)
                        {
                            newTris.Add(a1);
                            newTris.Add(b1);
                            newTris.Add(b0);
                            newTris.Add(a1);
                            newTris.Add(b0);
                            newTris.Add(b1);
                        }
                        sewn++;
                    }
                }
                if (sewn > 0)
                {
                    RibCape.Note("Cape: " + m.name + ": " + sewn
                                 + " seams on the back, where triangles met without sharing corners, sewn together.");
                }
            }
            catch (Exception ex)
            {
                RibCape.Note("Cape: stitching: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Corners on the back that share a place take the bone weights of the first corner there.
            int matched = 0;
            try
            {
                // Same back axis as for sewing, computed again inside this try block.
                Vector3 back = Vector3.Cross(side, up).normalized;
                Vector3 mean = Vector3.zero;
                for (int vi = 0; vi < count; vi++) mean += verts[vi];
                mean /= Mathf.Max(1, count);
                if (Vector3.Dot(mean - neckPos, back) < 0f) back = -back;

                // Every vertex that is not the first in its place and lies in the back region is
                // compared with that first vertex. Only vertices below count take part, so hubs
                // added above keep their copied weights.
                for (int vi = 0; vi < count; vi++)
                {
                    int first = placeVertex[place[vi]];
                    if (first == vi) continue;

                    Vector3 offset = verts[vi] - neckPos;
                    float height = Vector3.Dot(offset, up) / unit;
                    if (Mathf.Abs(Vector3.Dot(offset, side)) / unit > 0.24f || height > 0.03f || height < -0.34f
                        || Vector3.Dot(offset, back) < 0.02f * unit)
                    {
                        continue;
                    }

                    BoneWeight own = outWeights[vi];
                    BoneWeight shared = outWeights[first];
                    // Only the first two bone slots are compared, with a 0.01 tolerance on the
                    // weights. On a mismatch the whole BoneWeight is copied, so the coincident
                    // corners are skinned alike and move together. The negated comparisons also
                    // count NaN weights as a mismatch.
                    if (own.boneIndex0 != shared.boneIndex0 || own.boneIndex1 != shared.boneIndex1
                        || !(Mathf.Abs(own.weight0 - shared.weight0) < 0.01f)
                        || !(Mathf.Abs(own.weight1 - shared.weight1) < 0.01f))
                    {
                        outWeights[vi] = shared;
                        matched++;
                    }
                }
                RibCape.Note("Cape: " + m.name + ": " + matched
                             + " corners on the back given the bone weights of the corner they share a place with.");
            }
            catch (Exception ex)
            {
                RibCape.Note("Cape: weights: " + ex.GetType().Name + ": " + ex.Message);
            }

            // A 7 x 7 grid laid just inside the cloak on the back.
            int backing = 0;
            try
            {
                // The whole backing step runs only when Dev.Get for "bfcape.backing" returns more
                // than zero.
                if (Dev.Get("bfcape.backing", 1f) > 0f)
                {
                    Vector3 back = Vector3.Cross(side, up).normalized;
                    Vector3 mean = Vector3.zero;
                    for (int vi = 0; vi < count; vi++) mean += verts[vi];
                    mean /= Mathf.Max(1, count);
                    if (Vector3.Dot(mean - neckPos, back) < 0f) back = -back;

                    int[,] grid = new int[7, 7];
                    // deepest is the vertex near the mid-line (within 0.05 to either side),
                    // between 0.27 and 0.36 below the neck, that sits farthest behind it. All
                    // backing vertices take their UV and tangent from it, and when no such vertex
                    // exists no grid is made.
                    int deepest = -1;
                    float deepestOut = float.MinValue;
                    for (int vi = 0; vi < count; vi++)
                    {
                        Vector3 offset = verts[vi] - neckPos;
                        float height = Vector3.Dot(offset, up) / unit;
                        float across = Vector3.Dot(offset, side) / unit;
                        float outward = Vector3.Dot(offset, back) / unit;
                        if (Mathf.Abs(across) < 0.05f && height < -0.27f && height > -0.36f && outward > deepestOut)
                        {
                            deepestOut = outward;
                            deepest = vi;
                        }
                    }

                    for (int col = 0; col < 7 && deepest >= 0; col++)
                    {
                        for (int row = 0; row < 7; row++)
                        {
                            // Columns run evenly from -0.13 to 0.13 across, and rows from 0.24 to
                            // 0.02 below the neck. For example, col 3 gives across 0 and row 6
                            // gives height -0.02.
                            float across = Mathf.Lerp(-0.13f, 0.13f, col / 6f);
                            float height = Mathf.Lerp(-0.24f, -0.02f, row / 6f);
                            int nearest = -1;
                            float nearestOut = float.MaxValue;
                            // Among the vertices within 0.03 of this grid point in both across and
                            // height, and at least 0.02 behind the neck, the one closest to the
                            // body along back is chosen.
                            for (int vi = 0; vi < count; vi++)
                            {
                                Vector3 offset = verts[vi] - neckPos;
                                float outward = Vector3.Dot(offset, back) / unit;
                                if (outward < 0.02f
                                    || Mathf.Abs(Vector3.Dot(offset, side) / unit - across) > 0.03f
                                    || Mathf.Abs(Vector3.Dot(offset, up) / unit - height) > 0.03f
                                    || !(outward < nearestOut))
                                {
                                    continue;
                                }
                                nearestOut = outward;
                                nearest = vi;
                            }

                            // A grid point with no cloak vertex near it stays -1, and every square
                            // touching it is skipped.
                            grid[col, row] = -1;
                            if (nearest >= 0)
                            {
                                grid[col, row] = outVerts.Count;
                                // The new vertex sits at the grid point, 0.008 units closer to the
                                // body than that cloak vertex, with its normal along back. Its
                                // weights and colour are copied from that vertex, so it follows
                                // the nearby cloth.
                                outVerts.Add(neckPos + side * (across * unit) + up * (height * unit)
                                             + back * ((nearestOut - 0.008f) * unit));
                                if (outNormals != null) outNormals.Add(back);
                                if (outUvs != null) outUvs.Add(uvs[deepest]);
                                outWeights.Add(outWeights[nearest]);
                                if (outTangents != null) outTangents.Add(tangents[deepest]);
                                if (outColors != null) outColors.Add(colors[nearest]);
                            }
                        }
                    }

                    for (int col = 0; col + 1 < 7 && deepest >= 0; col++)
                    {
                        for (int row = 0; row + 1 < 7; row++)
                        {
                            int c00 = grid[col, row];
                            int c10 = grid[col + 1, row];
                            int c01 = grid[col, row + 1];
                            int c11 = grid[col + 1, row + 1];
                            // A square with all four corners present becomes two triangles, each
                            // in both windings, adding 12 indices; a full grid gives 36 squares.
                            if (c00 >= 0 && c10 >= 0 && c01 >= 0 && c11 >= 0)
                            {
                                newTris.Add(c00);
                                newTris.Add(c10);
                                newTris.Add(c01);
                                newTris.Add(c00);
                                newTris.Add(c01);
                                newTris.Add(c10);
                                newTris.Add(c10);
                                newTris.Add(c11);
                                newTris.Add(c01);
                                newTris.Add(c10);
                                newTris.Add(c01);
                                newTris.Add(c11);
                                backing++;
                            }
                        }
                    }
                    RibCape.Note("Cape: " + m.name + ": backing of " + backing
                                 + " squares laid under the cloak below the mantle's point.");
                }
            }
            catch (Exception ex)
            {
                RibCape.Note("Cape: backing: " + ex.GetType().Name + ": " + ex.Message);
            }

            if (openings.Length > 0)
            {
                RibCape.Note("Cape: " + m.name + ": other openings:" + openings);
            }
            // When no step changed anything, the method returns before any write, and the mesh
            // keeps the weights Build gave it. Vertices appended for a backing with no complete
            // square are then dropped along with the lists.
            if (closed == 0 && sewn == 0 && matched == 0 && backing == 0)
            {
                RibCape.Note("Cape: " + m.name + ": no open slit found in the middle of the back.");
                return;
            }

            // Only submesh 0 is read and rewritten; the new triangles are appended after the
            // originals.
            List<int> allTris = new List<int>(tris);
            allTris.AddRange(newTris);
            // Vertices are set before the triangles so that the new indices, which point past the
            // old vertex count, are in range when SetTriangles checks them. boneWeights gets one
            // entry per vertex from outWeights.
            m.SetVertices(outVerts);
            if (outNormals != null) m.SetNormals(outNormals);
            if (outUvs != null) m.SetUVs(0, outUvs);
            if (outTangents != null) m.SetTangents(outTangents);
            if (outColors != null) m.SetColors(outColors);
            m.boneWeights = outWeights.ToArray();
            m.SetTriangles(allTris, 0);
        }

        /// <summary>
        /// Clamps t to 0..1 and returns 3t² − 2t³: 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope
        /// at both ends, so ramps built from it start and stop smoothly.
        /// </summary>
        internal static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Returns null when the bone array and bind poses differ in length, when weights are
        /// missing or misaligned, when Hips or Neck is absent, or when no vertex gained arm weight;
        /// Apply then keeps the source mesh. Weights are only raised, never lowered, one side at a
        /// time. The copy then goes through CloseBackSlit.
        /// </summary>
        private static Mesh Build(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bindposes = src.bindposes;
            BoneWeight[] weights = src.boneWeights;
            Vector3[] verts = src.vertices;
            int count = verts.Length;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            if (bindposes == null || bindposes.Length != bones.Length || weights == null || weights.Length != count
                || hips < 0 || neck < 0)
            {
                return null;
            }

            // Body scale, from the hips-to-neck length of the reference body.
            float unit = (bindposes[neck].inverse.MultiplyPoint3x4(Vector3.zero)
                          - bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            int moved = 0;
            int[] slotBone = new int[5];
            float[] slotWeight = new float[5];

            foreach (string sideName in new[] { "Left", "Right" })
            {
                int arm = Find(bones, sideName + "Arm");
                int foreArm = Find(bones, sideName + "ForeArm");
                if (arm < 0 || foreArm < 0) continue;

                Vector3 shoulder = bindposes[arm].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 upperArm = bindposes[foreArm].inverse.MultiplyPoint3x4(Vector3.zero) - shoulder;
                Vector3 neckPos = bindposes[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 up = (neckPos - bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero)).normalized;
                Vector3 outward = shoulder - neckPos;
                outward = (outward - up * Vector3.Dot(outward, up)).normalized;
                // back is perpendicular to up and to the shoulder's outward direction. The check
                // below flips it toward the vertices' mean, so both sides agree on which way is
                // behind.
                Vector3 back = Vector3.Cross(up, outward).normalized;

                Vector3 mean = Vector3.zero;
                for (int vi = 0; vi < count; vi++) mean += verts[vi];
                mean /= Mathf.Max(1, count);
                if (Vector3.Dot(mean - neckPos, back) < 0f) back = -back;

                // behind scales the fade below; at 0 the fade for cloth behind the shoulder is
                // off.
                float behind = Dev.Get("bfcape.behind", 1f);
                float inner = 0.11f * unit;
                float outer = 0.23f * unit;

                for (int vi = 0; vi < count; vi++)
                {
                    // along is the vertex projected onto the shoulder-to-forearm segment, clamped
                    // to 0..1, and dist is its distance to that segment. A zero-length upper arm
                    // makes distances measured from the shoulder only.
                    float along = upperArm.sqrMagnitude > 1e-09f
                        ? Mathf.Clamp01(Vector3.Dot(verts[vi] - shoulder, upperArm) / upperArm.sqrMagnitude)
                        : 0f;
                    float dist = (verts[vi] - (shoulder + upperArm * along)).magnitude;
                    if (dist >= outer) continue;

                    // Worked example with unit 1: dist 0.17 gives t 0.5 and a falloff of 0.5, and
                    // along 0.15 gives a factor of 0.925, so armWeight is about 0.46. Anything
                    // within 0.11 of the segment starts from full weight, scaled down to 0.85 at
                    // the shoulder end.
                    float t = Mathf.Clamp01((dist - inner) / (outer - inner));
                    float armWeight = (1f - t * t * (3f - 2f * t)) * Mathf.Lerp(0.85f, 1f, Mathf.Clamp01(along / 0.3f));

                    // Less of the arm for the cloth that hangs behind and below the shoulder.
                    if (behind > 0f && dist > 1e-06f)
                    {
                        Vector3 dir = (verts[vi] - (shoulder + upperArm * along)) / dist;
                        float backness = Vector3.Dot(dir, back);
                        float upness = Vector3.Dot(dir, up);
                        // fade nears 1 only for cloth that points behind (back component above
                        // 0.7), not upward (up component below 0.15), and lies past 30% of the
                        // upper arm. Each factor ramps smoothly to 0 at 0.35, 0.45 and 0.1
                        // respectively.
                        float fade = Smooth((backness - 0.35f) / 0.35f) * Smooth((0.45f - upness) / 0.3f)
                                     * Smooth((along - 0.1f) / 0.2f);
                        armWeight *= 1f - behind * fade;
                    }
                    if (armWeight <= 0.01f) continue;

                    BoneWeight bw = weights[vi];
                    float existing = (bw.boneIndex0 == arm ? bw.weight0 : 0f) + (bw.boneIndex1 == arm ? bw.weight1 : 0f)
                                     + (bw.boneIndex2 == arm ? bw.weight2 : 0f) + (bw.boneIndex3 == arm ? bw.weight3 : 0f);
                    // Weight already on this arm bone that is at least as large is kept as it is.
                    if (existing >= armWeight) continue;

                    // The other bones are scaled so they share 1 − armWeight; for example,
                    // existing 0 and armWeight 0.4 scale them by 0.6. The arm's own slots are
                    // zeroed, and the arm enters once, in slot 4, with its new weight.
                    float rescale = (1f - armWeight) / Mathf.Max(1e-05f, 1f - existing);
                    slotBone[0] = bw.boneIndex0;
                    slotWeight[0] = bw.boneIndex0 == arm ? 0f : bw.weight0 * rescale;
                    slotBone[1] = bw.boneIndex1;
                    slotWeight[1] = bw.boneIndex1 == arm ? 0f : bw.weight1 * rescale;
                    slotBone[2] = bw.boneIndex2;
                    slotWeight[2] = bw.boneIndex2 == arm ? 0f : bw.weight2 * rescale;
                    slotBone[3] = bw.boneIndex3;
                    slotWeight[3] = bw.boneIndex3 == arm ? 0f : bw.weight3 * rescale;
                    slotBone[4] = arm;
                    slotWeight[4] = armWeight;

                    // Keep the four heaviest.
                    for (int s = 0; s < 4; s++)
                    {
                        // A partial selection sort moves the four heaviest of the five slots to
                        // the front. The lightest is dropped, and the rest are renormalised to sum
                        // to 1.
                        int best = s;
                        for (int o = s + 1; o < 5; o++)
                        {
                            if (slotWeight[o] > slotWeight[best]) best = o;
                        }
                        if (best != s)
                        {
                            int swapBone = slotBone[s];
                            slotBone[s] = slotBone[best];
                            slotBone[best] = swapBone;
                            float swapWeight = slotWeight[s];
                            slotWeight[s] = slotWeight[best];
                            slotWeight[best] = swapWeight;
                        }
                    }

                    float total = slotWeight[0] + slotWeight[1] + slotWeight[2] + slotWeight[3];
                    // A vertex whose remaining weights are all near zero is left unchanged.
                    if (total < 1e-06f) continue;

                    bw.boneIndex0 = slotBone[0];
                    bw.weight0 = slotWeight[0] / total;
                    bw.boneIndex1 = slotBone[1];
                    bw.weight1 = slotWeight[1] / total;
                    bw.boneIndex2 = slotBone[2];
                    bw.weight2 = slotWeight[2] / total;
                    bw.boneIndex3 = slotBone[3];
                    bw.weight3 = slotWeight[3] / total;
                    weights[vi] = bw;
                    // moved counts per side, so a vertex raised for both arms counts twice.
                    moved++;
                }
            }

            if (moved == 0)
            {
                RibCape.Note("Cape on the arms: " + src.name + ": nothing lies on the arms.");
                return null;
            }

            // Instantiate adds a clone suffix to the name, so the name is set back; this keeps the
            // name check in Apply and the notes matching the source.
            Mesh mesh = Object.Instantiate(src);
            mesh.name = src.name;
            mesh.boneWeights = weights;
            try
            {
                // A failure in the back steps is noted, and the arm-rebound copy is still
                // returned.
                CloseBackSlit(mesh, bones, unit);
            }
            catch (Exception e)
            {
                RibCape.Note("Cape: back slit: " + e.GetType().Name + ": " + e.Message);
            }
            RibCape.Note("Cape on the arms: " + src.name + ": " + moved + " of " + count
                         + " vertices over the shoulders and upper arms now move with the arm.");
            return mesh;
        }
    }
}
