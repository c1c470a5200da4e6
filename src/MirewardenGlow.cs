/*
 * Keeps a green mist and faint light on each player whose equipped helmet, chest and leg item
 * hashes all match the Mirewarden set. Poll walks all players on every call. It reads the three
 * hashes from VisEquipment through cached field references, then adds, switches on or switches off
 * a MirewardenMistFx component per player. Every effect shares one material, built on first use.
 * Each component is built once and then only toggled; once switched off, it waits for its last
 * puffs to expire and removes itself with its mist object. An exception in Poll sets _broken,
 * after which Poll returns at once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// Always-on effect for the Mirewarden set: a green mist with a faint light around every player wearing
    /// the full set. Implemented by polling all players' VisEquipment items instead of patching.
    /// </summary>
    internal static class MirewardenGlow
    {
        /// <summary>
        /// Stable hashes of the item names, compared against the hashes VisEquipment stores for the
        /// worn items.
        /// </summary>
        static readonly int HelmHash = "HelmetMirewarden".GetStableHashCode();
        static readonly int ChestHash = "ArmorMirewardenChest".GetStableHashCode();
        static readonly int LegsHash = "ArmorMirewardenLegs".GetStableHashCode();

        /// <summary>
        /// Accessors into VisEquipment's private hash fields, resolved on the first Poll.
        /// </summary>
        static AccessTools.FieldRef<VisEquipment, int> _helm, _chest, _legs;
        /// <summary>
        /// Set by the first exception and never cleared, so a failing lookup is not retried on
        /// every call.
        /// </summary>
        static bool _broken;
        /// <summary>
        /// Shared by every MirewardenMistFx and built once by GetMaterial.
        /// </summary>
        static Material _material;

        public static void Poll()
        {
            if (_broken || !Plugin.MirewardenMist) return;
            try
            {
                // All three accessors are set together, so checking _helm alone tells whether they
                // are resolved.
                if (_helm == null)
                {
                    _helm = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
                    _chest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
                    _legs = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
                }
                var players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (p == null) continue;
                    var ve = p.GetComponent<VisEquipment>();
                    if (ve == null) continue;
                    // All three slots must match; a different piece or an empty slot in any one
                    // leaves full false.
                    bool full = _helm(ve) == HelmHash && _chest(ve) == ChestHash && _legs(ve) == LegsHash;
                    var fx = p.GetComponent<MirewardenMistFx>();
                    // Only a wearer of the full set gets a new component; a player who took the
                    // set off keeps an existing one only so it can fade.
                    if (full && fx == null)
                    {
                        fx = p.gameObject.AddComponent<MirewardenMistFx>();
                        fx.Build(GetMaterial()); // builds before the first SetOn, which turns it on
                    }
                    // Called on every poll; SetOn ignores a repeat of the current state, so this
                    // costs little when nothing changed.
                    if (fx != null)
                        fx.SetOn(full); // on false the mist fades out and the component then removes itself
                }
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning("Mirewarden mist switched off after an error: " + ex.Message);
            }
        }

        /// <summary>One soft puff material for all particles, with a runtime texture. The first of several
        /// particle shaders that resolves wins.</summary>
        static Material GetMaterial()
        {
            // Cached across calls, so every wearer's particles use this same material and texture.
            if (_material != null) return _material;
            Shader sh = null;
            string[] candidates = { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default" };
            // Shader.Find returns null for a shader that is not available, so the loop stops at
            // the first name that resolves.
            for (int i = 0; i < candidates.Length && sh == null; i++)
                sh = Shader.Find(candidates[i]);
            // Last resort: a shader some particle system in the scene already uses.
            if (sh == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, which widens the
                // search.
                var rs = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
                for (int i = 0; i < rs.Length && sh == null; i++)
                    if (rs[i] != null && rs[i].sharedMaterial != null && rs[i].sharedMaterial.shader != null)
                        sh = rs[i].sharedMaterial.shader;
            }
            // Builds a 64×64 white texture whose alpha alone forms a round puff.
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { name = "MirewardenMistPuff", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps each pixel centre into -1..1; x = 0 gives 0.5/64*2-1 ≈ -0.98, and x =
                    // 63 gives about 0.98.
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    // Alpha falls linearly from near 1 at the centre to 0 at distance 1, so the
                    // corners are fully transparent.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    a = a * a * (3f - 2f * a); // soft falloff: no visible edge on the particle
                    // The colour stays white so the particle's start colour tints it; a = 0.5
                    // stays 0.5 after smoothing and becomes byte 127.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            // Uploads without mipmaps and marks the texture non-readable, which drops its CPU
            // copy.
            tex.Apply(false, true);
            _material = new Material(sh) { name = "MirewardenMist", mainTexture = tex };
            Plugin.Log.LogInfo("Mirewarden mist: particle shader '" + (sh != null ? sh.name : "<none>") + "'.");
            return _material;
        }
    }

    /// <summary>The mist particle system and light of one wearer, built at runtime. The puffs drift slowly
    /// upward through a weakly negative gravity modifier and fade in and out over their lifetime.</summary>
    internal class MirewardenMistFx : MonoBehaviour
    {
        /// <summary>
        /// Child object that holds the particle system and, below it, the light; it is destroyed
        /// with this component.
        /// </summary>
        GameObject _go;
        ParticleSystem _ps;
        Light _light;
        /// <summary>
        /// The first transform named Hips under the player, or null, in which case the mist stays
        /// at its local offset.
        /// </summary>
        Transform _hips;
        /// <summary>
        /// False from the start, so the first SetOn(true) after Build starts playback.
        /// </summary>
        bool _on;

        public void Build(Material material)
        {
            // Includes inactive children, and the first match wins.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "Hips") { _hips = t; break; }

            _go = new GameObject("MirewardenMist");
            _go.transform.SetParent(transform, false);
            // Starting height, used while no hips transform is known.
            _go.transform.localPosition = new Vector3(0f, 0.9f, 0f);

            _ps = _go.AddComponent<ParticleSystem>();
            // Cleared at once so nothing emits before SetOn; playOnAwake is also set to false
            // below.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.10f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Alpha comes from the configured strength and is later multiplied by the lifetime
            // fade.
            main.startColor = new Color(0.45f, 0.95f, 0.28f, Plugin.MirewardenMistStrength);
            // World simulation leaves puffs where they were emitted, so a moving wearer trails
            // mist.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 5 puffs a second and at most 3.6 s of life, about 18 are alive at once, well
            // under this cap.
            main.maxParticles = 48;
            // Negative gravity: the puffs drift slowly upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.012f);

            var emission = _ps.emission;
            emission.rateOverTime = 5f;
            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.38f;

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha is 0 at birth, 1 at 30% of life and 0 at death, so puffs fade in and out
            // without popping.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var r = _go.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial reuses the one material instead of making a copy for each renderer.
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // A faint green point light on the mist object adds a glow to the surroundings.
            var lightGo = new GameObject("MirewardenGlowLight");
            lightGo.transform.SetParent(_go.transform, false);
            // Parented to the mist object, so the light follows the hips too.
            lightGo.transform.localPosition = new Vector3(0f, 0.1f, 0.25f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.45f, 1f, 0.3f);
            _light.intensity = 0.55f;
            _light.range = 2.6f;
            _light.shadows = LightShadows.None;
            _light.enabled = false; // SetOn turns it on
        }

        public void SetOn(bool on)
        {
            // Ignores calls made before Build and repeats of the current state, so each poll is
            // cheap and a running system is not re-triggered.
            if (_ps == null || on == _on) return;
            _on = on;
            if (on) _ps.Play(true);
            else _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); // visible puffs expire gently
            if (_light != null) _light.enabled = on;
        }

        /// <summary>
        /// Runs after animation each frame, so the mist object tracks the posed hips.
        /// </summary>
        void LateUpdate()
        {
            // Follows the hips once they have been found.
            if (_go != null && _hips != null) _go.transform.position = _hips.position;
            // If the set is put back on before the last puff expires, SetOn(true) revives the
            // component instead.
            if (!_on && _ps != null && _ps.particleCount == 0) Destroy(this); // gently dissolved
        }

        void OnDestroy()
        {
            // The mist object goes with the component.
            if (_go != null) Destroy(_go);
        }
    }
}
