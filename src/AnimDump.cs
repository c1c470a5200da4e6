/*
 * Watches for a trigger file and, when it appears, runs a coroutine that dresses the local player
 * in each outfit listed in it and writes binary dumps of the body skeleton and skinned meshes.
 * Poll starts Run once per trigger, and the static _running flag blocks a second run until Run
 * clears it at the end. Run calls DumpMeshes for every outfit row, calls DumpClips once after the
 * first row, and can then record live poses. All three use BodyBones for the bone list and
 * reference space, and Frame for the 12-float-per-bone pose encoding. Messages collect in one log
 * list, which is written out before a completion marker.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ArmorSet;

// Animation dump. For each outfit row in the trigger file it writes the
// skeleton and the skin of every enabled skinned renderer. For the first row
// it also writes per-frame bone matrices for every clip on the body's
// animator. A "live" row asks for a timed recording of the player's own
// poses. Output goes to C:\PeltaLixArmor\debug\animdump\.
internal static class AnimDump
{
    private const string Root = @"C:\PeltaLixArmor\debug";
    /// <summary>
    /// Set when a run starts and cleared only at the end of Run, so Poll ignores the trigger while
    /// a dump is in progress.
    /// </summary>
    private static bool _running;

    public static void Poll(MonoBehaviour host)
    {
        if (_running || host == null) return;
        // If a file operation throws, _running stays false, so a later Poll can try again.
        try
        {
            string trigger = Path.Combine(Root, "agent", "animdump.trigger");
            if (!File.Exists(trigger) || Player.m_localPlayer == null || ObjectDB.instance == null) return;
            string spec = File.ReadAllText(trigger);
            // The trigger is deleted before the coroutine starts, so one trigger file starts one
            // run even though Poll keeps being called.
            File.Delete(trigger);
            _running = true;
            host.StartCoroutine(Run(spec));
        }
        catch (Exception) { _running = false; }
    }

    private static void Msg(string s)
    {
        // Any failure in showing the message is swallowed, so a missing HUD never interrupts a
        // dump.
        try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, s, 0, null, false, true); }
        catch (Exception) { }
    }

    private static Transform[] BodyBones(Player player, out Transform space)
    {
        space = null;
        SkinnedMeshRenderer body = null;
        // Inactive renderers are included in the search. The first renderer named "body" supplies
        // the bone list that every dump indexes into.
        foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != null && smr.name == "body") { body = smr; break; }
        if (body == null) throw new Exception("no body renderer");
        // The Animator type is resolved by name through reflection. If the type or an animator
        // component is missing, the player's own transform becomes the reference space for all
        // matrices.
        Type animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
        Component animator = animatorType != null ? player.GetComponentInChildren(animatorType) : null;
        space = animator != null ? animator.transform : player.transform;
        return body.bones;
    }

    /// <summary>
    /// Returns the top three rows of each bone's matrix in the reference space, row by row, as 12
    /// floats per bone, leaving out the bottom row. A missing bone gives identity rows. For 60
    /// bones the array holds 720 floats, and bone 2 starts at index 24.
    /// </summary>
    private static float[] Frame(Transform[] bones, Transform space)
    {
        Matrix4x4 worldToSpace = space.worldToLocalMatrix;
        var f = new float[bones.Length * 12];
        for (int b = 0; b < bones.Length; b++)
        {
            Matrix4x4 m = bones[b] != null ? worldToSpace * bones[b].localToWorldMatrix : Matrix4x4.identity;
            int o = b * 12;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++) f[o + r * 4 + c] = m[r, c];
        }
        return f;
    }

    /// <summary>
    /// Layout: magic int, bone count, bone names as length-prefixed strings (empty for missing
    /// bones), frame count, then for each frame a label string and bones.Length × 12 floats. Frames
    /// carry no float count of their own, so a reader must take their size from the bone count.
    /// </summary>
    private static void WriteFrames(string path, Transform[] bones, List<KeyValuePair<string, float[]>> frames)
    {
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            bw.Write(0x524D4641); // "AFMR"
            bw.Write(bones.Length);
            foreach (Transform t in bones) bw.Write(t != null ? t.name : "");
            bw.Write(frames.Count);
            foreach (var kv in frames)
            {
                bw.Write(kv.Key);
                foreach (float v in kv.Value) bw.Write(v);
            }
        }
    }

    // Every clip on the body's animator, sampled evenly. A clip that throws
    // while sampling stops at that frame. Bone transforms, the animator's
    // transform and its enabled state are restored.
    private static void DumpClips(Player player, string path, List<string> log)
    {
        Transform space;
        Transform[] bones = BodyBones(player, out space);

        Type animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
        Type clipType = Type.GetType("UnityEngine.AnimationClip, UnityEngine.AnimationModule");
        if (animatorType == null || clipType == null) { log.Add("clips: animation types not found"); return; }
        Component animator = player.GetComponentInChildren(animatorType);
        if (animator == null) { log.Add("clips: no animator"); return; }
        object controller = animatorType.GetProperty("runtimeAnimatorController").GetValue(animator, null);
        if (controller == null) { log.Add("clips: no controller"); return; }
        Array clips = controller.GetType().GetProperty("animationClips").GetValue(controller, null) as Array;
        if (clips == null) { log.Add("clips: none"); return; }

        PropertyInfo enabled = animatorType.GetProperty("enabled");
        MethodInfo sample = clipType.GetMethod("SampleAnimation", new[] { typeof(GameObject), typeof(float) });
        PropertyInfo lengthProp = clipType.GetProperty("length");
        GameObject go = animator.gameObject;
        Transform goTransform = go.transform;
        Vector3 savedPos = goTransform.localPosition;
        Quaternion savedRot = goTransform.localRotation;
        var saved = bones.Select(b => b != null ? new KeyValuePair<Vector3, Quaternion>(b.localPosition, b.localRotation)
                                                : new KeyValuePair<Vector3, Quaternion>()).ToArray();

        var frames = new List<KeyValuePair<string, float[]>>();
        var seen = new HashSet<string>();
        bool wasEnabled = (bool)enabled.GetValue(animator, null);
        // The animator is switched off during sampling. The finally block restores its earlier
        // enabled state, along with the saved bone and root transforms.
        enabled.SetValue(animator, false, null);
        try
        {
            foreach (object clip in clips)
            {
                UnityEngine.Object uo = clip as UnityEngine.Object;
                // Clips are keyed by name, so a clip listed more than once is sampled only once.
                // seen.Count reports distinct names, including clips that failed on their first
                // sample.
                if (uo == null || !seen.Add(uo.name)) continue;
                float length = (float)lengthProp.GetValue(clip, null);
                // Roughly ten samples per second, held between 4 and 30. A 1.25 s clip gives
                // ceil(12.5) = 13 samples, a 0.2 s clip is raised to 4, and a 5 s clip is capped
                // at 30.
                int n = Mathf.Clamp(Mathf.CeilToInt(length * 10f), 4, 30);
                for (int s = 0; s < n; s++)
                {
                    // Dividing by n - 1 puts the first sample at 0 and the last exactly at the
                    // clip length. With 13 samples of a 1.25 s clip the step is about 0.104 s.
                    float t = length * s / Mathf.Max(1, n - 1);
                    try
                    {
                        sample.Invoke(clip, new object[] { go, t });
                        // Sampling can move the animator's own object, which is the reference
                        // space, so it is put back before the pose is read.
                        goTransform.localPosition = savedPos;
                        goTransform.localRotation = savedRot;
                        // The label is the clip name followed by the sample time with three
                        // decimals in invariant culture, such as " 0.104" after the name.
                        frames.Add(new KeyValuePair<string, float[]>(
                            uo.name + " " + t.ToString("0.000", CultureInfo.InvariantCulture), Frame(bones, space)));
                    }
                    catch (Exception e) { log.Add("clip " + uo.name + ": " + e.Message); break; }
                }
            }
        }
        finally
        {
            for (int b = 0; b < bones.Length; b++)
                if (bones[b] != null) { bones[b].localPosition = saved[b].Key; bones[b].localRotation = saved[b].Value; }
            goTransform.localPosition = savedPos;
            goTransform.localRotation = savedRot;
            enabled.SetValue(animator, wasEnabled, null);
        }

        WriteFrames(path, bones, frames);
        log.Add("clips: " + seen.Count + " clips, " + frames.Count + " frames");
    }

    // Every enabled skinned renderer: its bones relative to the nearest body
    // bone, its mesh data, its transform and its baked vertices, followed by
    // the body's current pose.
    private static void DumpMeshes(Player player, string path, List<string> log)
    {
        Transform space;
        Transform[] bones = BodyBones(player, out space);
        // Maps each body bone to its index. A transform listed twice keeps its first index.
        var index = new Dictionary<Transform, int>();
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] != null && !index.ContainsKey(bones[i])) index[bones[i]] = i;

        // Only renderers that are active in the hierarchy, enabled and carrying a mesh are dumped,
        // so the file reflects what the current outfit shows.
        List<SkinnedMeshRenderer> pieces = player.GetComponentsInChildren<SkinnedMeshRenderer>(false)
            .Where(r => r != null && r.enabled && r.sharedMesh != null).ToList();

        using (var bw = new BinaryWriter(File.Create(path)))
        {
            bw.Write(0x48534D41); // "AMSH"
            bw.Write(bones.Length);
            foreach (Transform t in bones) bw.Write(t != null ? t.name : "");
            bw.Write(pieces.Count);

            Matrix4x4 worldToSpace = space.worldToLocalMatrix;
            foreach (SkinnedMeshRenderer pr in pieces)
            {
                Mesh mesh = pr.sharedMesh;
                bw.Write(pr.name);
                bw.Write(mesh.name);
                bool readable = mesh.isReadable;
                bw.Write(readable);

                Transform[] pbones = pr.bones;
                bw.Write(pbones.Length);
                foreach (Transform pb in pbones)
                {
                    // For each piece bone, walks up from the bone itself to the first transform in
                    // the body list. A bone that is itself a body bone gets its own index and an
                    // identity relative matrix.
                    int parent = -1;
                    Transform t = pb;
                    while (t != null && !index.TryGetValue(t, out parent)) t = t.parent;
                    // TryGetValue sets parent to 0 on a miss, so it is reset to -1 when the walk
                    // passes the top of the hierarchy. The matrix for that bone is then identity.
                    if (t == null) parent = -1;
                    bw.Write(parent);
                    bw.Write(pb != null ? pb.name : "");
                    Matrix4x4 m = pb != null && t != null ? t.worldToLocalMatrix * pb.localToWorldMatrix : Matrix4x4.identity;
                    for (int r = 0; r < 3; r++) for (int c = 0; c < 4; c++) bw.Write(m[r, c]);
                }

                // An unreadable mesh still gets its names, flag and bone block written, and
                // nothing more. A reader must stop reading that piece when the flag is false.
                if (!readable)
                {
                    log.Add(pr.name + ": mesh not readable");
                    continue;
                }
                Vector3[] verts = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] binds = mesh.bindposes;
                Vector2[] uv = mesh.uv;
                Color[] col = mesh.colors;

                bw.Write(verts.Length);
                foreach (Vector3 v in verts) { bw.Write(v.x); bw.Write(v.y); bw.Write(v.z); }
                // Weights, UVs and colours are each written only when present with one entry per
                // vertex, behind a bool flag that the reader checks first.
                bool hasW = weights != null && weights.Length == verts.Length;
                bw.Write(hasW);
                if (hasW) foreach (BoneWeight w in weights)
                {
                    bw.Write(w.boneIndex0); bw.Write(w.boneIndex1); bw.Write(w.boneIndex2); bw.Write(w.boneIndex3);
                    bw.Write(w.weight0); bw.Write(w.weight1); bw.Write(w.weight2); bw.Write(w.weight3);
                }
                bw.Write(binds.Length);
                // Bind poses are written as full 4×4 matrices of 16 floats each, unlike the
                // 12-float rows used elsewhere.
                foreach (Matrix4x4 bp in binds)
                    for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) bw.Write(bp[r, c]);
                bool hasUV = uv != null && uv.Length == verts.Length;
                bw.Write(hasUV);
                if (hasUV) foreach (Vector2 v in uv) { bw.Write(v.x); bw.Write(v.y); }
                bool hasC = col != null && col.Length == verts.Length;
                bw.Write(hasC);
                if (hasC) foreach (Color c in col) { bw.Write(c.r); bw.Write(c.g); bw.Write(c.b); bw.Write(c.a); }
                bw.Write(mesh.subMeshCount);
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    int[] tris = mesh.GetTriangles(s);
                    bw.Write(tris.Length);
                    foreach (int v in tris) bw.Write(v);
                }

                // The renderer's own transform in the reference space, top three rows.
                Matrix4x4 mr = worldToSpace * pr.transform.localToWorldMatrix;
                for (int r = 0; r < 3; r++) for (int c = 0; c < 4; c++) bw.Write(mr[r, c]);

                Mesh baked = new Mesh();
                // Baking captures the vertices as the current pose deforms them, in the renderer's
                // local space with scale applied. m3 moves them into the reference space so they
                // line up with the bone matrices.
                pr.BakeMesh(baked, true);
                Vector3[] rest = baked.vertices;
                Matrix4x4 m3 = worldToSpace * pr.transform.localToWorldMatrix;
                bw.Write(rest.Length);
                foreach (Vector3 v in rest)
                {
                    Vector3 p = m3.MultiplyPoint3x4(v);
                    bw.Write(p.x); bw.Write(p.y); bw.Write(p.z);
                }
                // The temporary mesh is destroyed so repeated dumps do not pile up mesh objects.
                UnityEngine.Object.Destroy(baked);
                log.Add(Path.GetFileName(path) + ": " + pr.name + " (" + mesh.name + ") "
                    + verts.Length + " vertices, " + pbones.Length + " bones");
            }

            // After all pieces comes the body's current pose as one Frame with no label or count.
            // Its size follows from the bone count in the header.
            foreach (float v in Frame(bones, space)) bw.Write(v);
        }
    }

    private static IEnumerator Run(string spec)
    {
        string outDir = Path.Combine(Root, "animdump");
        Directory.CreateDirectory(outDir);
        var log = new List<string>();
        Player player = Player.m_localPlayer;
        Inventory inv = player.GetInventory();
        // The outfit worn at the start is remembered so it can be put back after all rows.
        List<ItemDrop.ItemData> originalFit = inv.GetAllItems().Where(i => i.m_equipped).ToList();
        float liveSeconds = 0f;

        // Rows split on line breaks, and tokens split on spaces or commas. The first token names
        // the outfit and appears in file names and messages. The remaining tokens are item prefab
        // names.
        string[] rows = spec.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        Msg("Armor dump: starting, please wait");
        yield return new WaitForSeconds(2f);

        bool clipsDumped = false;
        foreach (string row in rows)
        {
            string[] parts = row.Trim().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "live")
            {
                // Sets the live recording length. A later live row overrides an earlier one, and
                // an unparsable number sets it to 0, which skips recording.
                if (parts.Length > 1) float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out liveSeconds);
                continue;
            }
            // A row with a label but no items is skipped.
            if (parts.Length < 2) continue;
            try
            {
                // Everything worn is taken off first, so only the row's items end up on the body.
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x => x.m_equipped).ToList()) player.UnequipItem(i, false);
                foreach (string id in parts.Skip(1))
                {
                    ItemDrop.ItemData data = inv.GetAllItems()
                        .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                    // An item not yet carried is created from ObjectDB into the inventory, then
                    // looked up again by drop prefab name.
                    if (data == null)
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                        if (prefab == null) { log.Add(id + ": no such item"); continue; }
                        inv.AddItem(prefab, 1);
                        data = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                    }
                    if (data != null) log.Add(id + ": equipped " + player.EquipItem(data, false));
                }
            }
            catch (Exception e) { log.Add(parts[0] + " dress: " + e.Message); }

            Msg("Armor dump: " + parts[0]);
            // The wait spans many frames, giving the new outfit time to appear before its meshes
            // are read.
            yield return new WaitForSeconds(5f);

            try { DumpMeshes(player, Path.Combine(outDir, "mesh_" + parts[0] + ".bin"), log); }
            catch (Exception e) { log.Add(parts[0] + " mesh dump: " + e.ToString()); }
            // Clips are dumped only once, wearing whatever the first dressed row put on.
            if (!clipsDumped)
            {
                clipsDumped = true;
                try { DumpClips(player, Path.Combine(outDir, "clips.bin"), log); }
                catch (Exception e) { log.Add("clips: " + e.ToString()); }
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
        }

        try
        {
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x => x.m_equipped).ToList()) player.UnequipItem(i, false);
            // Only original items still in the inventory are re-equipped. Items added for the dump
            // stay in the inventory.
            foreach (ItemDrop.ItemData i in originalFit) if (inv.ContainsItem(i)) player.EquipItem(i, false);
        }
        catch (Exception e) { log.Add("re-dress: " + e.Message); }

        // Live pass: the body's pose is sampled 15 times a second for the
        // requested number of seconds while the player moves around.
        if (liveSeconds > 0f)
        {
            var live = new List<KeyValuePair<string, float[]>>();
            Transform[] bones = null;
            Transform space = null;
            try { bones = BodyBones(player, out space); }
            catch (Exception e) { log.Add("live bones: " + e.Message); }
            if (bones != null)
            {
                float liveStart = Time.time;
                float nextFrame = 0f;
                int shown = -1;
                // Recording stops when the time is up or the local player changes.
                while (Time.time - liveStart < liveSeconds && Player.m_localPlayer == player)
                {
                    float elapsed = Time.time - liveStart;
                    // The countdown message is shown again only when the whole number of seconds
                    // left changes.
                    int left = (int)(liveSeconds - elapsed);
                    if (left != shown)
                    {
                        shown = left;
                        Msg("Armor dump: recording " + left + " s - crouch-walk, block, run, look around");
                    }
                    if (elapsed >= nextFrame)
                    {
                        // The next sample is scheduled from the current elapsed time, so samples
                        // are at least 1/15 s apart. Slower frame rates yield fewer frames.
                        nextFrame = elapsed + 1f / 15f;
                        try { live.Add(new KeyValuePair<string, float[]>(
                            "live " + elapsed.ToString("0.000", CultureInfo.InvariantCulture), Frame(bones, space))); }
                        catch (Exception) { }
                    }
                    yield return new WaitForEndOfFrame();
                }
                try
                {
                    WriteFrames(Path.Combine(outDir, "live.bin"), bones, live);
                    log.Add("live: " + live.Count + " frames");
                }
                catch (Exception e) { log.Add("live write: " + e.ToString()); }
            }
        }

        try
        {
            File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
            // done.txt is written after the log, so its presence marks a finished run.
            File.WriteAllText(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("s"));
        }
        catch (Exception) { }
        Msg("Armor dump: done");
        // Clearing the flag lets the next trigger file start a new run.
        _running = false;
    }
}
