/*
 * Harmony postfixes on VisEquipment's AttachArmor and AttachItem fit every SkinnedMeshRenderer of
 * the attached objects to the player's body renderer, which they read from the private m_bodyModel
 * field. For armor, each renderer goes through a fixed order of stages: bone remap, fit stages,
 * control-file material overrides, then cloth setup. A Stopwatch marks the end of each stage so
 * that slow pieces can be logged. Renderers whose mesh FreshLegs.Is accepts skip the reskin, knee,
 * crouch, cap-ring and normal stages. The armor postfix also reports the item hash to
 * EquipWarm.Note, which is how EquipWarm learns that a piece has been fitted.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ArmorSet
{
    // Per-piece fitting for every attached armor piece: bone remap, mesh fits,
    // per-set material overrides and cloth setup, with timing of the slow stages.
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    static class AttachArmorPatch
    {
        /// <summary>
        /// Meshes already given to WindFix, keyed by the shared Mesh, so a legs mesh used by
        /// several renderers or attached again later gets WindFix only once per process.
        /// </summary>
        private static readonly HashSet<Mesh> WindLegs = new HashSet<Mesh>();

        /// <summary>
        /// Runs after AttachArmor on its returned objects; an empty result or a missing body model
        /// returns with nothing changed and nothing noted.
        /// </summary>
        static void Postfix(VisEquipment __instance, List<GameObject> __result, int itemHash)
        {
            if (__result == null || __result.Count == 0) return;
            SkinnedMeshRenderer playerBody = Traverse
                .Create(__instance)
                .Field("m_bodyModel")
                .GetValue<SkinnedMeshRenderer>();
            if (playerBody == null) return;

            foreach (GameObject obj in __result)
            {
                if (obj == null) continue;
                SkinnedMeshRenderer[] smrs =
                    obj.GetComponentsInChildren<SkinnedMeshRenderer>(true);

                foreach (SkinnedMeshRenderer smr in smrs)
                {
                    Stopwatch timer = Stopwatch.StartNew();
                    long stage = 0;
                    StringBuilder detail = new StringBuilder();
                    // The hash is noted before any stage runs, so a piece counts as warmed even
                    // when a later stage throws.
                    EquipWarm.Note(itemHash);
                    // The remap comes first, so every later stage works on the renderer as bound
                    // to the player's body.
                    ArmorBoneRemap.Apply(smr, playerBody);
                    KneeCap.Apply(smr);
                    RopeSwing.Apply(smr);
                    // A stage's time is only recorded when it took 3 ms or more; stage holds the
                    // mark where the previous stage ended. Example: the remap, KneeCap and
                    // RopeSwing together end at 5 ms from stage 0, which appends " ArmorBoneRemap
                    // 5 ms;".
                    long f0 = timer.ElapsedMilliseconds;
                    if (f0 - stage >= 3) detail.Append(" ArmorBoneRemap " + (f0 - stage) + " ms;");
                    stage = f0;
                    long chestStart;
                    string chestKey; // FitCache hit replaces the neck and arm fits
                    // ChestAfter takes the start and key that ChestBefore produced on a miss, so
                    // the two calls must bracket NeckFit and ArmFit.
                    if (!FitCache.ChestBefore(smr, playerBody, itemHash, out chestStart, out chestKey))
                    {
                        NeckFit.Apply(smr, playerBody, itemHash);
                        long f1 = timer.ElapsedMilliseconds;
                        if (f1 - stage >= 3) detail.Append(" NeckFit " + (f1 - stage) + " ms;");
                        stage = f1;
                        ArmFit.Apply(smr);
                        long f2 = timer.ElapsedMilliseconds;
                        if (f2 - stage >= 3) detail.Append(" ArmFit " + (f2 - stage) + " ms;");
                        stage = f2;
                        FitCache.ChestAfter(smr, chestStart, chestKey);
                    }
                    else
                    {
                        long f = timer.ElapsedMilliseconds;
                        // A cache hit always logs its time, even when it is under 3 ms.
                        detail.Append(" FitCache " + (f - stage) + " ms;");
                        stage = f;
                    }
                    PartRigid.Apply(smr);
                    long f3 = timer.ElapsedMilliseconds;
                    if (f3 - stage >= 3) detail.Append(" PartRigid " + (f3 - stage) + " ms;");
                    stage = f3;
                    // A null mesh passes a null name to FreshLegs.Is; the result gates every stage
                    // below that is marked !fresh.
                    bool fresh = FreshLegs.Is(smr.sharedMesh != null ? smr.sharedMesh.name : null);
                    if (!fresh) Reskin.Apply(smr, playerBody);
                    long f4 = timer.ElapsedMilliseconds;
                    if (f4 - stage >= 3) detail.Append(" Reskin " + (f4 - stage) + " ms;");
                    stage = f4;
                    if (!fresh) HipBlend.Crease(smr);
                    if (!fresh) KneeFit.Apply(smr);
                    long f5 = timer.ElapsedMilliseconds;
                    if (f5 - stage >= 3) detail.Append(" KneeFit " + (f5 - stage) + " ms;");
                    stage = f5;
                    MeshPatch.Apply(smr);
                    CollarTuck.Apply(smr);
                    long f6 = timer.ElapsedMilliseconds;
                    if (f6 - stage >= 3) detail.Append(" MeshPatch " + (f6 - stage) + " ms;");
                    stage = f6;
                    // Dev.Get defaults to 1 here, so without a control-file entry the Fellwalker
                    // legs are slimmed too; only a value of 0 or below skips them.
                    if (!fresh || (smr.sharedMesh != null && smr.sharedMesh.name.Contains("FellwalkerLegs") && Dev.Get("fw.slim", 1f) > 0f))
                        ThighSlim.Apply(smr); // slim the non-Fresh legs always; the Fresh-exempt Fellwalker pants thin only when asked
                    ShellFit.Apply(smr);
                    long f7 = timer.ElapsedMilliseconds;
                    if (f7 - stage >= 3) detail.Append(" ShellFit " + (f7 - stage) + " ms;");
                    stage = f7;
                    if (!fresh)
                    {
                        CrouchShape.Apply(smr);
                        CapRings.Apply(smr);
                    }
                    CollarCull.Apply(smr);
                    UvPatch.Apply(smr);
                    if (!fresh) ReNormal.Apply(smr);
                    try
                    {
                        // The mesh is added before WindFix runs, so a WindFix that throws is not
                        // retried; the exception is swallowed so the rest of the pipeline still
                        // runs.
                        if (smr.sharedMesh != null && smr.sharedMesh.name.Contains("Legs") && !WindLegs.Contains(smr.sharedMesh))
                        {
                            WindLegs.Add(smr.sharedMesh);
                            WindFix.Apply(smr.sharedMesh, smr.sharedMesh.name);
                        }
                    }
                    catch (System.Exception) { }

                    // per-set Material overrides from the control file ("<Mesh>.bump 0")
                    try
                    {
                        // A default of -1 means a mesh with no "bump" entry keeps its materials
                        // untouched. Any value of 0 or more sets _BumpScale, and exactly 0 also
                        // removes the normal map.
                        float bump = smr.sharedMesh != null
                            ? Dev.Get(smr.sharedMesh.name, "bump", -1f) : -1f;
                        if (bump >= 0f)
                        {
                            // Reading smr.materials gives this renderer its own material
                            // instances, so the change stays off other renderers, and the edited
                            // array is written back afterwards.
                            Material[] mats = smr.materials;
                            foreach (Material mt in mats)
                            {
                                if (mt == null) continue;
                                if (mt.HasProperty("_BumpScale")) mt.SetFloat("_BumpScale", bump);
                                if (bump == 0f && mt.HasProperty("_BumpMap"))
                                    mt.SetTexture("_BumpMap", null); // drop the normal map outright
                            }
                            smr.materials = mats;
                        }
                    }
                    catch (System.Exception) { }
                    try
                    {
                        // Same pattern for "cutoff": for example an entry of 0.5 sets _Cutoff to
                        // 0.5 on every material that has that property, and no entry (-1) changes
                        // nothing.
                        float cut = smr.sharedMesh != null
                            ? Dev.Get(smr.sharedMesh.name, "cutoff", -1f) : -1f;
                        if (cut >= 0f)
                        {
                            Material[] mats = smr.materials;
                            foreach (Material mt in mats)
                                if (mt != null && mt.HasProperty("_Cutoff")) mt.SetFloat("_Cutoff", cut);
                            smr.materials = mats;
                        }
                    }
                    catch (System.Exception) { }
                    try
                    {
                        // A "noshadow" entry above 0 turns off shadow casting; the default of 0
                        // leaves it as it is.
                        if (smr.sharedMesh != null && Dev.Get(smr.sharedMesh.name, "noshadow", 0f) > 0f)
                            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    catch (System.Exception) { }

                    { long f8 = timer.ElapsedMilliseconds; if (f8 - stage >= 3) detail.Append(" CrouchShape " + (f8 - stage) + " ms;"); stage = f8; }
                    TexOverride.Apply(smr);
                    { long f9 = timer.ElapsedMilliseconds; if (f9 - stage >= 3) detail.Append(" TexOverride " + (f9 - stage) + " ms;"); stage = f9; }
                    HuldrSkirt.Apply(smr);
                    { long fa = timer.ElapsedMilliseconds; if (fa - stage >= 3) detail.Append(" HuldrSkirt " + (fa - stage) + " ms;"); stage = fa; }
                    VellfariPanel.Apply(smr);
                    { long fb = timer.ElapsedMilliseconds; if (fb - stage >= 3) detail.Append(" VellfariPanel " + (fb - stage) + " ms;"); stage = fb; }
                    BracerFit.Apply(smr);
                    { long fc = timer.ElapsedMilliseconds; if (fc - stage >= 3) detail.Append(" BracerFit " + (fc - stage) + " ms;"); stage = fc; }
                    CuffWrap.Apply(smr);
                    { long fd = timer.ElapsedMilliseconds; if (fd - stage >= 3) detail.Append(" CuffWrap " + (fd - stage) + " ms;"); stage = fd; }
                    // Each renderer gets exactly one cloth setup: a cape is checked first, then a
                    // skirted piece, and KiltCloth.Setup receives every other renderer.
                    if (CapeCloth.IsCape(smr)) CapeCloth.Setup(smr, __instance);
                    else if (SkirtSpring.IsSkirted(smr)) SkirtSpring.Setup(smr, __instance);
                    else KiltCloth.Setup(smr, __instance);
                    { long fe = timer.ElapsedMilliseconds; if (fe - stage >= 3) detail.Append(" ClothSetup " + (fe - stage) + " ms;"); stage = fe; }

                    // reskin.armpit defaults to 1, so SmoothOnly runs unless it is set to 0 or
                    // below; it runs on fresh meshes as well, after the cloth setup.
                    try { if (Dev.Get("reskin.armpit", 1f) > 0f) Reskin.SmoothOnly(smr.sharedMesh, smr.bones); }
                    catch (System.Exception) { }
                    { long ff = timer.ElapsedMilliseconds; if (ff - stage >= 3) detail.Append(" SmoothOnly " + (ff - stage) + " ms;"); stage = ff; }
                    HideShell.Setup(smr);
                    PlateBone.Apply(smr);
                    // CollarFloor and ApplyCoat each sit in their own try, so a failure in them
                    // still lets the total time be logged.
                    try { CollarFloor.Apply(smr); } catch (System.Exception) { }
                    try { if (!fresh) CrouchShape.ApplyCoat(smr); } catch (System.Exception) { }
                    { long fg = timer.ElapsedMilliseconds; if (fg - stage >= 3) detail.Append(" HideShell " + (fg - stage) + " ms;"); stage = fg; }
                    // The total is logged only at 15 ms or more, and the detail lists just the
                    // stages that took at least 3 ms each.
                    if (timer.ElapsedMilliseconds >= 15 && smr.sharedMesh != null)
                        Plugin.Log.LogInfo("Equip time: " + smr.sharedMesh.name + ": " + timer.ElapsedMilliseconds + " ms in all:" + (detail == null ? null : detail.ToString()));
                }
            }
        }
    }

    // Bone remap, eye setup and chin fit for every piece attached through
    // VisEquipment.AttachItem.
    [HarmonyPatch]
    static class AttachItemPatch
    {
        /// <summary>
        /// Patches every instance AttachItem overload, public or not, that returns a GameObject, so
        /// the postfix runs whichever overload the game calls.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            typeof(VisEquipment).GetMethods(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Where(m => m.Name == "AttachItem" && m.ReturnType == typeof(GameObject))
            .Cast<System.Reflection.MethodBase>();

        /// <summary>
        /// Helmets and other AttachItem pieces get only the bone remap, eye setup and chin fit,
        /// each renderer in turn; a null result, a result with no renderers or a missing body model
        /// changes nothing.
        /// </summary>
        static void Postfix(VisEquipment __instance, GameObject __result)
        {
            if (__result == null) return;

            SkinnedMeshRenderer[] smrs = __result.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (smrs.Length == 0) return;

            SkinnedMeshRenderer playerBody = Traverse
                .Create(__instance)
                .Field("m_bodyModel")
                .GetValue<SkinnedMeshRenderer>();
            if (playerBody == null) return;

            foreach (SkinnedMeshRenderer smr in smrs)
            {
                ArmorBoneRemap.Apply(smr, playerBody);
                NorseEyes.Setup(smr);
                HelmChin.Apply(smr, playerBody);
            }
        }
    }
}
