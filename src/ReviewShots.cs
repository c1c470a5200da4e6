/*
 * Runs an in-game photo and measurement session from a text file of commands. Poll notices the
 * file, deletes it and starts Run. Run parses every line, then for each outfit line undresses the
 * character, equips the listed items and photographs it in the requested poses. Shoot renders one
 * tile per View into the shared Tiles list, and Save stitches those tiles into one contact sheet
 * and empties the list, so every batch of Shoot calls must end with a Save. A modpic line instead
 * goes through ModPic, which teleports to a flat, open spot in a biome, dresses the character,
 * lets ShootPic write three large pictures and returns home. Dump adds mesh, bone and weight
 * files, frame times go to a tab-separated file, and _busy blocks a second run until Run writes
 * its log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// Tool for the screenshot trigger file: puts outfits on the loaded character one after another and
    /// photographs each from a set of angles. No debug console commands involved.
    /// </summary>
    internal static class ReviewShots
    {
        /// <summary>
        /// One camera placement. Bone is the name of the transform to aim at. Yaw is the horizontal
        /// angle in degrees from the character's facing, so 0 puts the camera in front and 180
        /// behind. Pitch is the elevation in degrees, negative meaning from below. Dist is the
        /// distance in metres from the bone. Name only labels the tile in error log lines.
        /// </summary>
        private struct View
        {
            public string Name, Bone;
            public float Yaw, Pitch, Dist;
        }

        /// <summary>
        /// Short builder that keeps the view tables below on one line per entry.
        /// </summary>
        private static View V(string n, string b, float yaw, float pitch, float dist) =>
            new View {Name = n, Bone = b, Yaw = yaw, Pitch = pitch, Dist = dist};

        /// <summary>
        /// Tile order in the idle and rain sheets follows this array. With Cols = 8, its 32 entries
        /// fill exactly four rows, the first row holding the four whole-body sides and the four
        /// neck sides.
        /// </summary>
        private static readonly View[] IdleViews =
        {
            V("front", "Spine", 0f, 5f, 3.3f),
            V("back", "Spine", 180f, 5f, 3.3f),
            V("left", "Spine", 90f, 5f, 3.3f),
            V("right", "Spine", 270f, 5f, 3.3f),
            V("neckF", "Neck", 0f, 10f, 0.95f),
            V("neckB", "Neck", 180f, 10f, 0.95f),
            V("neckL", "Neck", 90f, 10f, 0.95f),
            V("neckR", "Neck", 270f, 10f, 0.95f),
            V("neckTopF", "Neck", 0f, 55f, 0.95f),
            V("neckTopB", "Neck", 180f, 55f, 0.95f),
            V("chestFL", "Spine2", 40f, 5f, 1.5f),
            V("chestFR", "Spine2", 320f, 5f, 1.5f),
            V("chestBL", "Spine2", 140f, 5f, 1.5f),
            V("chestBR", "Spine2", 220f, 5f, 1.5f),
            V("hipF", "Hips", 0f, 0f, 1.5f),
            V("hipL", "Hips", 90f, 0f, 1.5f),
            V("hipR", "Hips", 270f, 0f, 1.5f),
            V("hipB", "Hips", 180f, 0f, 1.5f),
            V("lhipF", "LeftUpLeg", 330f, 0f, 0.9f),
            V("lhipS", "LeftUpLeg", 270f, 0f, 0.9f),
            V("lhipB", "LeftUpLeg", 210f, 0f, 0.9f),
            V("hipFc", "Hips", 0f, -10f, 0.9f),
            V("hipFlo", "Hips", 0f, -35f, 1.0f),
            V("hipFRc", "Hips", 30f, 0f, 0.9f),
            V("neckFc", "Neck", 0f, 25f, 0.55f),
            V("neckLc", "Neck", 55f, 25f, 0.55f),
            V("neckRc", "Neck", 305f, 25f, 0.55f),
            V("neckBc", "Neck", 180f, 30f, 0.55f),
            V("neckSL", "Neck", 90f, 35f, 0.6f),
            V("neckSR", "Neck", 270f, 35f, 0.6f),
            V("shLc", "LeftShoulder", 300f, 30f, 0.7f),
            V("shRc", "RightShoulder", 60f, 30f, 0.7f)
        };

        /// <summary>
        /// Crouch views sit lower and closer, with higher pitches so the bent hips are seen from
        /// above. Their 24 entries make a three-row sheet.
        /// </summary>
        private static readonly View[] CrouchViews =
        {
            V("front", "Spine", 0f, 15f, 2.6f),
            V("back", "Spine", 180f, 15f, 2.6f),
            V("left", "Spine", 90f, 10f, 2.6f),
            V("right", "Spine", 270f, 10f, 2.6f),
            V("hipF", "Hips", 0f, 20f, 1.5f),
            V("hipTop", "Hips", 0f, 60f, 1.6f),
            V("hipFL", "Hips", 45f, 20f, 1.5f),
            V("hipFR", "Hips", 315f, 20f, 1.5f),
            V("neckF", "Neck", 0f, 10f, 1.0f),
            V("neckB", "Neck", 180f, 25f, 1.0f),
            V("hipHiF", "Hips", 0f, 40f, 1.9f),
            V("hipHiL", "Hips", 60f, 35f, 1.9f),
            V("hipHiR", "Hips", 300f, 35f, 1.9f),
            V("hipHiB", "Hips", 180f, 35f, 1.9f),
            V("fullFL", "Spine", 45f, 20f, 2.6f),
            V("fullFR", "Spine", 315f, 20f, 2.6f),
            V("lhipF", "LeftUpLeg", 330f, 20f, 1.0f),
            V("lhipS", "LeftUpLeg", 270f, 15f, 1.0f),
            V("lhipT", "LeftUpLeg", 300f, 55f, 1.0f),
            V("hipFc", "Hips", 0f, 10f, 1.0f),
            V("neckFc", "Neck", 0f, 25f, 0.6f),
            V("neckLc", "Neck", 55f, 25f, 0.6f),
            V("neckRc", "Neck", 305f, 25f, 0.6f),
            V("neckBc", "Neck", 180f, 35f, 0.6f)
        };

        /// <summary>
        /// Used once per shot of a moving pose, so a four-shot walk adds 64 tiles before its single
        /// Save, giving an eight-by-eight sheet. A two-shot block gives four rows.
        /// </summary>
        private static readonly View[] MoveViews =
        {
            V("front", "Spine1", 0f, 10f, 2.1f),
            V("back", "Spine1", 180f, 10f, 2.1f),
            V("left", "Spine1", 90f, 10f, 2.1f),
            V("right", "Spine1", 270f, 10f, 2.1f),
            V("backL", "Spine1", 135f, 15f, 2.1f),
            V("backR", "Spine1", 225f, 15f, 2.1f),
            V("shL", "LeftShoulder", 60f, 15f, 1.0f),
            V("shR", "RightShoulder", 300f, 15f, 1.0f),
            V("shLo", "LeftShoulder", 300f, 25f, 0.75f),
            V("shRo", "RightShoulder", 60f, 25f, 0.75f),
            V("shLt", "LeftShoulder", 330f, 60f, 0.75f),
            V("shRt", "RightShoulder", 30f, 60f, 0.75f),
            V("neckFc", "Neck", 0f, 25f, 0.65f),
            V("neckBc", "Neck", 180f, 35f, 0.65f),
            V("lhipF", "LeftUpLeg", 330f, 20f, 1.0f),
            V("lhipS", "LeftUpLeg", 270f, 15f, 1.0f)
        };

        /// <summary>
        /// Describes the last hit that Blocked examined, so that ModPic can name the obstacle in
        /// its log. Blocked never clears it, so after a clear result it still holds an earlier
        /// obstacle or an ignored giant collider.
        /// </summary>
        private static string LastBlock = "";

        // Whether anything but the character itself and very large colliders lies between the two points
        private static bool Blocked(Player player, Vector3 from, Vector3 to)
        {
            // Any exception from the physics query is swallowed, and the path then counts as
            // clear.
            try
            {
                var delta = to - from;
                var dist = delta.magnitude;
                // Points less than 1 cm apart count as clear, which also keeps the division by
                // dist below away from zero.
                if (dist < 0.01f) return false;
                // RaycastAll returns hits in no guaranteed order, so the first hit that counts
                // decides the result, not necessarily the nearest one. Trigger colliders are never
                // considered.
                foreach (var hit in Physics.RaycastAll(from, delta / dist, dist, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null) continue;
                    // Colliders anywhere in the character's own hierarchy are passed over, so its
                    // armour and body never block its own view.
                    if (hit.collider.transform.root == player.transform.root) continue;
                    var s = hit.collider.bounds.size;
                    // A collider whose bounds exceed 150 m on any axis is logged as ignored and
                    // the search goes on. For example, a 2000 m wide collider never blocks, while
                    // a 12 m house does.
                    if (Mathf.Max(s.x, Mathf.Max(s.y, s.z)) > 150f)
                    {
                        LastBlock = "ignored " + hit.collider.name + " (" + s.x.ToString("0") + " m)";
                        continue;
                    }
                    LastBlock = hit.collider.name + " on " + hit.collider.transform.root.name + ", " + hit.distance.ToString("0.0") + " m";
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached when no hit counted, or when the query threw.
            return false;
        }

        // Aim point of the pictures: the Spine1 bone, or a metre above the character's feet
        private static Vector3 PicCentre(Player player)
        {
            // Only active descendants are searched, by exact name. With no Spine1, the aim falls
            // back to one metre above the root position.
            var spine = player.GetComponentsInChildren<Transform>().FirstOrDefault(x => x.name == "Spine1");
            return spine != null ? spine.position : player.transform.position + Vector3.up;
        }

        /// <summary>
        /// The three arrays share the index k that PicCam uses: picture 0 sits at yaw 28 and pitch
        /// 6, picture 1 at yaw -62 and pitch 8, picture 2 at yaw 158 and pitch 10. All three start
        /// 4.2 m from the aim point before PicCam lifts them above the ground.
        /// </summary>
        private static readonly float[] PicYaw = {28f, -62f, 158f};
        private static readonly float[] PicPitch = {6f, 8f, 10f};
        private const float PicDist = 4.20f;
        /// <summary>
        /// The last spot ModPic accepted, together with the biome it was accepted for. It is reused
        /// only when SameSpot is set and the next modpic asks for the same biome.
        /// </summary>
        private static Vector3? _kept;
        private static Heightmap.Biome _keptBiome;
        /// <summary>
        /// Set by a samespot line in Run. The shown code never clears it, and being static it stays
        /// set for later runs in the same game session.
        /// </summary>
        private static bool SameSpot;

        /// <summary>
        /// Walks from t up through every parent and returns true when any ancestor's name contains
        /// a keep entry, ignoring case. Entries of two characters or fewer are skipped, so such
        /// short words never cause a match.
        /// </summary>
        private static bool OwnFx(Transform t, string[] keep)
        {
            for (var p = t; p != null; p = p.parent)
            {
                var n = p.name;
                for (var i = 0; i < keep.Length; i++)
                    if (keep[i].Length > 2 && n.IndexOf(keep[i], StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Expects the words modpic, a picture name, a biome, a comma-separated weapon list and
        /// then any number of outfit items. The items are optional, but all four leading words are
        /// required. The coroutine makes up to 30 spot attempts, each consisting of a search, a
        /// teleport, a water check, a sky check and a check for a clear camera view. Only after an
        /// attempt passes all checks does it dress the character, shoot and return home.
        /// </summary>
        private static IEnumerator ModPic(Player player, string[] o, string dir, List<string> log)
        {
            // modpic <name> <biome> <weapon,weapon,...> <item> <item> ...
            if (o.Length < 4)
            {
                log.Add("modpic: too few words");
                yield break;
            }

            var name = o[1];
            Heightmap.Biome biome = Heightmap.Biome.None;
            var known = true;
            try
            {
                // Parsing ignores case, so "meadows" is accepted. A numeric word such as 7 also
                // parses, even when no biome has that value, and such a biome then simply never
                // matches during the search.
                biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), o[2], true);
            }
            catch (Exception)
            {
                known = false;
            }

            if (!known || WorldGenerator.instance == null)
            {
                log.Add("modpic " + name + ": biome " + o[2] + " not known");
                yield break;
            }

            var wg = WorldGenerator.instance;
            // When there is no ZoneSystem, the water level is taken as 30 m for the height and
            // wetness tests.
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The seed mixes the name's hash with the current millisecond, so the same name gives
            // different spots and weapon picks from one run to the next.
            var rnd = new System.Random(name.GetHashCode() ^ DateTime.Now.Millisecond);
            var home = player.transform.position;
            // Swamp gets looser limits throughout: a smaller biome ring, a lower height above
            // water and a steeper allowed slope.
            var swamp = biome == Heightmap.Biome.Swamp;
            // The sample counter is shared by all attempts and sets the search radius, so the
            // radius only grows during one ModPic call and the total number of samples across all
            // attempts stays under 90000.
            var i = 0;
            var good = false;
            // The outer loop ends at the first attempt that passes every check, or when the search
            // runs dry and breaks out.
            for (var attemptSpot = 0; attemptSpot < 30 && !good; attemptSpot++)
            {
            if (attemptSpot > 0)
            {
                // Each refused spot pushes the counter 300 samples ahead, which adds 120 m (300 ×
                // 0.4) to the radius, so the next search starts further out.
                i += 300;
            }

            var spot = Vector3.zero;
            var found = false;
            var tries = 0;
            // Only the first attempt may reuse the kept spot: a refused spot would be refused again,
            // so later attempts move outwards instead.
            if (attemptSpot == 0 && SameSpot && _kept.HasValue && _keptBiome == biome)
            {
                spot = _kept.Value;
                found = true;
            }

            // Samples random points on a circle that widens with each try. The centre is the world
            // origin, not the player.
            while (i < 90000 && !found)
            {
                tries++;
                // The radius grows 0.4 m per sample from 80 m. For example, i = 0 gives 80 m, i =
                // 1000 gives 480 m, and from i = 23800 on the radius stays at the 9600 m cap.
                var r = Mathf.Min(9600f, 80f + i * 0.4f);
                i++;
                var a = (float)(rnd.NextDouble() * Math.PI * 2.0);
                var x = Mathf.Cos(a) * r;
                var z = Mathf.Sin(a) * r;
                // The centre point must lie in the wanted biome before any other test runs.
                if (wg.GetBiome(x, z, 0.02f, false) != biome) continue;
                var ok = true;
                // All eight points of a ring at 45° steps must also be in the biome, 45 m out (25
                // m in swamp), so that spots near a biome border are refused.
                var d = swamp ? 25f : 45f;
                for (var k = 0; k < 8 && ok; k++)
                {
                    var ang = k * Mathf.PI / 4f;
                    if (wg.GetBiome(x + Mathf.Cos(ang) * d, z + Mathf.Sin(ang) * d, 0.02f, false) != biome) ok = false;
                }

                if (!ok) continue;
                var h = wg.GetHeight(x, z);
                // The ground must lie at least 2.5 m above the water level, or 1.2 m in swamp.
                // With water at 30 m, a height of 32.4 m is refused and 32.6 m passes.
                if (h < water + (swamp ? 1.2f : 2.5f)) continue;
                // Flatness test: the heights 5 m away along the four axes may differ from the
                // centre by at most 1.0 m, or 1.6 m in swamp. A point 1.2 m higher 5 m to the east
                // fails outside swamp but passes in swamp.
                if (Mathf.Max(
                            Mathf.Max(Mathf.Abs(wg.GetHeight(x + 5, z) - h), Mathf.Abs(wg.GetHeight(x - 5, z) - h)),
                            Mathf.Max(Mathf.Abs(wg.GetHeight(x, z + 5) - h), Mathf.Abs(wg.GetHeight(x, z - 5) - h)))
                    > (swamp ? 1.6f : 1.0f)) continue;
                spot = new Vector3(x, h, z);
                found = true;
                }

            // A failed search ends the whole attempt loop with good still false, so the
            // no-good-spot line below is logged as well.
            if (!found)
            {
                log.Add("modpic " + name + ": no flat spot in " + biome);
                break;
            }

            // God and ghost mode stay on after ModPic returns. Run turns them off at its end.
            try
            {
                // No picture may contain a corpse
                player.SetGodMode(true);
                player.SetGhostMode(true);
            }
            catch (Exception)
            {
            }

            // Teleporting into terrain that has not loaded yet ejects the player underwater,
            // so wait until the teleport has settled, then wait for the zone to exist
            for (var attempt = 0; attempt < 4; attempt++)
            {
                // First waits up to 20 s, polling every half second, for any teleport already in
                // progress to end. An exception counts as not teleporting.
                var tw = Time.time;
                while (Time.time - tw < 20f)
                {
                    var still = true;
                    try
                    {
                        still = player.IsTeleporting();
                    }
                    catch (Exception)
                    {
                        still = false;
                    }

                    if (!still) break;
                    yield return new WaitForSeconds(0.5f);
                }

                try
                {
                    // Aims 3 m above the generator height of the spot. A failure is logged, but
                    // the wait below still runs.
                    player.TeleportTo(spot + Vector3.up * 3f, player.transform.rotation, true);
                }
                catch (Exception e)
                {
                    log.Add("modpic teleport: " + e.Message);
                }

                var t0 = Time.time;
                // Polling starts after 2 s and ends 45 s after t0. It stops early once no teleport
                // is in progress and the zone holding the spot has loaded.
                yield return new WaitForSeconds(2.0f);
                while (Time.time - t0 < 45f)
                {
                    var done = false;
                    try
                    {
                        done = !player.IsTeleporting() && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(spot);
                    }
                    catch (Exception)
                    {
                    }

                    if (done) break;
                    yield return new WaitForSeconds(0.5f);
                }

                // Trust where the game put the character, not where we asked it to go
                if (Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), new Vector2(spot.x, spot.z)) < 30f) break;
            }

            // Let the game settle after the teleport
            yield return new WaitForSeconds(6f);
            // Reached after a landing within 30 m or after the fourth teleport, whichever comes
            // first. The check stops the coroutine if the local player changed or was destroyed
            // during the waits.
            if (Player.m_localPlayer != player || player == null)
            {
                log.Add("modpic " + name + ": player gone after the teleport");
                yield break;
            }

            // Put the character on the real ground
            try
            {
                // Puts the character 5 cm above the ground the zone reports at the spot and zeroes
                // the body's velocity, so speed left from the teleport drop does not carry on.
                var g = ZoneSystem.instance.GetGroundHeight(spot);
                player.transform.position = new Vector3(spot.x, g + 0.05f, spot.z);
                var rb = player.GetComponent<Rigidbody>();
                if (rb != null) rb.linearVelocity = Vector3.zero;
            }
            catch (Exception e)
            {
                log.Add("modpic ground: " + e.Message);
            }

            yield return new WaitForSeconds(0.5f);
            var wet = false;
            try
            {
                // A spot counts as wet when the character swims or the ground is less than 0.5 m
                // above the water. With water at 30 m, ground at 30.3 m is wet.
                wet = player.IsSwimming() || ZoneSystem.instance.GetGroundHeight(spot) < water + 0.5f;
            }
            catch (Exception)
            {
            }

            if (wet)
            {
                log.Add("modpic " + name + ": spot " + attemptSpot + " in water, next");
                // Moves on to the next attempt. The sample counter keeps its value, so the next
                // search starts 120 m further out.
                continue;
            }

            // The chest must see the open sky
            var spine = PicCentre(player);
            // The ray runs from 0.6 m above the aim point to 200 m above it. Only obstacles
            // smaller than 150 m count, so roofs and trees refuse the spot and huge colliders do
            // not.
            if (Blocked(player, spine + Vector3.up * 0.6f, spine + Vector3.up * 200f))
            {
                log.Add("modpic " + name + ": spot " + attemptSpot + " under cover (" + LastBlock + "), next");
                continue;
            }

            // Turns the character in 15° steps through all 24 headings. Since PicCam places its
            // cameras relative to the character's facing, each heading moves all three cameras.
            // The first heading from which all three see both the aim point and a point 0.7 m
            // lower is kept, and the character stays turned that way.
            for (var tries0 = 0; tries0 < 24 && !good; tries0++)
            {
                player.transform.rotation = Quaternion.Euler(0f, tries0 * 15f, 0f);
                spine = PicCentre(player);
                var ok = true;
                for (var k = 0; k < 3 && ok; k++)
                {
                    var cam = PicCam(player, spine, k);
                    // The camera must see the character and the ground under it
                    if (Blocked(player, spine, cam) ||
                        Blocked(player, spine + Vector3.down * 0.7f, cam))
                        ok = false;
                }

                // Heading example: if 0° fails and 15° passes, the loop ends with the character at
                // 15°, and that rotation becomes keepRot below.
                if (ok) good = true;
            }

            if (!good)
            {
                log.Add("modpic " + name + ": spot " + attemptSpot + " has no clear view, next");
                continue;
            }

            // Each accepted spot replaces the kept one, so with SameSpot set, a later modpic in
            // the same biome starts from the most recent success.
            log.Add("modpic " + name + ": " + biome + " at " + spot.ToString("F0") + ", spot " + attemptSpot);
            _kept = spot;
            _keptBiome = biome;
            }

            // Reached after 30 refused attempts or a failed search. The character is then left
            // wherever the last teleport put it.
            if (!good)
            {
                log.Add("modpic " + name + ": no good spot, skipped");
                yield break;
            }

            // Clear weather and no grass in the pictures
            try
            {
                var env = EnvMan.instance;
                // Writes the environment name Clear into EnvMan's m_debugEnv field by reflection.
                // A missing field or instance leaves the weather as it is. The field is set back
                // to empty once the character is home.
                var fEnv = typeof(EnvMan).GetField("m_debugEnv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (env != null && fEnv != null)
                    fEnv.SetValue(env, "Clear");
                var cs = ClutterSystem.instance;
                // Grass is hidden here. ShootPic reads the same field again, hides the same object
                // and turns it back on in its finally block, so the grass shows again after the
                // pictures.
                var fG = typeof(ClutterSystem).GetField("m_grassRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var grass = cs != null && fG != null ? fG.GetValue(cs) as GameObject : null;
                if (grass != null) grass.SetActive(false);
            }
            catch (Exception)
            {
            }

            // Remember which way the character faces; it is turned back once the outfit is on
            var keepRot = player.transform.rotation;
            // Clears creatures within 150 m before dressing. The count is logged with the weapon
            // line below.
            var killed = KillWithin(player, 150f);
            try
            {
                // Removes the whole current outfit, so only the listed items and the weapon are
                // worn in the pictures.
                player.UnequipAllItems();
            }
            catch (Exception e)
            {
                log.Add("modpic unequip: " + e.Message);
            }

            // Gives the unequip half a second before the first item goes on.
            yield return new WaitForSeconds(0.5f);
            var inv = player.GetInventory();
            // Items are matched by drop prefab name. A carried copy is reused, otherwise one copy
            // is added from ObjectDB. Each item has its own try, so one failure never stops the
            // others.
            foreach (var id in o.Skip(4))
            {
                try
                {
                    var have = inv.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == id);
                    if (have == null)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab(id);
                        if (prefab == null)
                        {
                            log.Add("modpic: no item " + id);
                            continue;
                        }

                        inv.AddItem(prefab, 1);
                        have = inv.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == id);
                    }

                    if (have != null) player.EquipItem(have, false);
                }
                catch (Exception e)
                {
                    log.Add("modpic " + id + ": " + e.Message);
                }
            }

            // A weapon picked at random from the comma-separated list; names that are no item are left out.
            // If the inventory is full, one unequipped item that is not part of the outfit makes room.
            var wlist = o[3].Split(',').Where(w => ObjectDB.instance.GetItemPrefab(w) != null).ToList();
            // Picks uniformly from the valid names. When none is valid, weapon stays empty and
            // only the summary line below reports it.
            var weapon = wlist.Count > 0 ? wlist[rnd.Next(wlist.Count)] : "";
            if (weapon != "")
            {
                try
                {
                    var have = inv.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == weapon);
                    if (have == null)
                    {
                        if (inv.GetEmptySlots() < 1)
                        {
                            // When the inventory has no empty slot, the last carried item in
                            // inventory order that is neither worn nor one of the outfit items is
                            // removed to make room.
                            var drop = inv.GetAllItems().LastOrDefault(it => !it.m_equipped && it.m_dropPrefab != null && !o.Skip(4).Contains(it.m_dropPrefab.name));
                            if (drop != null)
                            {
                                log.Add("modpic " + name + ": inventory full, removed " + drop.m_dropPrefab.name);
                                inv.RemoveItem(drop);
                            }
                        }

                        // The second lookup runs only when AddItem reported success. It also
                        // assigns have, so a successful add leads straight to the equip below.
                        if (!inv.AddItem(ObjectDB.instance.GetItemPrefab(weapon), 1) ||
                            (have = inv.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == weapon)) == null)
                        {
                            log.Add("modpic " + name + ": could not add " + weapon);
                        }
                    }

                    if (have != null)
                    {
                        player.EquipItem(have, false);
                        // Equipping is checked right away through m_equipped, so a refusal shows
                        // in the log instead of in the pictures.
                        if (!have.m_equipped)
                            log.Add("modpic " + name + ": " + weapon + " did not equip");
                    }
                }
                catch (Exception e)
                {
                    log.Add("modpic weapon: " + e.Message);
                }
            }

            log.Add("modpic " + name + ": weapon " + (weapon == "" ? "none found in " + o[3] : weapon) + ", " + killed + " creatures removed");

            // Let things settle, face the kept direction and clear the creatures once more before the pictures
            yield return new WaitForSeconds(5f);
            // The facing is restored both before and after the second clearing of creatures, so
            // the pictures use the heading that passed the clear-view search.
            player.transform.rotation = keepRot;
            killed = KillWithin(player, 150f);
            yield return new WaitForSeconds(1.5f);
            player.transform.rotation = keepRot;
            yield return new WaitForEndOfFrame();
            if (Player.m_localPlayer != player || player == null)
            {
                log.Add("modpic " + name + ": player gone before the pictures");
                yield break;
            }

            // Draw the weapon and shield into the hands
            DrawWeapon(player, log, name);
            // Leaves 2.5 s for the draw started by DrawWeapon before the frame is checked again.
            yield return new WaitForSeconds(2.5f);

            yield return new WaitForEndOfFrame();
            if (Player.m_localPlayer != player || player == null)
            {
                log.Add("modpic " + name + ": player gone before the pictures");
                yield break;
            }

            // Reads the right-hand item and the hidden right-hand item by reflection, only to log
            // what is held and what is put away. A failure is silent.
            try
            {
                var ht = typeof(Humanoid);
                var fb = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
                var rh = ht.GetField("m_rightItem", fb)?.GetValue(player) as ItemDrop.ItemData;
                var hh = ht.GetField("m_hiddenRightItem", fb)?.GetValue(player) as ItemDrop.ItemData;
                log.Add("modpic " + name + ": in hand " + (rh != null && rh.m_dropPrefab != null ? rh.m_dropPrefab.name : "none") +
                        ", sheathed " + (hh != null && hh.m_dropPrefab != null ? hh.m_dropPrefab.name : "none"));
            }
            catch (Exception)
            {
            }

            // The item names are passed so that ShootPic keeps the lights and particles of the
            // outfit's own effects.
            ShootPic(player, dir, name, log, o.Skip(4).ToArray());
            try
            {
                // Goes back to the position recorded before the first teleport, one metre higher.
                player.TeleportTo(home + Vector3.up, player.transform.rotation, true);
            }
            catch (Exception)
            {
            }

            yield return new WaitForSeconds(3f);
            var t1 = Time.time;
            while (Time.time - t1 < 45f)
            {
                var ok = false;
                try
                {
                    // An exception leaves ok false, so in that case the loop simply runs its full
                    // 45 s.
                    ok = !player.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(home);
                }
                catch (Exception)
                {
                }

                if (ok) break;
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(3f);
            try
            {
                var env = EnvMan.instance;
                var fEnv = typeof(EnvMan).GetField("m_debugEnv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (env != null && fEnv != null)
                    fEnv.SetValue(env, "");
            }
            catch (Exception)
            {
            }
        }

        // Calls Humanoid.ShowHandItems by reflection: boolean parameters whose name speaks of animation are
        // true, the other booleans false, and the rest take their defaults
        private static void DrawWeapon(Player player, List<string> log, string name)
        {
            // Any failure, including an exception thrown inside the invoked method, is logged
            // under the picture name and otherwise ignored.
            try
            {
                var ht = typeof(Humanoid);
                var fm = ht.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == "ShowHandItems");
                if (fm == null)
                {
                    log.Add("modpic " + name + ": no ShowHandItems");
                    return;
                }

                var ps = fm.GetParameters();
                var args = new object[ps.Length];
                // For each parameter: a bool whose name contains "anim" in any case gets true, and
                // any other bool gets false. A parameter of another type takes its default value,
                // or null when it has none.
                for (var i = 0; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool)
                        ? (object)ps[i].Name.ToLower().Contains("anim")
                        : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
                fm.Invoke(player, args);
            }
            catch (Exception e)
            {
                log.Add("modpic " + name + " draw: " + e.Message);
            }
        }

        /// <summary>
        /// Renders three 1600 × 1000 JPEG pictures at the PicCam positions. For the duration, it
        /// hides stray lights, particles and whatever stands in front, adds a fill light, raises
        /// dark ambient light and hides grass, and puts all of these back in the finally block.
        /// </summary>
        private static void ShootPic(Player player, string dir, string name, List<string> log, string[] items)
        {
            // Effects whose names carry the mod's name, an item's name or the item's set name keep their
            // lights and particles
            var keep = new List<string>();
            keep.Add("ArmorSet");
            foreach (var item in items)
            {
                keep.Add(item);
                var s = item;
                // Strips one leading piece word and one trailing Chest or Legs to get the set
                // name. For example, ArmorOakChest gives Oak, which at three letters is not added,
                // while ArmorBirchLegs gives Birch, which is kept.
                foreach (var pre in new[] {"Helmet", "Armor", "Cape"})
                    if (s.StartsWith(pre)) s = s.Substring(pre.Length);
                foreach (var post in new[] {"Chest", "Legs"})
                    if (s.EndsWith(post)) s = s.Substring(0, s.Length - post.Length);
                if (s.Length > 3) keep.Add(s);
            }
            var own = keep.Distinct().ToArray();
            var cam = Camera.main;
            if (cam == null)
            {
                log.Add("modpic " + name + ": no camera");
                return;
            }

            // The render texture has a 24-bit depth buffer and matches the read area and the
            // texture size used for each picture.
            var rt = new RenderTexture(1600, 1000, 24);
            var shot = new Texture2D(1600, 1000, TextureFormat.RGB24, false);
            var go = new GameObject("ArmorSetPicCam");
            var c = go.AddComponent<Camera>();
            // Copying the main camera keeps its culling and clear settings. The narrower 30° view
            // and the 5 cm near plane then frame the character closely without clipping nearby
            // armour.
            c.CopyFrom(cam);
            c.fieldOfView = 30f;
            c.nearClipPlane = 0.05f;
            // The active render texture is put back in the finally block, so the game's rendering
            // target is the same afterwards.
            var savedTarget = RenderTexture.active;
            var aim = PicCentre(player);
            // The labels match PicCam's index k and become the file name suffixes, for example
            // modpic_name_front.jpg for k = 0.
            var order = new[] {"front", "side", "back"};

            // Other lights within 5 m of the character are switched off for the pictures
            var dimmed = new List<Light>();
            try
            {
                // Only enabled, non-directional lights within 5 m of the aim point are turned off,
                // and each one is recorded so the finally block can turn it back on.
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l != null && l.enabled && l.type != LightType.Directional && Vector3.Distance(l.transform.position, aim) < 5f
                        && !OwnFx(l.transform, own))
                    {
                        l.enabled = false;
                        dimmed.Add(l);
                    }
            }
            catch (Exception)
            {
            }

            if (dimmed.Count > 0)
                log.Add("modpic " + name + ": " + dimmed.Count + " nearby lights off: " + string.Join(", ", dimmed.Select(l => l.name).ToArray()));

            var parts = new List<Renderer>();
            try
            {
                // Particles are hidden when they belong to the character's hierarchy or lie within
                // 40 m of the aim point, unless they are part of the outfit's own effects.
                foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
                    if (ps != null && ps.enabled && (ps.transform.root == player.transform.root ||
                                                      Vector3.Distance(ps.transform.position, aim) < 40f) && !OwnFx(ps.transform, own))
                    {
                        ps.enabled = false;
                        parts.Add(ps);
                    }
            }
            catch (Exception)
            {
            }

            if (parts.Count > 0)
                log.Add("modpic " + name + ": " + parts.Count + " particle effects hidden: " + string.Join(", ", parts.Select(r => r.name).Distinct().Take(8).ToArray()));

            GameObject fill = null;
            GameObject grass = null;
            var ambient = RenderSettings.ambientLight;
            try
            {
                // A fill light from the camera's side, the weaker the stronger the brightest directional light
                // of the world is
                var sun = 0f;
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l != null && l.enabled && l.type == LightType.Directional)
                    {
                        // The sun strength is the brightest enabled directional light's intensity
                        // times the grey value of its colour.
                        sun = Mathf.Max(sun, l.intensity * l.color.grayscale);
                    }

                fill = new GameObject("ArmorSetPicFill");
                var fl = fill.AddComponent<Light>();
                fl.type = LightType.Directional;
                fl.shadows = LightShadows.None;
                fl.color = new Color(1f, 0.97f, 0.92f);
                // The fill light gets 1.1 minus the sun strength, limited to the range 0.15 to
                // 0.9. A sun of 0.3 gives 0.8, a sun of 1.2 gives 0.15, and no sun gives 0.9.
                fl.intensity = Mathf.Clamp(1.1f - sun, 0.15f, 0.9f);
                // Dark ambient light is raised to a floor for the pictures
                var g = ambient.grayscale;
                // Ambient light darker than 0.4 grey is scaled up to 0.4. For example, 0.2 is
                // doubled. The 0.05 floor caps the factor at 8, so a grey of 0.02 ends near 0.16
                // instead of being blown up.
                if (g < 0.4f) RenderSettings.ambientLight = ambient * (0.4f / Mathf.Max(g, 0.05f));
                var cs = ClutterSystem.instance;
                var fG = typeof(ClutterSystem).GetField("m_grassRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                grass = cs != null && fG != null ? fG.GetValue(cs) as GameObject : null;
                if (grass != null) grass.SetActive(false);
                log.Add("modpic " + name + ": sun " + sun.ToString("0.00") + ", fill " + fl.intensity.ToString("0.00") + ", ambient " + g.ToString("0.00") + ", grass " + (grass != null ? "off" : "not found"));
            }
            catch (Exception e)
            {
                log.Add("modpic " + name + " light: " + e.Message);
            }

            try
            {
                c.targetTexture = rt;
                Transform ground = null;
                try
                {
                    RaycastHit gh;
                    // Looks 4 m straight down from the aim point, ignoring the character layers.
                    // The root of the collider it hits is treated as what the character stands on,
                    // and the rule further down never hides it.
                    if (Physics.Raycast(aim, Vector3.down, out gh, 4f,
                            ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv")))
                        ground = gh.collider.transform.root;
                }
                catch (Exception)
                {
                }

                for (var k = 0; k < order.Length; k++)
                {
                    // The camera looks 12 cm below the aim point, so the framing sits a little
                    // lower than the chest.
                    go.transform.position = PicCam(player, aim, k);
                    go.transform.LookAt(aim + Vector3.down * 0.12f);
                    // The fill light points from the camera towards the character, tilted
                    // downwards, so it lights the side that is being photographed.
                    if (fill != null) fill.transform.rotation = Quaternion.LookRotation((aim - go.transform.position).normalized + Vector3.down * 0.35f);

                    // Whatever stands close to the camera between it and the character is switched off for the
                    // picture, as the particles are
                    var cut = new List<Renderer>();
                    try
                    {
                        var cp = go.transform.position;
                        var pts = new List<Vector3>();
                        // Twelve sample points form a grid of four heights and three sideways
                        // offsets along the camera's right axis, covering the body from head to
                        // legs.
                        foreach (var dy in new float[] {0.75f, 0.30f, -0.30f, -0.85f})
                            foreach (var dx in new float[] {-0.45f, 0f, 0.45f})
                                pts.Add(aim + Vector3.up * dy + go.transform.right * dx);
                        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                        {
                            if (r == null || !r.enabled) continue;
                            if (r is ParticleSystemRenderer) continue;
                            if (r.transform.root == player.transform.root) continue;
                            var b = r.bounds;
                            // Renderers wider than 30 m in x or z are left alone, as are those
                            // whose bounds are more than 5.2 m from the camera.
                            if (b.size.x > 30f || b.size.z > 30f) continue;
                            if (Vector3.Distance(b.ClosestPoint(cp), cp) > 5.2f) continue;
                            var nm = r.name.ToLower();
                            // Names are compared in lower case, so terrain, heightmap and water
                            // renderers stay visible whatever their capitalisation.
                            if (nm.Contains("terrain") || nm.Contains("heightmap") || nm.Contains("water")) continue;
                            // Anything over half a metre tall within 3 m of the character that is not what it
                            // stands on goes too
                            if (r.transform.root != ground && b.size.y > 0.5f && Vector3.Distance(b.ClosestPoint(aim), aim) < 3f)
                            {
                                r.enabled = false;
                                cut.Add(r);
                                continue;
                            }

                            foreach (var pt in pts)
                            {
                                var d = pt - cp;
                                var dl = d.magnitude;
                                // The bounding box blocks a sample point only when the ray enters
                                // the box more than 0.5 m before reaching the point. For a point
                                // 4.0 m away, a box entered at 3.6 m is kept and one entered at
                                // 2.0 m is hidden.
                                if (b.IntersectRay(new Ray(cp, d / dl), out var hit) && hit < dl - 0.5f)
                                {
                                    if (b.Contains(pt)) continue; // the target point lies inside it, so it is not in front
                                    r.enabled = false;
                                    cut.Add(r);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (cut.Count > 0)
                        log.Add("modpic " + name + " " + order[k] + ": " + cut.Count + " things in front hidden: " +
                                string.Join(", ", cut.Select(r => r.name).Distinct().Take(6).ToArray()));

                    // The camera renders into rt, and rt is made active so that ReadPixels copies
                    // it into the texture. It is then saved as a quality-92 JPEG.
                    c.Render();
                    RenderTexture.active = rt;
                    shot.ReadPixels(new Rect(0, 0, 1600, 1000), 0, 0);
                    shot.Apply();
                    File.WriteAllBytes(Path.Combine(dir, "modpic_" + name + "_" + order[k] + ".jpg"), shot.EncodeToJPG(92));
                    // What was hidden for this angle is shown again before the next one, so each
                    // angle decides what to hide on its own.
                    foreach (var r in cut)
                    {
                        try
                        {
                            if (r != null) r.enabled = true;
                        }
                        catch (Exception) { }
                    }
                }

                // This line is skipped when any picture throws, and the exception message is
                // logged instead.
                log.Add("modpic " + name + ": 3 pictures");
            }
            catch (Exception e)
            {
                log.Add("modpic " + name + " shoot: " + e.Message);
            }
            finally
            {
                // Everything turned off or created above is put back, even when the pictures
                // failed.
                foreach (var l in dimmed)
                {
                    try
                    {
                        if (l != null) l.enabled = true;
                    }
                    catch (Exception) { }
                }

                foreach (var ps in parts)
                {
                    try
                    {
                        if (ps != null) ps.enabled = true;
                    }
                    catch (Exception) { }
                }

                try
                {
                    RenderSettings.ambientLight = ambient;
                    if (grass != null) grass.SetActive(true);
                    if (fill != null) UnityEngine.Object.Destroy(fill);
                }
                catch (Exception) { }
                RenderTexture.active = savedTarget;
                c.targetTexture = null;
                UnityEngine.Object.Destroy(go);
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(shot);
            }
        }

        /// <summary>Tiles of the contact sheet being built.</summary>
        private static readonly List<Color32[]> Tiles = new List<Color32[]>();
        /// <summary>
        /// Tile size and column count are shared by Shoot, which renders at TW × TH, and Save,
        /// which lays the tiles out Cols to a row.
        /// </summary>
        private const int TW = 420, TH = 500, Cols = 8;

        /// <summary>
        /// Writes a text line to the log, a binary .dump file of posed skinned meshes and bone
        /// positions, a .nrm file of normals, .bones files for clothing parts, and for _idle names
        /// also .mesh and .bw.txt files. Each section has its own try, so one failing section does
        /// not stop the next.
        /// </summary>
        internal static void Dump(Player player, string dir, string name, List<string> log)
        {
            // The character's renderers that are not skinned, with their parent, their centre relative to the
            // hips and their size
            try
            {
                var sb = new System.Text.StringBuilder(name + " other renderers:");
                var hips = player.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Hips");
                foreach (var r in player.GetComponentsInChildren<Renderer>(false))
                    if (!(r is SkinnedMeshRenderer) && r.enabled)
                    {
                        // Centres are given in the Hips bone's local space when Hips exists, and
                        // in world space otherwise.
                        var c = hips != null ? hips.InverseTransformPoint(r.bounds.center) : r.bounds.center;
                        sb.Append(" [" + r.GetType().Name + " " + r.gameObject.name + " < " +
                                  (r.transform.parent != null ? r.transform.parent.name : "-") +
                                  " at " + c.ToString("F2") + " size " + r.bounds.size.magnitude.ToString("F2") + "]");
                    }

                log.Add(sb.ToString());
            }
            catch (Exception e)
            {
                log.Add(name + " renderer list: " + e.Message);
            }

            try
            {
                var to = player.transform.worldToLocalMatrix;
                // The .dump layout is: the integer below, the renderer count, then for each
                // renderer its name, mesh name, visible flag and main texture name. An unreadable
                // or missing mesh ends its record with a single 0. Otherwise the record holds the
                // vertex count and positions, a UV flag with the UVs, and the triangles per
                // submesh. The file ends with 20 bone names and positions.
                using (var f = new BinaryWriter(File.Create(Path.Combine(dir, name + ".dump"))))
                {
                    var rends = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    f.Write(0x504D5544); // magic
                    f.Write(rends.Length);
                    var baked = new Mesh();
                    foreach (var r in rends)
                    {
                        f.Write(r.name);
                        f.Write(r.sharedMesh != null ? r.sharedMesh.name : "");
                        f.Write(r.enabled && r.gameObject.activeInHierarchy);
                        var mat0 = r.sharedMaterial;
                        f.Write(mat0 != null && mat0.mainTexture != null ? mat0.mainTexture.name : "");
                        if (r.sharedMesh == null || !r.sharedMesh.isReadable) { f.Write(0); continue; }
                        // The baked mesh is the current pose in the renderer's space. The matrix
                        // product maps it into the character's local space, so positions are the
                        // same wherever the character stands in the world.
                        r.BakeMesh(baked, true);
                        var fix = to * r.transform.localToWorldMatrix;
                        var verts = baked.vertices;
                        var uv = r.sharedMesh.uv;
                        try
                        {
                            var nrm = baked.normals;
                            // The .nrm file is opened for appending once per renderer. Run empties
                            // the shots folder at its start, so the file only collects the normals
                            // of this run.
                            using (var nf = new BinaryWriter(File.Open(Path.Combine(dir, name + ".nrm"), FileMode.Append)))
                            {
                                nf.Write(r.name);
                                nf.Write(nrm.Length);
                                foreach (var n in nrm)
                                {
                                    // Translation is ignored for normals. They are written without
                                    // renormalising, so any scale in the matrices shows up in
                                    // their length.
                                    var wn = fix.MultiplyVector(n);
                                    nf.Write(wn.x); nf.Write(wn.y); nf.Write(wn.z);
                                }
                            }
                        }
                        catch (Exception) { }
                        f.Write(verts.Length);
                        foreach (var v in verts)
                        {
                            var p = fix.MultiplyPoint3x4(v);
                            f.Write(p.x); f.Write(p.y); f.Write(p.z);
                        }
                        // UVs are written only when their count matches the vertex count, and a
                        // reader must check the flag before reading them.
                        var hasUv = uv != null && uv.Length == verts.Length;
                        f.Write(hasUv);
                        if (hasUv)
                            foreach (var v in uv) { f.Write(v.x); f.Write(v.y); }
                        // Triangle indices come from the shared mesh but refer to the baked
                        // vertices, which follow the same order.
                        f.Write(r.sharedMesh.subMeshCount);
                        for (var sm = 0; sm < r.sharedMesh.subMeshCount; sm++)
                        {
                            var tri = r.sharedMesh.GetTriangles(sm);
                            f.Write(tri.Length);
                            foreach (var ix in tri) f.Write(ix);
                        }
                    }
                    // A single baked mesh is reused for every renderer and destroyed once at the
                    // end.
                    UnityEngine.Object.Destroy(baked);

                    var tr = player.GetComponentsInChildren<Transform>();
                    var keep = new[] {"Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftShoulder",
                        "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand",
                        "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot"};
                    f.Write(keep.Length);
                    foreach (var n in keep)
                    {
                        var t = tr.FirstOrDefault(x => x.name == n);
                        // A missing bone is written at the zero position, so the record count
                        // always stays at 20.
                        var p = t != null ? to.MultiplyPoint3x4(t.position) : Vector3.zero;
                        f.Write(n);
                        f.Write(p.x); f.Write(p.y); f.Write(p.z);
                    }
                }
            }
            catch (Exception e)
            {
                log.Add(name + " dump: " + e.Message);
            }

            // Bone matrices of the clothing parts, and in the idle pose also their meshes and bind poses
            try
            {
                // Only active, enabled, readable renderers whose names contain Legs, Chest, Tunic
                // or SkirtClothPart are written. Each bone is written as 16 floats of its world
                // matrix in Unity's column-major index order, and an absent bone is written as the
                // identity matrix.
                foreach (var r in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null || !r.sharedMesh.isReadable || !r.gameObject.activeInHierarchy || !r.enabled) continue;
                    if (!(r.name.Contains("Legs") || r.name.Contains("Chest") || r.name.Contains("Tunic") || r.name.Contains("SkirtClothPart"))) continue;
                    using (var bf = new BinaryWriter(File.Create(Path.Combine(dir, name + "_" + r.name + ".bones"))))
                    {
                        var bones = r.bones;
                        bf.Write(bones.Length);
                        foreach (var b in bones)
                        {
                            var m = b != null ? b.localToWorldMatrix : Matrix4x4.identity;
                            for (var k = 0; k < 16; k++) bf.Write(m[k]);
                        }
                    }
                    // For the idle pose, the unposed mesh is written as well: raw vertices, bind
                    // poses with 16 floats each, and triangles, so that the .bones files of other
                    // poses can be applied to it.
                    if (name.EndsWith("_idle"))
                    {
                        using (var mf = new BinaryWriter(File.Create(Path.Combine(dir, name + "_" + r.name + ".mesh"))))
                        {
                            var verts = r.sharedMesh.vertices;
                            var poses = r.sharedMesh.bindposes;
                            var tris = r.sharedMesh.triangles;
                            mf.Write(verts.Length);
                            foreach (var v in verts) { mf.Write(v.x); mf.Write(v.y); mf.Write(v.z); }
                            mf.Write(poses.Length);
                            foreach (var p in poses) for (var k = 0; k < 16; k++) mf.Write(p[k]);
                            mf.Write(tris.Length);
                            foreach (var t in tris) mf.Write(t);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Add(name + " bones: " + e.Message);
            }

            if (name.EndsWith("_idle"))
            {
                try
                {
                    foreach (var r in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (r.sharedMesh == null || !r.sharedMesh.isReadable || !r.gameObject.activeInHierarchy || !r.enabled) continue;
                        if (!(r.name.Contains("Legs") || r.name.Contains("Chest") || r.name.Contains("Tunic") || r.name.Contains("SkirtClothPart"))) continue;
                        var bones = r.bones;
                        var bw = r.sharedMesh.boneWeights;
                        var bsb = new System.Text.StringBuilder();
                        bsb.Append("bones");
                        foreach (var bt in bones) bsb.Append(" " + (bt != null ? bt.name : "-"));
                        bsb.Append('\n');
                        // One line per vertex gives four bone indices, each followed by its weight
                        // to three decimals. The indices refer to the bone names on the first
                        // line.
                        foreach (var w in bw)
                            bsb.Append(w.boneIndex0 + " " + w.weight0.ToString("F3") + " " +
                                       w.boneIndex1 + " " + w.weight1.ToString("F3") + " " +
                                       w.boneIndex2 + " " + w.weight2.ToString("F3") + " " +
                                       w.boneIndex3 + " " + w.weight3.ToString("F3") + "\n");
                        File.WriteAllText(Path.Combine(dir, name + "_" + r.name + ".bw.txt"), bsb.ToString());
                    }
                }
                catch (Exception e)
                {
                    log.Add(name + " weights: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lays the collected tiles out Cols to a row, top row first, and writes one JPEG sheet.
        /// </summary>
        private static void Save(string dir, string name, List<string> log)
        {
            try
            {
                if (Tiles.Count == 0) return;
                // The row count rounds up, so 16 tiles give 2 rows and 17 give 3. Cells left empty
                // in the last row keep the black background filled in below.
                var rows = (Tiles.Count + Cols - 1) / Cols;
                var tex = new Texture2D(Cols * TW, rows * TH, TextureFormat.RGB24, false);
                var clear = new Color32[Cols * rows * TW * TH];
                tex.SetPixels32(clear);
                for (var i = 0; i < Tiles.Count; i++)
                    tex.SetPixels32((i % Cols) * TW, (rows - 1 - i / Cols) * TH, TW, TH, Tiles[i]);
                tex.Apply();
                File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), tex.EncodeToJPG(90));
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                log.Add(name + ": " + e.Message);
            }

            // The list is emptied even when writing failed, so the next sheet never carries old
            // tiles.
            Tiles.Clear();
        }

        /// <summary>
        /// Adds one tile per view to Tiles. It does not save them, so the caller must call Save
        /// once the batch for a sheet is complete.
        /// </summary>
        private static void Shoot(Player player, string dir, string prefix, View[] views, List<string> log)
        {
            var cam = Camera.main;
            if (cam == null)
            {
                log.Add(prefix + ": no main camera");
                return;
            }

            var root = player.transform;
            var bones = player.GetComponentsInChildren<Transform>();
            var rt = new RenderTexture(TW, TH, 24);
            var shot = new Texture2D(TW, TH, TextureFormat.RGB24, false);
            var go = new GameObject("ArmorSetShotCam");
            var c = go.AddComponent<Camera>();
            c.CopyFrom(cam);
            c.fieldOfView = 40f;
            c.nearClipPlane = 0.05f;
            var litGo = new GameObject("ArmorSetShotLight");
            var lit = litGo.AddComponent<Light>();
            lit.type = LightType.Directional;
            lit.intensity = 0.9f;
            lit.shadows = LightShadows.None;
            var savedTarget = RenderTexture.active;
            var recoloured = new List<KeyValuePair<Renderer, Material[]>>();
            // With the development value idshots above zero, each piece gets flat copies of its
            // materials coloured by mesh name, so the parts can be told apart in the tiles. The
            // originals are restored in the finally block.
            if (Dev.Get("idshots", 0f) > 0f)
            {
                try
                {
                    foreach (var r in player.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                        string mn;
                        var smr = r as SkinnedMeshRenderer;
                        mn = smr != null && smr.sharedMesh != null ? smr.sharedMesh.name : r.name;
                        // The first matching test wins. A mesh named with both skirt and Legs
                        // turns red, one with noskirt does not count as skirt, and a mesh matching
                        // no name stays white.
                        var col = mn.Contains("Underlay") || mn.Contains("Wrap") ? Color.cyan
                            : (mn.Contains("skirt") && !mn.Contains("noskirt")) ? Color.red
                            : mn.Contains("Legs") ? Color.green
                            : mn.Contains("Chest") ? Color.blue
                            : mn.Contains("Helm") ? Color.magenta
                            : mn.StartsWith("body") ? Color.yellow
                            : Color.white;
                        var orig = r.sharedMaterials;
                        recoloured.Add(new KeyValuePair<Renderer, Material[]>(r, orig));
                        var flat = new Material[orig.Length];
                        for (var i = 0; i < orig.Length; i++)
                        {
                            if (orig[i] == null) continue;
                            var m = new Material(orig[i]);
                            // Only the base texture is replaced, with plain white. The normal,
                            // metal, emission and style maps are cleared, so the flat colour shows
                            // without surface detail.
                            foreach (var pr in new[] {"_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_StyleTex"})
                                if (m.HasProperty(pr)) m.SetTexture(pr, pr == "_MainTex" ? Texture2D.whiteTexture : null);
                            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
                            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", col * 0.8f); m.EnableKeyword("_EMISSION"); }
                            flat[i] = m;
                        }
                        r.sharedMaterials = flat;
                    }
                }
                catch (Exception e)
                {
                    log.Add(prefix + " idshots: " + e.Message);
                }
            }

            try
            {
                c.targetTexture = rt;
                foreach (var v in views)
                {
                    try
                    {
                        var bone = bones.FirstOrDefault(x => x.name == v.Bone);
                        var target = bone != null ? bone.position : root.position + Vector3.up;
                        // The horizontal part is scaled by cos(pitch) and the up part by
                        // sin(pitch), which gives a unit vector. For example, a pitch of 55 at
                        // 0.95 m puts the camera about 0.78 m above the bone and 0.54 m out from
                        // it.
                        var dir2 = Quaternion.AngleAxis(v.Yaw, Vector3.up) * root.forward * Mathf.Cos(v.Pitch * Mathf.Deg2Rad) +
                                   Vector3.up * Mathf.Sin(v.Pitch * Mathf.Deg2Rad);
                        dir2.Normalize();
                        go.transform.position = target + dir2 * v.Dist;
                        go.transform.LookAt(target);
                        // The light shines from the camera towards the target, tilted slightly
                        // downwards, so each tile is lit from its own viewpoint.
                        lit.transform.rotation = Quaternion.LookRotation(-dir2 + Vector3.down * 0.35f);
                        c.Render();
                        RenderTexture.active = rt;
                        shot.ReadPixels(new Rect(0, 0, TW, TH), 0, 0);
                        shot.Apply();
                        Tiles.Add(shot.GetPixels32());
                    }
                    catch (Exception e)
                    {
                        log.Add(prefix + " " + v.Name + ": " + e.Message);
                        // A failed view still adds a blank tile, so the later tiles keep their
                        // places in the sheet.
                        Tiles.Add(new Color32[TH * TW]);
                    }
                }
            }
            finally
            {
                foreach (var kv in recoloured)
                {
                    try
                    {
                        if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
                    }
                    catch (Exception) { }
                }
                RenderTexture.active = savedTarget;
                c.targetTexture = null;
                UnityEngine.Object.Destroy(go);
                UnityEngine.Object.Destroy(litGo);
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(shot);
            }
        }

        /// <summary>
        /// Uses the same direction formula as Shoot, taking yaw and pitch from PicYaw and PicPitch
        /// at index k. For example, k = 0 places the camera about 0.44 m above the aim point at 4.2
        /// m.
        /// </summary>
        private static Vector3 PicCam(Player player, Vector3 c, int k)
        {
            var dir = Quaternion.AngleAxis(PicYaw[k], Vector3.up) * player.transform.forward * Mathf.Cos(PicPitch[k] * Mathf.Deg2Rad) +
                      Vector3.up * Mathf.Sin(PicPitch[k] * Mathf.Deg2Rad);
            dir.Normalize();
            var p = c + dir * PicDist;
            // Never level with or under the ground
            try
            {
                var g = ZoneSystem.instance.GetGroundHeight(p);
                // The camera stays at least 0.7 m above the ground at its own position. Over a
                // rise 1 m higher than the computed point, it is lifted to ground height plus 0.7
                // m.
                if (p.y < g + 0.7f) p.y = g + 0.7f;
            }
            catch (Exception)
            {
            }

            return p;
        }

        // Creatures within 80 m of the character
        private static int KillNearby(Player player)
        {
            return KillWithin(player, 80f);
        }

        // Kills every creature within the radius that is neither a player nor tamed, through the game's own damage
        private static int KillWithin(Player player, float radius)
        {
            int n = 0;
            try
            {
                // The loop runs over a copy, so any change to the game's own list while damage is
                // dealt does not affect it.
                foreach (var c in new List<Character>(Character.GetAllCharacters()))
                {
                    if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                    if (Vector3.Distance(c.transform.position, player.transform.position) > radius) continue;
                    var h = new HitData();
                    // Huge damage goes through the game's normal Damage call. The count includes
                    // every character hit, whether or not it died.
                    h.m_damage.m_damage = 10000000f;
                    h.m_point = c.transform.position;
                    c.Damage(h);
                    n++;
                }
            }
            catch (Exception)
            {
            }

            return n;
        }

        private static bool IsArmor(ItemDrop.ItemData i)
        {
            // Helmet, chest, legs and shoulder items count as armour for the undressing in Run.
            var t = i.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Base folder that holds the command files under agent and the output under shots.
        /// </summary>
        private const string Root = @"C:\PeltaLixArmor\debug";
        private static bool _busy;

        public static bool Pending()
        {
            try
            {
                // Only checks whether the file exists, and any IO error counts as no pending work.
                return File.Exists(Path.Combine(Root, "agent", "review_shots.trigger"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Busy => _busy;

        public static void Poll(MonoBehaviour host)
        {
            // Does nothing while a run is active, so a new command file waits until Run has
            // cleared _busy.
            if (_busy) return;
            try
            {
                var trigger = Path.Combine(Root, "agent", "review_shots.trigger");
                // Nothing starts until a local player and ObjectDB exist, and the file stays in
                // place until then.
                if (!File.Exists(trigger) || Player.m_localPlayer == null || ObjectDB.instance == null) return;
                var lines = File.ReadAllLines(trigger);
                // The file is deleted before the run starts, so each command file is handled only
                // once.
                File.Delete(trigger);
                _busy = true;
                host.StartCoroutine(Run(lines));
            }
            catch (Exception)
            {
            }
        }

        private static IEnumerator Run(string[] lines)
        {
            var log = new List<string>();
            // All output goes to the shots folder, which is created when missing.
            var dir = Path.Combine(Root, "shots");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
            }

            try
            {
                foreach (var n in Directory.GetFiles(dir))
                    File.Delete(n); // old captures must not look like new ones
            }
            catch (Exception)
            {
            }

            var player = Player.m_localPlayer;
            // Waits 10 s before parsing, giving the game time after the command file appeared.
            yield return new WaitForSeconds(10f);
            // By default every pose except rain is shot. A poses line replaces the whole set, and
            // rain is shot only when listed.
            var poses = new HashSet<string> {"idle", "crouch", "walk", "block", "run"};
            var quit = false;
            var dump = false;
            var ft = false;
            var ftLines = new List<string>();

            var vs0 = QualitySettings.vSyncCount;
            var tf0 = Application.targetFrameRate;
            var outfits = new List<string[]>();
            foreach (var line in lines)
            {
                // Words are split on spaces and tabs. Blank lines and lines starting with # are
                // skipped.
                var words = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                // quit, poses, dump and ft are settings read before anything runs. Every other
                // line, nodump included, is queued and handled in file order, so nodump only
                // affects the lines after it.
                if (words[0] == "quit") quit = true;
                else if (words[0] == "poses") poses = new HashSet<string>(words.Skip(1));
                else if (words[0] == "dump") dump = true;
                else if (words[0] == "ft") ft = true;
                else if (words[0] == "nodump")
                {
                    outfits.Add(words);
                }
                else outfits.Add(words);
            }

            var pc = player.GetComponent<PlayerController>();
            const System.Reflection.BindingFlags fb = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
            // Movement, running, blocking and crouching are driven through these fields by
            // reflection. A missing move or run field skips the moving poses, and a missing crouch
            // field skips the crouch pose.
            var fMove = typeof(Character).GetField("m_moveDir", fb);
            var fRun = typeof(Character).GetField("m_run", fb);
            var fBlock = (typeof(Character).GetField("m_blocking", fb) ?? typeof(Humanoid).GetField("m_blocking", fb));
            var fCrouch = typeof(Player).GetField("m_crouchToggled", fb);
            log.Add("fields: move " + (fMove != null) + " run " + (fRun != null) + " block " + (fBlock != null) + " crouch " + (fCrouch != null));

            // Runs only on the test character
            var charName = "";
            try
            {
                charName = player.GetPlayerName();
            }
            catch (Exception)
            {
            }

            // The run goes on only when the character's name contains the marker checked here, in
            // any case. Otherwise only the refusal is logged.
            if (!charName.ToLowerInvariant().Contains("tsting"))
            {
                // Only the test character is changed and photographed
                log.Add("NOT RUN: the character is '" + charName + "', not the test character");
                try
                {
                    File.WriteAllLines(Path.Combine(dir, "log.txt"), log.ToArray());
                }
                catch (Exception)
                {
                }

                if (quit)
                    try
                    {
                        // Asks for a save and quit through the agent folder when the command file
                        // contained quit, even though nothing was photographed.
                        File.WriteAllText(Path.Combine(Root, "agent", "save_quit.trigger"), "x");
                    }
                    catch (Exception)
                    {
                    }

                _busy = false;
                yield break;
            }

            // No picture may contain a corpse
            try
            {
                player.SetGodMode(true);
            }
            catch (Exception)
            {
            }

            try
            {
                player.SetGhostMode(true);
            }
            catch (Exception)
            {
            }

            // Clears creatures within 80 m once at the start. Each outfit clears again before it
            // is dressed.
            var killed = KillNearby(player);
            log.Add("ghost mode on, " + killed + " creatures nearby removed");
            try
            {
                var env = EnvMan.instance;
                if (env != null)
                {
                    var fOn = typeof(EnvMan).GetField("m_debugTimeOfDay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var fT = typeof(EnvMan).GetField("m_debugTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (fOn != null && fT != null)
                    {
                        fOn.SetValue(env, true);
                        // The time of day comes from the development value shots.tod, defaulting
                        // to 0.5.
                        fT.SetValue(env, Dev.Get("shots.tod", 0.5f));
                        log.Add("time of day fixed at " + Dev.Get("shots.tod", 0.5f));
                    }
                    else log.Add("time of day: fields not found");
                }
            }
            catch (Exception e)
            {
                log.Add("time of day: " + e.Message);
            }

            if (ft)
            {
                // Turns off vsync and the frame cap so that measured frame times are not held to
                // the display rate. Both are restored after the last outfit.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                ftLines.Add("name\tequip_ms\tworst_frame_after_equip_ms\tstand_avg_ms\tstand_p99_ms\tstand_max_ms\tstand_gc0\trun_avg_ms\trun_p99_ms\trun_max_ms\trun_gc0");
            }

            foreach (var outfit in outfits)
            {
                // Stops when the local player is no longer the character the run started with.
                if (Player.m_localPlayer != player) break;
                // No creatures in the pictures
                KillNearby(player);
                var nm = outfit[0];
                double ftEquipMs = 0;
                // Only the modpic branch ends with continue. After any other command word, the
                // line also goes through the undressing, dressing and photographing steps below,
                // using the command word as the outfit name and its other words as item names.
                if (nm == "samespot")
                {
                    SameSpot = true;
                    log.Add("samespot: all pictures at the first good spot");
                }
                else if (nm == "clearmod")
                {
                    var inv = player.GetInventory();
                    var n = 0;
                    foreach (var it in inv.GetAllItems().ToList())
                    {
                        if (it == null || it.m_dropPrefab == null) continue;
                        var pn = it.m_dropPrefab.name;
                        // Removes carried pieces whose prefab name starts with Armor, Cape or
                        // Helmet and contains one of the listed set names, unequipping them first.
                        if (!(pn.StartsWith("Armor") || pn.StartsWith("Cape") || pn.StartsWith("Helmet"))) continue;
                        if (!new[] {"NorseBone", "NoreBlackForest", "Mirewarden", "Fellwalker", "Vellfari", "Huldr", "Thokufari", "Glodvard"}.Any(s => pn.Contains(s))) continue;
                        if (it.m_equipped) player.UnequipItem(it, false);
                        inv.RemoveItem(it);
                        n++;
                    }
                    log.Add("clearmod: " + n + " piece(s) removed");
                    yield return null;
                }
                else if (nm == "warmnow")
                {
                    foreach (var idW in outfit.Skip(1))
                    {
                        var inv = player.GetInventory();
                        // Adds one copy of each named item that is not already carried. It then
                        // times the call below and logs the count it returns.
                        if (!inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == idW))
                        {
                            var p = ObjectDB.instance.GetItemPrefab(idW);
                            if (p != null) inv.AddItem(p, 1); else log.Add("warmnow: no item " + idW);
                        }
                    }

                    var wnSw = System.Diagnostics.Stopwatch.StartNew();
                    var changed = EquipWarm.WarmCarried(player, false);
                    log.Add("warmnow: " + changed + " carried piece(s) in " + wnSw.ElapsedMilliseconds + " ms");
                    yield return null;
                }
                else if (nm == "warm")
                {
                    var wantW = outfit.Skip(1).ToList();
                    var wr = EquipWarm.Fit(player, wantW);
                    while (wr.MoveNext()) yield return wr.Current;
                    log.Add("warm: " + string.Join(" ", wantW.ToArray()) + " done");
                }
                else if (nm == "set")
                {
                    foreach (var k in outfit.Skip(1))
                    {
                        // A word clear empties Dev.V. Words of the form key=value set a float
                        // parsed with the invariant culture, so a=1.5 sets a to 1.5, while a=1,5
                        // or a word without = is ignored.
                        if (k == "clear") { Dev.V.Clear(); continue; }
                        var e = k.IndexOf('=');
                        float fv;
                        if (e > 0 && float.TryParse(k.Substring(e + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fv))
                            Dev.V[k.Substring(0, e)] = fv;
                    }

                    HuldrSkirt.ResetDev();
                    LegFit.ResetDev();
                    log.Add("set: " + string.Join(" ", Dev.V.Select(x => x.Key + "=" + x.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
                }
                else if (nm == "nodump")
                {
                    dump = false;
                }
                else if (nm == "modpic")
                {
                    // modpic <name> <biome> <weapon,weapon,...> <item> <item> ...  - teleport to a spot, dress the character, photograph
                    var mp = ModPic(player, outfit, dir, log);
                    while (mp.MoveNext()) yield return mp.Current;
                    try
                    {
                        File.WriteAllLines(Path.Combine(dir, "modpic_log.txt"), log.ToArray());
                    }
                    catch (Exception)
                    {
                    }

                    if (Player.m_localPlayer != player) { log.Add("player gone, stopping"); break; }
                    continue;
                }

                // Take off what is worn before the new outfit goes on
                try
                {
                    var inv = player.GetInventory();
                    // Unequips armour, weapons, shields, tools, torches and utility items. Other
                    // worn things stay on.
                    foreach (var it in inv.GetAllItems().Where(i => i.m_equipped && (IsArmor(i) || i.IsWeapon() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)).ToList())
                        player.UnequipItem(it, false);
                }
                catch (Exception e)
                {
                    log.Add("unequip: " + e.Message);
                }

                yield return new WaitForSeconds(0.5f);

                // Equip by add-and-equip rather than by slot swapping
                foreach (var id in outfit.Skip(1))
                    try
                    {
                        var inv = player.GetInventory();
                        // Reuses a carried copy matched by drop prefab name, or adds one from
                        // ObjectDB. The equip time of all items is added up for the frame-time
                        // row.
                        var it = inv.GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == id);
                        if (it == null)
                        {
                            var prefab = ObjectDB.instance.GetItemPrefab(id);
                            if (prefab == null)
                            {
                                log.Add(id + ": no such item");
                                continue;
                            }

                            inv.AddItem(prefab, 1);
                            it = inv.GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == id);
                        }

                        if (it == null)
                        {
                            log.Add(id + ": could not be added");
                            continue;
                        }

                        var esw = System.Diagnostics.Stopwatch.StartNew();
                        var equipped = player.EquipItem(it, false);
                        esw.Stop();
                        ftEquipMs += esw.Elapsed.TotalMilliseconds;
                        log.Add(nm + ": " + id + " equipped " + equipped);
                    }
                    catch (Exception e)
                    {
                        log.Add(id + ": " + e.Message);
                    }

                var ftWorst = 0f;
                // When measuring, the worst unscaled frame time over 4 s after dressing is kept.
                // Otherwise there is a plain 4 s wait in game time.
                if (ft)
                {
                    // The worst frame time in the seconds after the equip
                    var ta = Time.unscaledTime;
                    while (Time.unscaledTime - ta < 4f)
                    {
                        yield return null;
                        if (Time.unscaledDeltaTime > ftWorst) ftWorst = Time.unscaledDeltaTime;
                    }
                }
                else yield return new WaitForSeconds(4f);
                // The standing position is kept so the running and moving phases can put the
                // character back afterwards.
                var start = player.transform.position;
                if (ft)
                {
                    var row = new System.Text.StringBuilder(nm + "\t" + ftEquipMs.ToString("0") + "\t" + (ftWorst * 1000f).ToString("0.0"));
                    // Two 5 s phases: first standing still, then running forward with the player
                    // controller off while the move and run fields are set every frame.
                    for (var phase = 0; phase < 2; phase++)
                    {
                        var smp = new List<float>(4096);
                        // Standing still first, then running
                        var gc0 = GC.CollectionCount(0);
                        var ta = Time.unscaledTime;
                        if (phase == 1 && pc != null) pc.enabled = false;
                        while (Time.unscaledTime - ta < 5f && Player.m_localPlayer == player)
                        {
                            if (phase == 1)
                                try
                                {
                                    fMove.SetValue(player, player.transform.forward);
                                    fRun.SetValue(player, true);
                                }
                                catch (Exception) { }

                            yield return null;
                            // Duration of the frame just finished
                            smp.Add(Time.unscaledDeltaTime * 1000f);
                        }

                        if (phase == 1)
                        {
                            try
                            {
                                fMove.SetValue(player, Vector3.zero);
                                fRun.SetValue(player, false);
                            }
                            catch (Exception) { }

                            if (pc != null) pc.enabled = true;
                        }

                        smp.Sort();
                        float avg = 0;
                        foreach (var x in smp) avg += x;
                        // Appends the average, the 99th percentile, the maximum and the GC count
                        // in the header's order. With 300 samples, the percentile index is
                        // min(299, 297) = 297 in the sorted list.
                        row.Append("\t" + (smp.Count > 0 ? avg / smp.Count : 0f).ToString("0.00") + "\t" + (smp.Count > 0 ? smp[Mathf.Min(smp.Count - 1, (int)(smp.Count * 0.99f))] : 0f).ToString("0.00") + "\t" + (smp.Count > 0 ? smp[smp.Count - 1] : 0f).ToString("0.0") + "\t" + (GC.CollectionCount(0) - gc0));
                        if (phase == 1)
                        {
                            yield return new WaitForSeconds(0.6f);
                            try
                            {
                                var rb = player.GetComponent<Rigidbody>();
                                // Puts both the body and the transform back at the start after the
                                // running phase.
                                if (rb != null) { rb.position = start; rb.linearVelocity = Vector3.zero; }
                                player.transform.position = start;
                            }
                            catch (Exception) { }

                            yield return new WaitForSeconds(1.0f);
                        }
                    }

                    ftLines.Add(row.ToString());
                    // The frame-time file is rewritten after every outfit, so the rows measured so
                    // far survive if a later one fails.
                    try { File.WriteAllLines(Path.Combine(Root, "shots", "frametime.txt"), ftLines.ToArray()); } catch (Exception) { }
                }

                var rot0 = player.transform.rotation;
                // Lights within 6 m and the character's own particle effects are switched off for the shots;
                // effects that carry the mod's or an item's name keep theirs
                try
                {
                    // The names to keep are derived as in ShootPic. Here the lights are taken
                    // within 6 m of the character's feet, and only particles on the character
                    // itself are turned off.
                    var dkeep = new List<string>();
                    dkeep.Add("ArmorSet");
                    foreach (var did in outfit.Skip(1))
                    {
                        dkeep.Add(did);
                        var s = did;
                        foreach (var pre in new[] {"Helmet", "Armor", "Cape"})
                            if (s.StartsWith(pre)) s = s.Substring(pre.Length);
                        foreach (var post in new[] {"Chest", "Legs"})
                            if (s.EndsWith(post)) s = s.Substring(0, s.Length - post.Length);
                        if (s.Length > 3) dkeep.Add(s);
                    }

                    var ownNames = dkeep.ToArray();
                    var offNames = new List<string>();
                    foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                        if (l != null && l.enabled && l.type != LightType.Directional && Vector3.Distance(l.transform.position, player.transform.position) < 6f
                            && !OwnFx(l.transform, ownNames))
                        {
                            l.enabled = false;
                            offNames.Add(l.name);
                        }

                    foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
                        if (ps != null && ps.enabled && ps.transform.root == player.transform.root && !OwnFx(ps.transform, ownNames))
                        {
                            ps.enabled = false;
                            offNames.Add(ps.name);
                        }

                    if (offNames.Count > 0)
                        log.Add(nm + ": lights/effects off: " + string.Join(", ", offNames.Distinct().Take(10).ToArray()));
                }
                catch (Exception e)
                {
                    log.Add("fx off: " + e.Message);
                }

                if (poses.Contains("idle"))
                {
                    // Waits for the end of the frame before Shoot runs. Each pose is shot, saved
                    // as one sheet and dumped when dump is on.
                    yield return new WaitForEndOfFrame();
                    Shoot(player, dir, nm + "_idle", IdleViews, log);
                    Save(dir, nm + "_idle", log);
                    if (dump) Dump(player, dir, nm + "_idle", log);
                }

                if (poses.Contains("rain"))
                {
                    var semR = player.GetSEMan();
                    var wetH = "Wet".GetStableHashCode();
                    var coldH = "Cold".GetStableHashCode();
                    var animR = player.GetComponent<ZSyncAnimation>();
                    // Reapplies Wet and Cold and the cold animation flag 25 times at 0.2 s
                    // intervals, about 5 s. The pictures use the idle views under the _rain
                    // suffix, and all three are removed afterwards.
                    for (var wet = 0; wet < 25; wet++)
                    {
                        try
                        {
                            semR.AddStatusEffect(wetH, true);
                            semR.AddStatusEffect(coldH, true);
                            if (animR != null) animR.SetBool("cold", true);
                        }
                        catch (Exception) { }

                        yield return new WaitForSeconds(0.2f);
                    }

                    try
                    {
                        if (animR != null) animR.SetBool("cold", true);
                    }
                    catch (Exception) { }

                    yield return new WaitForEndOfFrame();
                    log.Add(nm + " rain: wet " + semR.HaveStatusEffect(wetH) + ", cold " + semR.HaveStatusEffect(coldH) + ", anim " + (animR != null));
                    Shoot(player, dir, nm + "_rain", IdleViews, log);
                    Save(dir, nm + "_rain", log);
                    if (dump) Dump(player, dir, nm + "_rain", log);
                    try
                    {
                        semR.RemoveStatusEffect(wetH, true);
                        semR.RemoveStatusEffect(coldH, true);
                        if (animR != null) animR.SetBool("cold", false);
                    }
                    catch (Exception) { }

                    yield return new WaitForSeconds(1.5f);
                }

                if (poses.Contains("crouch") && fCrouch != null)
                {
                    // Keeps the crouch field set for 15 × 0.2 s = 3 s before the crouch views are
                    // shot.
                    for (var i = 0; i < 15; i++)
                    {
                        try
                        {
                            fCrouch.SetValue(player, true);
                        }
                        catch (Exception) { }

                        yield return new WaitForSeconds(0.2f);
                    }

                    try
                    {
                        fCrouch.SetValue(player, true);
                    }
                    catch (Exception) { }

                    yield return new WaitForEndOfFrame();
                    Shoot(player, dir, nm + "_crouch", CrouchViews, log);
                    Save(dir, nm + "_crouch", log);
                    if (dump) Dump(player, dir, nm + "_crouch", log);
                    try
                    {
                        fCrouch.SetValue(player, false);
                    }
                    catch (Exception) { }

                    yield return new WaitForSeconds(1.5f);
                }

                var moved = new[] {"walk", "block", "run"};
                for (var mi = 0; mi < moved.Length; mi++)
                {
                    var mode = moved[mi];
                    if (!poses.Contains(mode) || fMove == null || fRun == null) continue;
                    if (pc != null) pc.enabled = false;
                    // walk also sets the crouch field, so the walk pose is taken crouched.
                    if (mode == "walk" && fCrouch != null) try { fCrouch.SetValue(player, true); } catch (Exception) { }
                    var ta = Time.time;
                    int phase = 0;
                    var first = mode == "run" ? 1.0f : 1.4f;
                    var step = mode == "run" ? 0.37f : 0.43f;
                    var shots = mode == "block" ? 2 : 4;
                    // Shot p is taken once elapsed time passes first + step × p. For walk that is
                    // at 1.4, 1.83, 2.26 and 2.69 s, and the loop ends at 3.32 s. For run, the
                    // shots come at 1.0, 1.37, 1.74 and 2.11 s.
                    while (Time.time - ta < first + step * shots + 0.2f && Player.m_localPlayer == player)
                    {
                        try
                        {
                            // During block, the move direction stays zero until the first shot is
                            // taken, so shot 0 shows the character blocking while standing.
                            fMove.SetValue(player, mode == "block" && phase == 0 ? Vector3.zero : player.transform.forward);
                            fRun.SetValue(player, mode == "run");
                            if (mode == "block" && fBlock != null) fBlock.SetValue(player, true);
                        }
                        catch (Exception) { }

                        if (Time.time - ta > first + step * phase && phase < shots)
                        {
                            yield return new WaitForEndOfFrame();
                            Shoot(player, dir, nm + "_" + mode + phase, MoveViews, log);
                            // Only walk shots 1 and 3 are dumped, as _walk1 and _walk3.
                            if (dump && (mode == "walk") && (phase == 1 || phase == 3)) Dump(player, dir, nm + "_" + mode + phase, log);
                            phase++;
                        }

                        yield return null;
                    }

                    // One sheet per moving pose holds all its shots: 4 × 16 tiles for walk and
                    // run, and 2 × 16 for block.
                    Save(dir, nm + "_" + mode, log);
                    try
                    {
                        fMove.SetValue(player, Vector3.zero);
                        fRun.SetValue(player, false);
                        if (fBlock != null) fBlock.SetValue(player, false);
                        if (fCrouch != null) fCrouch.SetValue(player, false);
                    }
                    catch (Exception) { }

                    // Logs how far the character moved from the start and how many shots were
                    // taken, which can be fewer than planned if the loop stopped early.
                    log.Add(nm + " " + mode + ": moved " + Vector3.Distance(start, player.transform.position).ToString("0.0") + " m, " + phase + " shots");
                    if (pc != null) pc.enabled = true;
                    yield return new WaitForSeconds(0.6f);
                    try
                    {
                        var rb = player.GetComponent<Rigidbody>();
                        if (rb != null) { rb.position = start; rb.linearVelocity = Vector3.zero; }
                        // Puts the character back at the start position and facing before the next
                        // pose or outfit.
                        player.transform.position = start;
                        player.transform.rotation = rot0;
                    }
                    catch (Exception e)
                    {
                        log.Add("return: " + e.Message);
                    }

                    yield return new WaitForSeconds(1.5f);
                }
            }

            if (ft)
            {
                QualitySettings.vSyncCount = vs0;
                Application.targetFrameRate = tf0;
            }

            try
            {
                // God and ghost mode end here, including those set by ModPic.
                player.SetGodMode(false);
            }
            catch (Exception)
            {
            }

            try
            {
                player.SetGhostMode(false);
            }
            catch (Exception)
            {
            }

            log.Add("done " + DateTime.Now.ToString("HH:mm:ss"));
            try
            {
                // The log is written once at the end, replacing any earlier log.txt.
                File.WriteAllLines(Path.Combine(dir, "log.txt"), log.ToArray());
            }
            catch (Exception)
            {
            }

            if (quit)
                try
                {
                    File.WriteAllText(Path.Combine(Root, "agent", "save_quit.trigger"), "x");
                }
                catch (Exception)
                {
                }

            // Cleared only after the log and the quit request are written, so Poll waits until the
            // run is fully finished.
            _busy = false;
        }
    }
}
