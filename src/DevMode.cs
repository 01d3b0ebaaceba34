/*
 * Developer automation, switched on by marker files in the BepInEx config folder and read when the
 * class is first used. Three Harmony postfixes form a chain: after pre-init the LAN init scene
 * loads, the first non-init menu hosts a LAN game on its own save, and on the server StartOfRound
 * routes to the Fazbear level, starts the game and waits for landing. Launch then runs the audio
 * and stray-renderer scans and at most one scripted coroutine, picked by the first marker file
 * present. The scripts teleport the local player, set camera pitch through the reflected cameraUp
 * field, and write PNGs and logs under fazbear_shots. Update handles the hotkeys and must run
 * every frame, and the Invincible flag it toggles is what the KillPlayer prefix reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace LethalFazbear;

/// Developer shortcuts. Drop an empty file named lethalfazbear.dev in BepInEx/config to enable:
/// the host launches straight into the pizzeria, and function keys teleport to each area.
/// F8 toggles invincibility.
[HarmonyPatch]
internal static class DevMode
{
    /// <summary>
    /// Read once, during type initialization, so adding or removing the marker file only takes
    /// effect on the next game start. Every patch, the hotkeys in Update and the death block check
    /// this flag.
    /// </summary>
    public static readonly bool On = File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.dev"));
    /// <summary>
    /// Like On, this is fixed once when the type initializes.
    /// </summary>
    public static readonly bool Clean = File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.clean"));

    /// <summary>
    /// Postfix, so it runs after the game's own PreInitSceneScript.Start has finished.
    /// </summary>
    [HarmonyPatch(typeof(PreInitSceneScript), "Start"), HarmonyPostfix]
    static void PreInit()
    {
        if (!On)
            return;
        // Loads the LAN-mode init scene by name, without waiting for anything on the pre-init
        // screen.
        SceneManager.LoadScene("InitSceneLANMode");
    }

    /// <summary>
    /// MenuManager.Start runs for every menu scene, including the init scene, so the guards below
    /// decide which run does the hosting.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "Start"), HarmonyPostfix]
    static void Menu(MenuManager __instance)
    {
        // The init scene's MenuManager is skipped so hosting starts from the following menu. The
        // static hosted flag stops a later menu load from starting a second host.
        if (!On || hosted || __instance.isInitScene)
            return;
        hosted = true;
        __instance.StartCoroutine(Host());
    }

    /// <summary>
    /// Never reset, so there is at most one automatic host per game process.
    /// </summary>
    static bool hosted;

    /// <summary>
    /// The two-second wait gives the menu time to settle before hosting. The save name and lobby
    /// settings have to be written before StartHost, because hosting reads them from
    /// GameNetworkManager.
    /// </summary>
    static IEnumerator Host()
    {
        yield return new WaitForSeconds(2f);
        // A dedicated save name keeps dev runs apart from any other save file.
        GameNetworkManager.Instance.currentSaveFileName = "LCFazbearDev";
        GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("FazbearDev", false, "");
        Plugin.Log.LogInfo("[dev] hosting LAN game on save LCFazbearDev");
        GameNetworkManager.Instance.StartHost();
    }

    /// <summary>
    /// Runs once per process, guarded by launched, even if StartOfRound starts again later.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
    static void Ship(StartOfRound __instance)
    {
        if (!On || launched)
            return;
        launched = true;
        __instance.StartCoroutine(Launch(__instance));
    }

    /// <summary>
    /// Static and never cleared, like hosted.
    /// </summary>
    static bool launched;

    /// <summary>
    /// Waits 4 s after StartOfRound.Start, changes level, waits 2 s, starts the game and polls for
    /// landing. It then waits 3 s, runs the diagnostics and finally one scripted tour.
    /// </summary>
    static IEnumerator Launch(StartOfRound sor)
    {
        yield return new WaitForSeconds(4f);
        // Only the server changes the level and starts the game, so clients stop here. A run where
        // FazbearMoon.Level was never set up also stops.
        if (!sor.IsServer || FazbearMoon.Level == null)
            yield break;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Passes the terminal's current group credits along with the level change, or 60 when the
        // scene has no Terminal.
        sor.ChangeLevelServerRpc(FazbearMoon.Level.levelID, terminal != null ? terminal.groupCredits : 60);
        yield return new WaitForSeconds(2f);
        Plugin.Log.LogInfo("[dev] landing on 87-Fazbear");
        sor.StartGame();
        // The loop polls every 0.5 s. After 120 polls (60 s) it gives up, and the rest still runs
        // even if the ship never reported landing.
        float wait = 0;
        while (!sor.shipHasLanded && wait < 60f)
        {
            wait += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }

        yield return new WaitForSeconds(3f);
        // Optional marker. DumpAudio lists every loaded clip to clips.txt.
        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.dumpaudio")))
            DumpAudio();
        // These two scans always run once landing is reached or the wait times out.
        LogSounds();
        ScanStray();
        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.elevdump")))
            DumpElevator();
        // The markers are checked in a fixed order: posters, rooms, inspect, follow, js, anim,
        // then fright or tour. Each branch ends with yield break, so only the first marker found
        // runs its script.
        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.posters")))
        {
            yield return PosterTour();
            yield break;
        }

        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.rooms")))
        {
            yield return Rooms();
            yield break;
        }

        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.inspect")))
        {
            yield return Inspect();
            yield break;
        }

        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.follow")))
        {
            yield return FollowTest();
            yield break;
        }

        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.js")))
        {
            yield return JumpscareGallery();
            yield break;
        }

        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.anim")))
        {
            yield return AnimGallery();
            yield break;
        }

        // fright wins over tour. With neither marker present, Launch ends after the scans.
        if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.fright")))
            yield return FrightTour();
        else if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.tour")))
            yield return Tour(sor);
    }

    /// One walk-up shot in the Fright. Pitch applies after the placement frames.
    static IEnumerator FShot(PlayerControllerB me, Vector3 pos, float yaw, float pitch, string name)
    {
        // TpInside teleports and marks the player as inside, which the Fright shots need.
        TpInside(me, pos, yaw);
        // The pitch is written both to the private cameraUp field and to the camera transform. If
        // the field was not found, camUp is null and only the transform is set.
        camUp?.SetValue(me, pitch);
        me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
        yield return new WaitForSeconds(1.6f);
        // The pitch is set again after the 1.6 s wait, in case the player's own camera updates
        // changed it in the meantime.
        camUp?.SetValue(me, pitch);
        me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
        // A zero delay means CaptureLater only waits for the end of the current frame.
        yield return CaptureLater(0f, name);
        Plugin.Log.LogInfo($"[dev] shot {name} at {pos}");
        yield return new WaitForSeconds(0.4f);
    }

    /// Renderers of other mods' systems that have wandered into the stage area or near it,
    /// with anything that is clearly red, emissive red or blood-like listed so it can be
    /// removed from the asset pack instead of from us.
    static void ScanStray()
    {
        // Without a built pizzeria there is nothing to measure against, so the scan does nothing.
        PizzeriaBuilder pzr = PizzeriaBuilder.Current;
        if (pzr == null)
            return;
        // This placeholder starts at the root with zero size and is replaced by the first BSP
        // renderer's bounds. That keeps the root point itself out of the union unless it lies
        // inside the BSP geometry.
        Bounds pzb = new(pzr.Root.position, Vector3.zero);
        bool got = false;
        foreach (MeshRenderer r in pzr.Root.GetComponentsInChildren<MeshRenderer>())
            if (r.gameObject.name.StartsWith("BSP"))
            {
                // Example: BSP bounds spanning x 0..10 and x 8..20 merge into one box spanning x
                // 0..20. Other renderers under the root do not widen it.
                if (!got) { pzb = r.bounds; got = true; }
                else pzb.Encapsulate(r.bounds);
            }

        Plugin.Log.LogInfo($"[dev] stray scan: pizzeria bounds {pzb.center} size {pzb.size}");
        int n = 0;
        // Checks every renderer in the scene. Disabled renderers, inactive objects and particle
        // renderers are ignored.
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer)
                continue;
            Bounds b = r.bounds;
            // Only renderers whose world bounds overlap the pizzeria's BSP box are considered.
            if (!pzb.Intersects(b))
                continue;
            string path = r.name;
            // Builds the full hierarchy path by prepending each parent, for example
            // "Root/Props/Chair". The path filters below test it with substring checks.
            for (Transform t = r.transform.parent; t != null; t = t.parent)
                path = t.name + "/" + path;
            bool ours = r.transform.IsChildOf(pzr.Root);
            Vector3 s = b.size;
            // A thin sheet: the smallest axis is under 5 cm and the largest over 1.5 m. Example: a
            // size of (0.02, 2, 3) gives thin 0.02 and big 3, so it counts as a wall.
            float thin = Mathf.Min(s.x, Mathf.Min(s.y, s.z));
            float big = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            bool wall = thin < 0.05f && big > 1.5f;
            string mat = r.sharedMaterial != null ? r.sharedMaterial.name : "-";
            // Red means an emissive colour with red above 0.5 and green below 0.3, whatever the
            // blue. Example: (0.8, 0.1, 0.9) counts.
            bool red = r.sharedMaterial != null && r.sharedMaterial.HasProperty("_EmissiveColor") &&
                       r.sharedMaterial.GetColor("_EmissiveColor").r > 0.5f &&
                       r.sharedMaterial.GetColor("_EmissiveColor").g < 0.3f;
            // Renderers under the pizzeria root are skipped unless they are thin sheets outside
            // Poster and BSP paths, or red. Renderers from elsewhere always get past this check.
            if (ours && !(wall && !path.Contains("Poster") && !path.Contains("BSP")) && !red)
                continue;
            // Player body parts that overlap the building are left out of the report.
            if (path.Contains("PlayerPhysicsBox"))
                continue;
            if (path.Contains("Player") && path.Contains("ScavengerModel"))
                continue;
            Plugin.Log.LogInfo($"[dev] stray: {(ours ? "ours" : "OTHER")} {path} mat {mat} at {b.center} size {s}{(red ? " RED" : "")}");
            // n goes up after each logged line, so at most 151 stray lines are written before the
            // loop stops.
            if (++n > 150)
                break;
        }
    }

    /// Logs the environment and red renderers, screenshots every glass door from both sides,
    /// and writes the game's scream and roar sounds out as wavs for inspection.
    static IEnumerator Inspect()
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        // First pass: logs environment renderers, and any renderer that looks red, with layer,
        // material and world bounds.
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer)
                continue;
            string path = r.name;
            for (Transform t = r.transform.parent; t != null; t = t.parent)
                path = t.name + "/" + path;
            // Environment is decided only by substrings of the hierarchy path.
            bool env = path.StartsWith("Environment/") || path.Contains("LightsContainer") ||
                       path.Contains("MapPropsContainer") || path.Contains("ItemShip");
            bool red = false;
            // Any one of the renderer's materials can make it red: a name containing "red" in any
            // case, or an emissive colour whose red is above 0.3 and more than twice both green
            // and blue. Example: (0.5, 0.2, 0.1) passes, but (0.5, 0.3, 0.1) does not, since 0.5 <
            // 0.6.
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null)
                    continue;
                if (m.name.ToLowerInvariant().Contains("red"))
                    red = true;
                if (!m.HasProperty("_EmissiveColor"))
                    continue;
                Color ec = m.GetColor("_EmissiveColor");
                if (ec.r > 0.3f && ec.r > ec.g * 2 && ec.r > ec.b * 2)
                    red = true;
            }

            // A renderer is logged if it is red, or if it is environment outside ScrapIconMap.
            if ((!env || path.Contains("ScrapIconMap")) && !red)
                continue;
            Plugin.Log.LogInfo($"[dev] look: {(red ? "RED " : "")}{path} layer {r.gameObject.layer} mat {(r.sharedMaterial != null ? r.sharedMaterial.name : "-")} at {r.bounds.center} size {r.bounds.size}");
        }

        // Doors: screenshot the glass ones from both sides.
        int i = 0;
        // Second pass: a renderer qualifies only if it has at least a parent and a grandparent,
        // its root name starts with FancyDoorMapModelGlass, and it is itself named DoorMesh.
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled || r.transform.parent == null || r.transform.parent.parent == null)
                continue;
            Transform root = r.transform.root;
            if (!root.name.StartsWith("FancyDoorMapModelGlass") || r.name != "DoorMesh")
                continue;
            Vector3 center = r.bounds.center;
            Vector3 size = r.bounds.size;
            // The door's thinner horizontal axis is taken as its normal. Example: a size of (0.1,
            // 3, 2) has x < z, so n is Vector3.right.
            Vector3 n = size.x < size.z ? Vector3.right : Vector3.forward;
            foreach (float side in new[] { 1f, -1f })
            {
                // Stands 3 m out on each side at the root's height, facing back toward the door.
                // The shots are saved as g_<i>_a and g_<i>_b.
                Vector3 at = new Vector3(center.x, root.position.y, center.z) + n * side * 3f;
                Tp(me, at, Quaternion.LookRotation(-n * side).eulerAngles.y);
                yield return CaptureLater(1f, $"g_{i}_{(side > 0f ? "a" : "b")}");
            }

            Plugin.Log.LogInfo($"[dev] glass door {i} at {center}");
            // i counts only doors that matched, so shot indices run 0, 1, 2… without gaps.
            i++;
        }

        // Fixed list of game clip names, looked up through FnafAudio.Lethal. Names that do not
        // resolve are logged as missing.
        foreach (string clip in new[]
                 {
                     "Scream1", "PhoneScream", "LeapScreamV2", "PumaScreamingB", "MeteorScream1",
                     "LongRoar1", "ShortRoar1", "Roar", "ScreamOutsideShip1", "KillPlayerSpring",
                     "NutcrackerAngry", "BabyBirdScream2", "SandWormRoar", "FGiantEatPlayerSFX", "MaskLaugh1",
                     "MaskLaugh2", "Laugh1", "Laugh2", "laugh", "SnowmanLaugh2",
                     "growl", "BWGrowl", "CawScream1", "PumaGrowl1"
                 })
        {
            AudioClip c = FnafAudio.Lethal(clip);
            if (c == null)
            {
                Plugin.Log.LogInfo($"[dev] wav {clip}: missing");
                continue;
            }

            // WriteWav throws when GetData fails or the file cannot be written. Catching here lets
            // the remaining clips still be exported.
            try
            {
                WriteWav(Path.Combine(BepInEx.Paths.BepInExRootPath, "fazbear_shots", $"lc_{clip}.wav"), c);
                Plugin.Log.LogInfo($"[dev] wav {clip}: {c.length:F2}s {c.channels}ch {c.frequency}Hz");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"[dev] wav {clip}: {e.Message}");
            }
        }

        Plugin.Log.LogInfo("[dev] inspect done");
    }

    /// Screenshots each arrival spot in four directions, then the posters, the pizzas, the front,
    /// the golden bear and a ride down in the lift.
    static IEnumerator Rooms()
    {
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        // The lamp is parented to the camera so it lights whatever the view faces. It is destroyed
        // when the run ends.
        GameObject lamp = new("dev lamp");
        lamp.transform.SetParent(me.gameplayCamera.transform, false);
        HDAdditionalLightData l = lamp.AddHDLight(HDLightTypeAndShape.Point);
        l.SetIntensity(25, LightUnit.Candela);
        l.SetRange(30);
        // These spots are world coordinates, not offsets from the pizzeria root. Each is shot at
        // headings 0, 90, 180 and 270, giving 24 files named r_0_000 to r_5_270.
        Vector3[] spots =
        [
            new Vector3(-86, -1.3f, -45),
            new Vector3(-80, -1.3f, -38),
            new Vector3(-112, -1.3f, -41),
            new Vector3(-100, -1.3f, -38),
            new Vector3(-122, -1.3f, -32),
            new Vector3(-47, -1.3f, -21)
        ];
        for (int i = 0; i < spots.Length; i++)
            for (int ry = 0; ry < 360; ry += 90)
            {
                Tp(me, spots[i], ry);
                // Set after Tp, so the view pitch for each heading is fixed before the capture.
                camUp?.SetValue(me, -8f);
                yield return CaptureLater(0.8f, $"r_{i}_{ry:000}");
            }

        PizzeriaBuilder pzr = PizzeriaBuilder.Current;

        // A standing spot at one map point looking towards another, dropped onto the floor below.
        void Approach(Vector3 fromSrc, Vector3 atSrc, out Vector3 at, out float yaw)
        {
            at = pzr.MapW(fromSrc);
            Vector3 d = pzr.MapW(atSrc) - at;
            d.y = 0f;
            yaw = Quaternion.LookRotation(d.normalized).eulerAngles.y;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit fg, 5f, 256, QueryTriggerInteraction.Ignore))
                at = fg.point;
        }

        // Approach uses pzr, so every use of it is kept inside this null check.
        if (pzr != null && pzr.MapRoot != null)
        {
            // Logs each map mesh whose name contains POSTER or RULES, in any case. The alpha
            // cutoff reads -1 when the material has no _AlphaCutoff property.
            foreach (MeshRenderer r in pzr.MapRoot.GetComponentsInChildren<MeshRenderer>())
                if (r.name.ToUpperInvariant().Contains("POSTER") || r.name.ToUpperInvariant().Contains("RULES"))
                    Plugin.Log.LogInfo($"[dev] poster mesh {r.name} enabled {r.enabled} bounds {r.bounds.center} {r.bounds.size} verts {r.GetComponent<MeshFilter>().sharedMesh.vertexCount} mat {r.sharedMaterial?.shader?.name} cut {(r.sharedMaterial != null && r.sharedMaterial.HasProperty("_AlphaCutoff") ? r.sharedMaterial.GetFloat("_AlphaCutoff") : -1)}");

            // Only direct children of Props whose names start with pizza_ are reported.
            Transform props = pzr.MapRoot.Find("Props");
            if (props != null)
                for (int i = 0; i < props.childCount; i++)
                {
                    Transform p = props.GetChild(i);
                    if (!p.name.StartsWith("pizza_"))
                        continue;
                    Renderer r = p.GetComponentInChildren<Renderer>();
                    Plugin.Log.LogInfo($"[dev] pizza {p.name} at {p.position} rot {p.eulerAngles} up {p.up} fwd {p.forward} bounds {(r != null ? r.bounds.center + " " + r.bounds.size : "-")}");
                }

            // Each pair below means: stand on the floor at the first map point and face the
            // second. Pitch is reset to level before each capture.
            Approach(new Vector3(-1250, 620, 4), new Vector3(-1119, 620, 4), out Vector3 at, out float yaw);
            Tp(me, at, yaw);
            camUp?.SetValue(me, 0f);
            yield return CaptureLater(0.8f, "pizzas");
            Approach(new Vector3(-1150, 1440, 4), new Vector3(-1150, 1553, 4), out at, out yaw);
            Tp(me, at, yaw);
            camUp?.SetValue(me, 0f);
            yield return CaptureLater(0.8f, "pizzas2");
            Approach(new Vector3(-382, 1690, 4), new Vector3(-382, 1792, 4), out at, out yaw);
            Tp(me, at, yaw);
            camUp?.SetValue(me, 0f);
            yield return CaptureLater(0.8f, "poster1");
            Approach(new Vector3(-23, 1420, 4), new Vector3(-23, 1520, 4), out at, out yaw);
            Tp(me, at, yaw);
            camUp?.SetValue(me, 0f);
            yield return CaptureLater(0.8f, "poster2");

            // The front of the building, from inside and from outside.
            Vector3 front = pzr.MapW(new Vector3(413, 8, 4));
            Vector3 away = pzr.MapW(new Vector3(413, 200, 4)) - front;
            away.y = 0f;
            away.Normalize();
            Tp(me, front + away * 4f, Quaternion.LookRotation(-away).eulerAngles.y);
            yield return CaptureLater(0.8f, "front_in");
            Tp(me, front - away * 4f, Quaternion.LookRotation(away).eulerAngles.y);
            yield return CaptureLater(0.8f, "front_out");
        }

        // For each Yellow Bear there is one shot 3.5 m in front and one 2 m forward and 3 m to its
        // right (Cross(up, fwd)). Each looks back at the bear. With more than one bear, later
        // shots overwrite the same file names.
        foreach (AnimatronicAI a in AnimatronicAI.Active)
        {
            if (a.character != CharacterId.YellowBear)
                continue;
            Vector3 fwd = a.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Tp(me, a.transform.position + fwd * 3.5f, Quaternion.LookRotation(-fwd).eulerAngles.y);
            yield return CaptureLater(0.8f, "gold_front");
            Tp(me, a.transform.position + fwd * 2f + side * 3f, Quaternion.LookRotation(-(fwd * 2f + side * 3f)).eulerAngles.y);
            yield return CaptureLater(0.8f, "gold_side");
            Plugin.Log.LogInfo($"[dev] golden at {a.transform.position}");
        }

        // The lift part is skipped when no FrightLift exists or when the nolift marker is present.
        FrightLift lift = FrightLift.Current;
        if (lift != null && !File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.nolift")))
        {
            Vector3 car = lift.CarCenter;
            // isInsideFactory is set after Tp, because Tp itself clears it.
            Tp(me, car + lift.DoorDir * 4f, Quaternion.LookRotation(-lift.DoorDir).eulerAngles.y);
            me.isInsideFactory = true;
            yield return CaptureLater(1f, "lift_0_outside");
            // Stands 0.3 m behind the car centre, facing out of the door.
            Tp(me, car - lift.DoorDir * 0.3f, Quaternion.LookRotation(lift.DoorDir).eulerAngles.y);
            yield return CaptureLater(1f, "lift_1_inside");
            lift.DevReport(me);
            camUp?.SetValue(me, 0f);
            // After the car is pressed, the loop logs position, car centre, InCar and grounded
            // every 0.5 s for 24 steps, about 12 s in all.
            lift.DevPressCar(me);
            for (int i = 0; i < 24; i++)
            {
                yield return new WaitForSeconds(0.5f);
                Plugin.Log.LogInfo($"[dev] ride t={i * 0.5f:F1}: me {me.transform.position} car {lift.CarCenter} inCar {lift.InCar(me.transform.position)} grounded {me.thisController.isGrounded}");
            }

            // A zero wait only gives up control until the next frame before the last readings and
            // shots.
            yield return new WaitForSeconds(0f);
            Plugin.Log.LogInfo($"[dev] lift mid: me {me.transform.position} car {lift.CarCenter} inCar {lift.InCar(me.transform.position)}");
            yield return CaptureLater(0f, "lift_2_mid");
            Plugin.Log.LogInfo($"[dev] lift bottom: me {me.transform.position} car {lift.CarCenter} inCar {lift.InCar(me.transform.position)}");
            yield return CaptureLater(0.5f, "lift_3_bottom");
            // Turns in place to face the back wall of the car.
            Tp(me, me.transform.position, Quaternion.LookRotation(-lift.DoorDir).eulerAngles.y);
            yield return CaptureLater(0.5f, "lift_4_back");
            // Calls the car with stop 0 and waits 11 s before logging where the car ended up.
            lift.DevPressCall(0, me);
            yield return new WaitForSeconds(11f);
            Plugin.Log.LogInfo($"[dev] lift after call from top: car {lift.CarCenter}");
        }
        else
            Plugin.Log.LogInfo("[dev] no LC lift");

        UnityEngine.Object.Destroy(lamp);
        Plugin.Log.LogInfo("[dev] rooms done");
    }

    /// Every hung poster from a couple of metres in front, lit by a lamp on the camera.
    static IEnumerator PosterTour()
    {
        // The 2 s wait comes before the lamp is made, so the first poster shot has a settled
        // scene.
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        yield return new WaitForSeconds(2f);
        GameObject lamp = new("dev lamp");
        lamp.transform.SetParent(me.gameplayCamera.transform, false);
        HDAdditionalLightData l = lamp.AddHDLight(HDLightTypeAndShape.Point);
        l.SetIntensity(18, LightUnit.Candela);
        l.SetRange(20);
        // HungPosters gives an id, a transform and a card name for each poster. Destroyed
        // transforms are skipped.
        foreach ((int id, Transform t, string card) in PizzeriaBuilder.HungPosters)
        {
            if (t == null)
                continue;
            // Stands 2.6 m along the flattened -forward of the poster, snaps to a floor hit within
            // 6 m on layer 8, and faces the poster. The id is padded to two digits in the file
            // name, for example poster_07_<card>.
            Vector3 back = -t.forward;
            back.y = 0f;
            back.Normalize();
            Vector3 at = t.position + back * 2.6f;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit fg, 6f, 256, QueryTriggerInteraction.Ignore))
                at = fg.point;
            Tp(me, at, Quaternion.LookRotation(-back).eulerAngles.y);
            camUp?.SetValue(me, 0f);
            yield return CaptureLater(0.7f, $"poster_{id:00}_{card}");
        }

        UnityEngine.Object.Destroy(lamp);
        Plugin.Log.LogInfo("[dev] poster tour done");
    }

    /// <summary>
    /// Same as Tp, except the player is marked as inside. The flag is written after TeleportPlayer,
    /// so this is the value that stays in place.
    /// </summary>
    static void TpInside(PlayerControllerB p, Vector3 pos, float yaw)
    {
        p.TeleportPlayer(pos, true, yaw);
        p.isInsideFactory = true;
    }

    static IEnumerator FrightTour()
    {
        // Deaths are blocked for this tour unless the killtest marker exists.
        Invincible = !File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.killtest"));
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        FrightInterior fr = FrightInterior.Current;
        if (fr == null)
        {
            Plugin.Log.LogInfo("[dev] no Fright built");
            yield break;
        }

        yield return new WaitForSeconds(4f); // let the server settle the new level first
        // Logs every EntranceTeleport with its id, its side, its entrance point (zero when
        // missing) and FindExitPoint's result.
        foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            Plugin.Log.LogInfo(
                $"[dev] entrance id {e.entranceId} outside={e.isEntranceToBuilding} at {e.transform.position} point {(e.entrancePoint != null ? e.entrancePoint.position : Vector3.zero)} exit={e.FindExitPoint()}");
        // The walk through the front doors: outside, then inside and up to the stage.
        EntranceTeleport through = Array.Find(UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(), e => e.isEntranceToBuilding && e.entranceId == 0);
        if (through != null)
        {
            through.TeleportPlayer();
            yield return new WaitForSeconds(2f);
            yield return CaptureLater(0f, "f00_through_door");
            Plugin.Log.LogInfo(
                $"[dev] through the main entrance: at {me.transform.position} inside={me.isInsideFactory}");
        }

        PizzeriaBuilder pz = PizzeriaBuilder.Current;
        if (pz != null)
        {
            // Stands 3 m out along the pizzeria main door's normal, 10 cm up, facing the door,
            // with pitch 5.
            yield return FShot(me, pz.MainDoor.pos + pz.MainDoor.normal * 3f + Vector3.up * 0.1f,
                FlatYaw(-pz.MainDoor.normal), 5, "f00b_parts_service");
            me.isInsideFactory = true;
        }

        // From the main entrance outwards.
        yield return FShot(me, fr.Main.pos + fr.Main.normal * 2.5f, FlatYaw(-fr.Main.normal), 0,
            "f01_main_door");
        for (int i = 0; i < fr.DoorSpots.Count; i++)
        {
            PizzeriaBuilder.LcDoor d = fr.DoorSpots[i];
            // The door's yaw turns forward into the stand-off direction, and the shot faces back
            // with yaw + 180. Example: yaw 90 gives away = (2.8, 0, 0), so the player stands 2.8 m
            // along +x and faces 270.
            Vector3 away = Quaternion.Euler(0, d.yaw, 0) * Vector3.forward * 2.8f;
            yield return FShot(me, d.pos + away + Vector3.up * 0.1f, d.yaw + 180, 4, $"f05_door_{i}");
            Plugin.Log.LogInfo(
                $"[dev] fright door {i}: {d.pos} yaw {d.yaw:F0} {d.width:F2}x{d.height:F2}");
        }

        // Crawl a little way into the vent.
        {
            // fr.W maps Fright-local points to world space. The crawl starts at x 150 and heads
            // toward x 400 on the same local height and depth, flattened to the horizontal.
            Vector3 ventFrom = fr.W(new Vector3(150, -128f, -40));
            TpInside(me, ventFrom, fr.MapRoot.eulerAngles.y);
            yield return new WaitForSeconds(.5f);
            // The crouch comes after a 0.5 s settle. The body is then turned to face the crawl
            // direction.
            me.Crouch(true);
            Vector3 east = fr.W(new Vector3(400, -128f, -40)) - ventFrom;
            east.y = 0f;
            east.Normalize();
            me.transform.rotation = Quaternion.LookRotation(east);
            // Forty CharacterController moves of 12 cm forward and 5 cm down, two frames apart,
            // about 4.8 m in total. The downward part keeps the controller pressed to the vent
            // floor.
            for (int i = 0; i < 40; i++)
            {
                me.thisController.Move(east * 0.12f + Vector3.down * 0.05f);
                yield return null;
                yield return null;
            }

            yield return new WaitForSeconds(0.5f);
            Plugin.Log.LogInfo(
                $"[dev] crawl: at {me.transform.position} height {me.thisController.height:F2} crouching {me.isCrouching} cam {me.gameplayCamera.transform.position.y - me.transform.position.y:F2}");
            yield return CaptureLater(0f, "f01c_in_vent");
        }
        // For each Springtrap: aim 5 m in front, snap to the NavMesh within 2 m when a point is
        // found, and face him with pitch 6.
        foreach (AnimatronicAI a in AnimatronicAI.Active)
        {
            if (a.character != CharacterId.Springtrap)
                continue;
            Vector3 spot = a.transform.position + a.transform.forward * 5f;
            if (NavMesh.SamplePosition(spot, out NavMeshHit nh, 2f, NavMesh.AllAreas))
                spot = nh.position;
            yield return FShot(me, spot, FlatYaw(a.transform.position - spot), 6f, "f03_springtrap_waiting");
            Plugin.Log.LogInfo($"[dev] Springtrap waiting: state {a.currentBehaviourStateIndex}");
        }

        // Each exit is shot from 2.5 m out along its normal, facing it.
        for (int i = 0; i < fr.Exits.Count; i++)
            yield return FShot(me, fr.Exits[i].pos + fr.Exits[i].normal * 2.5f,
                FlatYaw(-fr.Exits[i].normal), 0, $"f02_exit_{i}");
        // Ten floor samples, spread with integer division. Example: 25 points give indices 0, 2,
        // 5, 7, 10, 12, 15, 17, 20, 22. Fewer than 10 points repeat indices, and the Count check
        // stops an empty list. Headings step by 72°, so they cycle every five shots.
        for (int i = 0; i < 10 && fr.Floor.Count > 0; i++)
        {
            Vector3 spot = fr.Floor[i * fr.Floor.Count / 10];
            yield return FShot(me, spot, i * 72f, 0, $"f1{i}_spot");
        }

        // Stands 0.3 m above the bottom of the car-top bounds at its centre. After 3.5 s it logs
        // how far the player's height has changed.
        Vector3 car = fr.CarTop.center;
        car.y = fr.CarTop.min.y + 0.3f;
        TpInside(me, car, 0);
        yield return new WaitForSeconds(3.5f);
        Plugin.Log.LogInfo(
            $"[dev] lift: from y {car.y:F1} now at {me.transform.position.y:F1}");
        yield return CaptureLater(0f, "f30_lift_bottom");

        yield return new WaitForSeconds(1f);
        AnimatronicAI st = null;
        // If there is more than one Springtrap, the last in Active is used.
        foreach (AnimatronicAI a in AnimatronicAI.Active)
            if (a.character == CharacterId.Springtrap)
                st = a;
        if (st != null)
        {
            // top is the highest enabled visual bound. The head bone is the last transform whose
            // name ends in bip01_head, in any case. Both are logged relative to Springtrap's
            // position, with -1 when no head bone is found.
            float top = 0f;
            foreach (Renderer r in st.rig.visuals)
                if (r != null && r.enabled)
                    top = Mathf.Max(top, r.bounds.max.y);

            Transform head = null;
            foreach (Transform t in st.GetComponentsInChildren<Transform>())
                if (t.name.ToLowerInvariant().EndsWith("bip01_head"))
                    head = t;

            Plugin.Log.LogInfo(
                $"[dev] heights: employee eye {me.gameplayCamera.transform.position.y - me.transform.position.y:F2} m, Springtrap top {top - st.transform.position.y:F2} m, head bone {(head != null ? head.position.y - st.transform.position.y : -1):F2} m (state {st.currentBehaviourStateIndex})");
        }

        Plugin.Log.LogInfo(
            "[dev] Springtrap: " + (st != null ? st.transform.position + " state " + st.currentBehaviourStateIndex : "none"));
        if (st != null)
        {
            // From the front.
            Vector3 spot = st.transform.position + st.transform.forward * 4f;
            if (NavMesh.SamplePosition(spot, out NavMeshHit nh, 2f, NavMesh.AllAreas))
                spot = nh.position;
            yield return FShot(me, spot, FlatYaw(st.transform.position - spot), 8f, "f40_springtrap_prop");
            st.DevActivate();
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSeconds(1.5f);
                Vector3 look = st.transform.position - me.transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    me.transform.rotation = Quaternion.LookRotation(look);
                yield return CaptureLater(0, $"f41_springtrap_{i}");
                Plugin.Log.LogInfo(
                    $"[dev] Springtrap state {st.currentBehaviourStateIndex} at {st.transform.position} dist {Vector3.Distance(st.transform.position, me.transform.position):F1} nav={st.agent.isOnNavMesh} en={st.agent.enabled} path={st.agent.hasPath}/{st.agent.pathStatus} spd={st.agent.speed:F1} vel={st.agent.velocity.magnitude:F1} dest={st.destination} target={st.targetPlayer != null} me={me.transform.position} meNav={NavMesh.SamplePosition(me.transform.position, out _, 1f, NavMesh.AllAreas)}");
            }
        }

        Plugin.Log.LogInfo("[dev] fright tour done");
    }

    /// One screenshot for the inspection gallery, with a short delay so the view starts up.
    static IEnumerator Shot(PlayerControllerB me, Vector3 local, float yaw, float pitch, string name)
    {
        // With no pizzeria the shot is skipped entirely, with no wait.
        PizzeriaBuilder p = PizzeriaBuilder.Current;
        if (p == null)
            yield break;
        // local is in the pizzeria root's space and yaw is relative to the root. Both are turned
        // into world values here, so the tour coordinates move with the building.
        Tp(me, p.Root.TransformPoint(local), yaw + p.Root.eulerAngles.y);
        camUp?.SetValue(me, pitch);
        me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
        yield return new WaitForSeconds(1.6f);
        camUp?.SetValue(me, pitch);
        me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
        // The capture runs after the frame has finished rendering.
        yield return new WaitForEndOfFrame();
        string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fazbear_shots");
        Directory.CreateDirectory(dir);
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
        Plugin.Log.LogInfo($"[dev] shot {name}");
        yield return new WaitForSeconds(0.4f);
    }

    /// <summary>
    /// Shared by every script. It waits the given delay and then the end of a frame before
    /// capturing. The folder is created when missing, and a repeated name overwrites the earlier
    /// file.
    /// </summary>
    public static IEnumerator CaptureLater(float delay, string name)
    {
        yield return new WaitForSeconds(delay);
        yield return new WaitForEndOfFrame();
        string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fazbear_shots");
        Directory.CreateDirectory(dir);
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
    }

    static IEnumerator Tour(StartOfRound sor)
    {
        // Deaths are blocked unless the killtest marker exists.
        Invincible = !File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.killtest"));
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        PizzeriaBuilder p = PizzeriaBuilder.Current;

        // A spot on the original map, in the pizzeria root's space, just above the floor.
        Vector3 MapSpot(float x, float y)
        {
            return p.Root.InverseTransformPoint(
                       p.MapRoot.TransformPoint(SourceMap.Conv(new Vector3(x, y, 8f)))) + Vector3.up * 0.1f;
        }

        // The map-built pizzeria gets the full tour. Otherwise the model-only fallback at the end
        // runs.
        if (p != null && p.FromMap)
        {
            yield return Shot(me, MapSpot(-400, -700), -90, -6, "01_lot");
            yield return Shot(me, MapSpot(-450, -220), -90, -28, "01b_facade_close");
            yield return Shot(me, MapSpot(250, -350), -55, -12, "01c_facade_side");
            yield return Shot(me, MapSpot(-1650, 300), 0, -10, "01d_west_side");
            yield return Shot(me, MapSpot(-450, -300), 90, -2, "02_ship");
            yield return Shot(me, MapSpot(-500, 750), 90, -4, "03_dining_stage");
            yield return Shot(me, MapSpot(-500, 330), 90, -8, "04_band");
            yield return Shot(me, MapSpot(-420, 890), 0, 0, "05_cove");
            yield return Shot(me, MapSpot(-1100, 1350), 180, 10, "06_kitchen");
            yield return Shot(me, MapSpot(-470, 1900), -90, 6, "07_office");
            yield return Shot(me, MapSpot(-470, 2000), 90, 12, "07b_office_s");
            yield return Shot(me, MapSpot(-470, 1960), 0, 12, "07c_office_e");
            yield return Shot(me, MapSpot(-470, 1960), 180, 12, "07d_office_w");
            // Each office door seen open, then closed, then opened again.
            OfficeDoor[] doors = UnityEngine.Object.FindObjectsOfType<OfficeDoor>();
            for (int i = 0; i < doors.Length; i++)
            {
                OfficeDoor d = doors[i];
                Vector3 outside = d.transform.position;
                Vector3 inOffice = p.MapRoot.TransformPoint(SourceMap.Conv(new Vector3(-470, 1840, 40)));
                Vector3 look = outside - inOffice;
                look.y = 0;
                Tp(me, inOffice + look * 0.45f, Quaternion.LookRotation(look).eulerAngles.y);
                yield return new WaitForSeconds(0.5f);
                yield return CaptureLater(0.6f, $"07e_officedoor_{d.index}_open");
                OfficeDoor.Apply(d.index, 3);
                yield return CaptureLater(1.2f, $"07f_officedoor_{d.index}_closed");
                OfficeDoor.Apply(d.index, 0);
                yield return new WaitForSeconds(0.8f);
            }

            yield return Shot(me, MapSpot(-930, 600), 180, 0, "07g_main_entrance");
            // The officeonly marker ends the tour after the office and main entrance shots.
            if (File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.officeonly")))
            {
                Plugin.Log.LogInfo("[dev] tour done");
                yield break;
            }

            yield return Shot(me, MapSpot(-715, 1250), -90, 0, "08_westhall");
            yield return Shot(me, MapSpot(170, 120), -90, 0, "09_partsservice");
            yield return Shot(me, MapSpot(-800, 300), 0, 0, "10_dining_side");
            yield return Shot(me, MapSpot(300, 600), 180, 0, "11_dining_back");
            // Only the first door spot is shot. Shot adds the root's yaw, so it is subtracted
            // here. Example: root yaw 30 and door yaw 90 pass 240, and Shot turns that into a
            // world yaw of 270.
            if (p.DoorSpots.Count > 0)
            {
                PizzeriaBuilder.LcDoor d = p.DoorSpots[0];
                Vector3 away = Quaternion.Euler(0, d.yaw, 0) * Vector3.forward * 2.5f;
                Vector3 local = p.Root.InverseTransformPoint(d.pos + away) + Vector3.up * 0.1f;
                yield return Shot(me, local, d.yaw + 180 - p.Root.eulerAngles.y, 0, "12_door");
            }

            // ForceNight is only ever set to true in this class, so it stays on for the rest of
            // the session.
            ForceNight = true;
            foreach (AnimatronicAI a in AnimatronicAI.Active)
                a.DevActivate();
            // Freddy outside: hit him and watch his state.
            AnimatronicAI freddy = null;
            // Picks the last Freddy in Active that is outside. The player stands 2.2 m in front
            // and turns to face him before the hit.
            foreach (AnimatronicAI a in AnimatronicAI.Active)
                if (a.character == CharacterId.Freddy && a.isOutside)
                    freddy = a;
            if (freddy != null)
            {
                Tp(me, freddy.transform.position + freddy.transform.forward * 2.2f, 0);
                Vector3 look = freddy.transform.position - me.transform.position;
                look.y = 0;
                me.transform.rotation = Quaternion.LookRotation(look);
                yield return new WaitForSeconds(0.5f);
                // Hits Freddy once with force 1, then logs his behaviour state every second for 12
                // s.
                freddy.HitEnemyOnLocalClient(1, Vector3.zero, me, true, -1);
                yield return CaptureLater(1.4f, "40_offline");
                for (int i = 0; i < 12; i++)
                {
                    Plugin.Log.LogInfo(
                        $"[dev] hit test: Freddy state {freddy.currentBehaviourStateIndex}");
                    yield return new WaitForSeconds(1f);
                }
            }

            // Alternates between two viewpoints for files 20_active_00 to 20_active_09, logging
            // every animatronic's state after each shot.
            for (int i = 0; i < 10; i++)
            {
                if (i % 2 == 0)
                    yield return Shot(me, MapSpot(-500, 600), 90, -2,
                        $"20_active_{i:00}");
                else
                    yield return Shot(me, MapSpot(-715, 1400), -90, 0,
                        $"20_active_{i:00}");
                foreach (AnimatronicAI a in AnimatronicAI.Active)
                    Plugin.Log.LogInfo($"[dev] {a.character}: state {a.currentBehaviourStateIndex}");
                yield return new WaitForSeconds(2f);
            }

            Plugin.Log.LogInfo("[dev] tour done");
            yield break;
        }

        // Fallback for a model-only anchor.
        yield return Shot(me, new Vector3(44, 0.1f, 8), -90, -8, "01_lot");
        yield return Shot(me, new Vector3(30, 0.1f, -2), 60, -2, "02_ship");
        yield return Shot(me, new Vector3(0, 0.1f, 4), 0, -6, "03_dining_stage");
        yield return Shot(me, new Vector3(0, 0.1f, 14.5f), 0, -10, "04_band");
        yield return Shot(me, new Vector3(-6, 0.1f, 8.5f), -90, 0, "05_cove");
        yield return Shot(me, new Vector3(13, 0.1f, -3.5f), 90, 10, "06_kitchen");
        yield return Shot(me, new Vector3(0, 0.1f, -12.5f), 180, 8, "07_office");
        yield return Shot(me, new Vector3(-4.5f, 0.1f, -2.5f), 180, 0, "08_westhall");
        yield return Shot(me, new Vector3(-11, 0.1f, 20), -90, 0, "09_backstage");
        yield return Shot(me, new Vector3(15, 0.1f, 6), 0, 0, "10_lobby");
        yield return Shot(me, new Vector3(5, 0.1f, 12), 180, 0, "11_dining_back");

        ForceNight = true;
        foreach (AnimatronicAI a in AnimatronicAI.Active)
            a.DevActivate();
        // Fourteen alternating shots, each followed by every animatronic's state and its position
        // in root space.
        for (int i = 0; i < 14; i++)
        {
            if (i % 2 == 0)
                yield return Shot(me, new Vector3(0, 0.1f, 2), 0, -2, $"20_active_{i:00}");
            else
                yield return Shot(me, new Vector3(-4.5f, 0.1f, -6), 180, 0, $"20_active_{i:00}");
            foreach (AnimatronicAI a in AnimatronicAI.Active)
                Plugin.Log.LogInfo(
                    $"[dev] {a.character}: state {a.currentBehaviourStateIndex} pos {PizzeriaBuilder.Current.Root.InverseTransformPoint(a.transform.position)}");
            yield return new WaitForSeconds(2f);
        }

        // Wind up Yellow Bear by standing where he charges and watching.
        AnimatronicAI yb = null;
        foreach (AnimatronicAI a in AnimatronicAI.Active)
            if (a.character == CharacterId.YellowBear && a.isOutside)
                yb = a;
        if (yb != null)
        {
            Tp(me, PizzeriaBuilder.Current.Root.TransformPoint(new Vector3(0, 0.1f, 8)), 0);
            yield return new WaitForSeconds(0.5f);
            yb.DevActivate();
            float t = 0;
            while (yb.currentBehaviourStateIndex != AnimatronicAI.SAppear && t < 15f)
            {
                t += 0.2f;
                yb.DevActivate();
                yield return new WaitForSeconds(0.2f);
            }

            Plugin.Log.LogInfo($"[dev] yellow bear state {yb.currentBehaviourStateIndex}");
            // Faces him horizontally and sets the pitch through cameraUp before capturing.
            Vector3 look = yb.transform.position - me.transform.position;
            look.y = 0;
            me.transform.rotation = Quaternion.LookRotation(look);
            camUp?.SetValue(me, 25f);
            yield return CaptureLater(0.6f, "31_yellowbear_seen");
            yield return new WaitForSeconds(3f);
        }

        // Logs the moons list with line breaks shown as " | ", and whether any terminal keyword is
        // exactly "fazbear".
        Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
        TerminalKeyword moons = Array.Find(term.terminalNodes.allKeywords, k => k.word == "moons");
        Plugin.Log.LogInfo("[dev] moons list: " + moons?.specialKeywordResult?.displayText?.Replace("\n", " | "));
        Plugin.Log.LogInfo("[dev] fazbear keyword: " +
                           Array.Exists(term.terminalNodes.allKeywords, k => k.word == "fazbear"));

        Plugin.Log.LogInfo("[dev] tour done");
    }

    /// <summary>
    /// Every use marks the player as outside. Scripts that need the inside flag set it again after
    /// calling this.
    /// </summary>
    static void Tp(PlayerControllerB p, Vector3 pos, float yaw)
    {
        p.TeleportPlayer(pos, true, yaw);
        p.isInsideFactory = false;
    }

    /// Yaw that faces along a direction, ignoring its height.
    internal static float FlatYaw(Vector3 n)
    {
        return Quaternion.LookRotation(new Vector3(n.x, 0, n.z)).eulerAngles.y;
    }

    /// Ctrl+F11 names the hung poster in view.
    static void PosterInfo()
    {
        // Works whether or not dev mode is on, because Update calls it before checking On. With
        // dev mode on, Ctrl+F11 also sets off plain F11's animatronic activation.
        Keyboard kb = Keyboard.current;
        // && binds tighter than ||, so this returns when there is no keyboard, when F11 was not
        // pressed this frame, or when neither Ctrl key is held.
        if (kb == null || !kb.f11Key.wasPressedThisFrame || !kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed)
            return;
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null)
            return;
        Transform cam = me.gameplayCamera.transform;
        // Only posters within 12 m whose direction is more than 0.9 aligned with the view are
        // considered, a cone of about 25.8°. Of those, the one nearest the view's centre wins, not
        // the nearest by distance. Example: dot 0.95 beats 0.92.
        float best = 0.9f;
        (int, Transform, string) hit = (0, null, null);
        foreach ((int id, Transform t, string card) in PizzeriaBuilder.HungPosters)
        {
            if (t == null)
                continue;
            Vector3 d = t.position - cam.position;
            if (d.magnitude > 12f)
                continue;
            float dot = Vector3.Dot(cam.forward, d.normalized);
            if (dot > best)
            {
                best = dot;
                hit = (id, t, card);
            }
        }

        // If no poster qualifies, hit keeps its null transform and only a tip is shown.
        if (hit.Item2 == null)
        {
            HUDManager.Instance?.DisplayTip("LethalFazbear", "No poster in view", false, false, "LC_Tip1");
            return;
        }

        Plugin.Log.LogInfo($"POSTER: #{hit.Item1} shows {hit.Item3} at {hit.Item2.position}");
        HUDManager.Instance?.DisplayTip("LethalFazbear", $"Poster #{hit.Item1}: {hit.Item3}", false, false, "LC_Tip1");
    }

    static void Marker()
    {
        // Ctrl+F12, available whether or not dev mode is on. It raycasts 30 m against layer 8 from
        // the camera.
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.f12Key.wasPressedThisFrame || !kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed)
            return;
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null)
            return;
        Transform cam = me.gameplayCamera.transform;
        string lookAt = Physics.Raycast(cam.position, cam.forward, out RaycastHit lookHit, 30f, 1 << 8, QueryTriggerInteraction.Ignore)
            ? lookHit.point.ToString()
            : "-";
        // Ctrl+F12 logs where a place maps to on the original map.
        string mapInfo = "";
        PizzeriaBuilder pz = PizzeriaBuilder.Current;
        // Converts a world point into map-root space, divides by SourceMap.Inch and reorders the
        // axes as (z, -x, y), giving source-map coordinates. Example: a local v of (a, b, c) over
        // Inch becomes (c, -a, b).
        Vector3 Src(Vector3 w)
        {
            Vector3 v = pz.MapRoot.InverseTransformPoint(w) / SourceMap.Inch;
            return new Vector3(v.z, -v.x, v.y);
        }

        // The map-coordinate suffix is added only when a pizzeria map exists. The "looking at"
        // part appears only when the raycast hit something.
        if (pz != null && pz.MapRoot != null)
            mapInfo = $" | map: me {Src(me.transform.position):F0}" + (lookAt != "-" ? $" looking at {Src(lookHit.point):F0}" : "");
        Plugin.Log.LogInfo($"MARKER: me {me.transform.position} looking at {lookAt}{mapInfo}");
        HUDManager.Instance?.DisplayTip("LethalFazbear", "Spot marked", false, false, "LC_Tip1");
    }

    /// <summary>
    /// Uses wasPressedThisFrame, so it has to be called once per frame or presses will be missed.
    /// </summary>
    public static void Update()
    {
        Marker();
        PosterInfo();
        if (!On)
            return;
        Keyboard kb = Keyboard.current;
        if (kb == null)
            return;
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        PizzeriaBuilder p = PizzeriaBuilder.Current;
        if (kb.f5Key.wasPressedThisFrame && me != null && p != null)
            Tp(me, p.Root.TransformPoint(new Vector3(26, 0.1f, 8)), -90);
        if (kb.f6Key.wasPressedThisFrame && me != null && p != null)
            Tp(me, p.Root.TransformPoint(new Vector3(0, 0.1f, 8)), 0);
        if (kb.f7Key.wasPressedThisFrame && me != null && p != null)
            Tp(me, p.Root.TransformPoint(new Vector3(-5, 0.1f, 8.5f)), -90);
        if (kb.f9Key.wasPressedThisFrame && me != null && p != null)
            Tp(me, p.Root.TransformPoint(new Vector3(13, 0.1f, -3.5f)), 90);
        if (kb.f10Key.wasPressedThisFrame && me != null && p != null)
            Tp(me, p.Root.TransformPoint(new Vector3(0, 0.1f, -14f)), 0);
        if (kb.f8Key.wasPressedThisFrame)
        {
            // F8 flips Invincible. NoDeath only honours it while dev mode is on.
            Invincible = !Invincible;
            HUDManager.Instance?.DisplayTip("Dev", "Invincible: " + Invincible, false, false, "LC_Tip1");
        }

        if (kb.f11Key.wasPressedThisFrame)
        {
            // F11 activates every animatronic in Active. It fires with or without Ctrl.
            foreach (AnimatronicAI a in AnimatronicAI.Active)
                a.DevActivate();
            HUDManager.Instance?.DisplayTip("Dev", "Animatronics activated", false, false, "LC_Tip1");
        }
    }

    /// <summary>
    /// Looked up once, by name, through AccessTools, which finds non-public fields. When the lookup
    /// fails the value is null, which is why every use is camUp?.SetValue.
    /// </summary>
    static readonly FieldInfo camUp = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
    /// <summary>
    /// Read by NoDeath, toggled by F8, and set by the scripted tours.
    /// </summary>
    public static bool Invincible;
    /// <summary>
    /// Only ever set to true in this class and never cleared here.
    /// </summary>
    public static bool ForceNight;

    /// <summary>
    /// Prefix: returning false skips KillPlayer. Only the local player is spared, and only when dev
    /// mode and Invincible are both on. Other players die normally.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPrefix]
    static bool NoDeath(PlayerControllerB __instance)
    {
        if (!On || !Invincible || __instance != GameNetworkManager.Instance.localPlayerController)
            return true;
        Plugin.Log.LogInfo("[dev] death blocked");
        return false;
    }

    /// Logs the mineshaft elevator controller's public fields and the hierarchy it sits in.
    static void DumpElevator()
    {
        // Recursive hierarchy dump, stopping below depth 6. Each node logs its layer, local
        // position and scale, component type names ("?" for a null component) and its renderer's
        // world size.
        void Walk(Transform tr, int depth)
        {
            if (depth > 6) return;
            string comps = string.Join(",", tr.GetComponents<Component>().Select(x => x == null ? "?" : x.GetType().Name));
            Renderer r0 = tr.GetComponent<Renderer>();
            Plugin.Log.LogInfo($"[dev] elev {new string(' ', depth * 2)}{tr.name} L{tr.gameObject.layer} lp {tr.localPosition} ls {tr.localScale} [{comps}]{(r0 != null ? $" size {r0.bounds.size}" : "")}");
            for (int i = 0; i < tr.childCount; i++) Walk(tr.GetChild(i), depth + 1);
        }
        Type t = null;
        // Searches every loaded assembly for the type by simple name, so no compile-time reference
        // is needed.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) { t = asm.GetType("MineshaftElevatorController"); if (t != null) break; }
        if (t == null) { Plugin.Log.LogInfo("[dev] elev: no MineshaftElevatorController type"); return; }
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only active
        // scene objects.
        var all = Resources.FindObjectsOfTypeAll(t);
        Plugin.Log.LogInfo($"[dev] elev: {all.Length} controllers");
        foreach (Component c in all)
        {
            Transform tr = c.transform;
            Plugin.Log.LogInfo($"[dev] elev controller on {c.name} (root {tr.root.name}, scene '{c.gameObject.scene.name}')");
            foreach (var fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = fi.GetValue(c);
                // Unity objects are logged by name, with Unity's null check for destroyed ones.
                // Everything else uses ToString.
                string s = v is UnityEngine.Object uo ? (uo != null ? uo.name : "null") : (v != null ? v.ToString() : "null");
                Plugin.Log.LogInfo($"[dev] elev   field {fi.Name} = {s}");
            }
            // Walks from the controller's root transform and then stops, so only the first
            // controller found is dumped.
            Walk(tr.root, 0);
            break; // one controller, one subtree
        }
    }

    static void LogSounds()
    {
        // Resolves each sound key through FnafAudio.Get and logs the clip name, or "-" when
        // nothing resolves.
        foreach (string s in new[]
                 {
                     "musicbox", "step", "run", "deepsteps", "servo", "knock", "clang", "vent", "whisper",
                     "fright_ambience", "fan", "fan_fright", "buzz", "alarm", "echo", "static", "laugh",
                     "scream", "scream_golden", "garble", "kids", "curtain", "foxyrun", "poweroff", "ambience"
                 })
            Plugin.Log.LogInfo($"[dev] sound {s}: {FnafAudio.Get(s)?.name ?? "-"}");
        Plugin.Log.LogInfo(
            $"[dev] door sounds: {FnafAudio.Lethal("HangarDoorShut")?.name ?? "-"} / {FnafAudio.Lethal("HangarDoorOpening")?.name ?? "-"} / {FnafAudio.Lethal("LightOn")?.name ?? "-"} / {FnafAudio.Lethal("UVLightHum")?.name ?? "-"}");
    }

    static void DumpAudio()
    {
        System.Text.StringBuilder sb = new();
        HashSet<string> seen = new();
        // Lists every loaded AudioClip, assets included. Duplicate names are dropped with
        // HashSet.Add, so the first clip with a name wins. Each line is "name | length" in seconds
        // to two decimals, and the file is overwritten on each run.
        foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (c == null || !seen.Add(c.name))
                continue;
            sb.Append(c.name).Append(" | ").Append(c.length.ToString("F2")).AppendLine();
        }

        string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fazbear_shots");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "clips.txt"), sb.ToString());
        Plugin.Log.LogInfo($"[dev] dumped {seen.Count} audio clips");
    }

    /// Checks that Springtrap follows the player up out of the building: meet him below,
    /// go up through the main entrance, and watch whether he comes after.
    static IEnumerator FollowTest()
    {
        // Polls Active once a second, up to 20 times, for a Springtrap. It also counts the other
        // animatronics that are inside, for the log.
        Invincible = true;
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        AnimatronicAI st = null;
        for (int i = 0; i < 20 && st == null; i++)
        {
            foreach (AnimatronicAI a in AnimatronicAI.Active)
                if (a.character == CharacterId.Springtrap)
                    st = a;
            if (st == null)
                yield return new WaitForSeconds(1f);
        }

        int others = 0;
        foreach (AnimatronicAI a in AnimatronicAI.Active)
            if (a.character != CharacterId.Springtrap && !a.isOutside)
                others++;
        Plugin.Log.LogInfo($"[dev] follow: springtrap {(st != null ? st.transform.position.ToString() : "missing")}, other animatronics inside: {others}");
        if (st == null)
            yield break;
        st.DevActivate();
        yield return new WaitForSeconds(1f);
        Vector3 f = st.transform.forward;
        f.y = 0f;
        f.Normalize();
        // Stands 3 m in front of Springtrap after activating him, then marks the player inside,
        // since Tp clears the flag.
        Tp(me, st.transform.position + f * 3f, Quaternion.LookRotation(-f).eulerAngles.y);
        me.isInsideFactory = true;
        yield return CaptureLater(1f, "f_01_met");
        yield return new WaitForSeconds(3f);
        Plugin.Log.LogInfo($"[dev] follow: state {st.currentBehaviourStateIndex} outside {st.isOutside}");
        EntranceTeleport main = null;
        foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding)
                main = e;
        // Goes to the main building entrance's entrance point. Without one, it falls back to 200 m
        // straight up.
        Vector3 exit = main != null && main.entrancePoint != null
            ? main.entrancePoint.position
            : me.transform.position + Vector3.up * 200f;
        me.TeleportPlayer(exit, false, 0f, false, true);
        me.isInsideFactory = false;
        Plugin.Log.LogInfo($"[dev] follow: went up to {exit}");
        // Waits up to 70 s and logs every fifth second. Once Springtrap is outside it waits 4 s
        // more and stops early.
        for (int i = 0; i < 70; i++)
        {
            yield return new WaitForSeconds(1f);
            if (i % 5 == 0)
                Plugin.Log.LogInfo($"[dev] follow t={i}: springtrap {st.transform.position} outside {st.isOutside} state {st.currentBehaviourStateIndex}");
            if (st.isOutside)
            {
                yield return new WaitForSeconds(4f);
                break;
            }
        }

        Plugin.Log.LogInfo($"[dev] follow: springtrap {(st.isOutside ? "CAME UP" : "stayed down")} at {st.transform.position}, me {me.transform.position}");
        Vector3 look = st.transform.position - me.transform.position;
        look.y = 0f;
        // Turns to face him only when he is more than about 0.32 m away horizontally (sqrMagnitude
        // 0.1).
        if (look.sqrMagnitude > 0.1f)
            Tp(me, me.transform.position, Quaternion.LookRotation(look).eulerAngles.y);
        yield return CaptureLater(0.5f, "f_02_upstairs");
        PizzeriaBuilder pz = PizzeriaBuilder.Current;
        if (pz != null)
        {
            Vector3 into = pz.MainDoor.normal;
            into.y = 0f;
            into.Normalize();
            Tp(me, pz.MainDoor.pos + into * 3.2f + Vector3.up * 0.1f, Quaternion.LookRotation(-into).eulerAngles.y);
            yield return CaptureLater(1.2f, "main_door");
        }

        Plugin.Log.LogInfo("[dev] follow done");
    }

    /// Each animatronic from the front, the main door and both sides of every pizzeria doorway,
    /// then every jumpscare played in turn.
    static IEnumerator JumpscareGallery()
    {
        // Deaths are blocked for the whole gallery.
        Invincible = true;
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        yield return new WaitForSeconds(3);
        PizzeriaBuilder pz = PizzeriaBuilder.Current;
        // Iterates a copy of Active, because the list could change during the yields and a List
        // throws if it is modified while being enumerated.
        foreach (AnimatronicAI a in new List<AnimatronicAI>(AnimatronicAI.Active))
        {
            Vector3 f = a.transform.forward;
            f.y = 0;
            f.Normalize();
            // Stands 4.5 m in front of each animatronic. The inside flag matches whether the
            // animatronic is inside, and the pitch is 10 for the n_<character> shot.
            Tp(me, a.transform.position + f * 4.5f, Quaternion.LookRotation(-f).eulerAngles.y);
            me.isInsideFactory = !a.isOutside;
            camUp?.SetValue(me, 10f);
            yield return new WaitForSeconds(.8f);
            yield return CaptureLater(0, $"n_{a.character}");
            Plugin.Log.LogInfo(
                $"[dev] {a.character}: state {a.currentBehaviourStateIndex} clip {(a.rig.animator != null ? a.rig.animator.Current : "-")}");
        }

        // The main entrance, facing the doors.
        if (pz != null)
        {
            PizzeriaBuilder.DoorAnchor md = pz.MainDoor;
            Vector3 into = md.normal;
            into.y = 0;
            into.Normalize();
            // Stands 3.2 m out along the main door's flattened normal, 10 cm up, facing the door.
            Tp(me, md.pos + into * 3.2f + Vector3.up * 0.1f, Quaternion.LookRotation(-into).eulerAngles.y);
            me.isInsideFactory = false;
            yield return CaptureLater(1.2f, "main_door");
            Plugin.Log.LogInfo($"[dev] main door {md.pos} normal {md.normal}");
        }

        // Every pizzeria doorway, from both sides, to check the alignment.
        if (pz != null)
            for (int i = 0; i < pz.DoorSpots.Count; i++)
            {
                PizzeriaBuilder.LcDoor d = pz.DoorSpots[i];
                Vector3 away = Quaternion.Euler(0, d.yaw, 0) * Vector3.forward;
                Plugin.Log.LogInfo($"[dev] pizzeria door {i}: {d.pos} yaw {d.yaw:F0} {d.width:F2}x{d.height:F2}");
                // Side a stands 2.6 m along the door's yaw direction facing yaw + 180. Side b is
                // the mirror, facing yaw.
                Tp(me, d.pos + away * 2.6f + Vector3.up * 0.1f, d.yaw + 180);
                yield return CaptureLater(1.2f, $"d_{i:00}_a");
                Tp(me, d.pos - away * 2.6f + Vector3.up * 0.1f, d.yaw);
                yield return CaptureLater(1.2f, $"d_{i:00}_b");
            }

        // And one at a time, each with the hallway to itself.
        Vector3 spot = pz != null ? pz.Root.TransformPoint(new Vector3(0, 0.1f, 8)) : me.transform.position;
        // Runs through every CharacterId value, resetting to the same spot before each DevPreview
        // so each jumpscare starts from the same place.
        foreach (CharacterId j in (CharacterId[])Enum.GetValues(typeof(CharacterId)))
        {
            me.TeleportPlayer(spot, true, 0);
            me.isInsideFactory = false;
            yield return new WaitForSeconds(.6f);
            yield return Jumpscare.DevPreview(j, me);
            yield return new WaitForSeconds(.8f);
        }

        Plugin.Log.LogInfo("[dev] js gallery done");
    }

    /// Every animatronic posed in turn in each of its clips, shot from the front and the side,
    /// so a clip's own body motion shows in the screenshot.
    static IEnumerator AnimGallery()
    {
        Invincible = true;
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        yield return new WaitForSeconds(3);
        // The anim marker's trimmed text filters the characters. When empty, every animatronic is
        // shot. Otherwise a substring test on the text is used, so "Foxy,Freddy" selects both.
        string only = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lethalfazbear.anim")).Trim();
        foreach (AnimatronicAI a in new List<AnimatronicAI>(AnimatronicAI.Active))
        {
            if (only.Length > 0 && !only.Contains(a.character.ToString()))
                continue;
            SourceAnimator an = a.rig != null ? a.rig.animator : null;
            if (an == null)
            {
                Plugin.Log.LogInfo($"[dev] {a.character}: no animator");
                continue;
            }

            // Fixed clip lists per character. Clips the animator does not have are skipped.
            string[] clips = a.character == CharacterId.Foxy
                ? ["crouchf2", "idlef1", "walkf1", "runf1", "knockingf1", "burnout"]
                : a.character == CharacterId.YellowBear
                    ? ["gsit"]
                    : ["idle", "walk", "run", "burnout", "startingup", "knockingf2"];
            foreach (string clip in clips)
            {
                if (!an.Has(clip))
                    continue;
                // devClip and devTime hold the animator on one clip at one time. They are cleared
                // after all clips, with null and -1.
                an.devClip = clip;
                // Example: Foxy's runf1 at 0.55 from the side is saved as a_Foxy_runf1_55_side,
                // since the time is multiplied by 100 and cut to an int.
                float[] times = a.character == CharacterId.YellowBear
                    ? [0.5f, 3f]
                    : [0.15f, 0.55f];
                foreach (float time in times)
                {
                    an.devTime = time;
                    Vector3 front = a.transform.forward;
                    front.y = 0;
                    front.Normalize();
                    Vector3 side = Vector3.Cross(Vector3.up, front);
                    // Back far enough to frame the largest body, once from the front and once from the side.
                    float dist = 3.4f * (a.character == CharacterId.Springtrap ? 1.3f : 1f);
                    foreach ((Vector3 dir, string tag) in new[] { (front, "front"), (side, "side") })
                    {
                        Vector3 at = a.transform.position + dir * dist;
                        me.TeleportPlayer(at, true, Quaternion.LookRotation(-dir).eulerAngles.y);
                        me.isInsideFactory = !a.isOutside;
                        camUp?.SetValue(me, 8f);
                        me.gameplayCamera.transform.localEulerAngles = new Vector3(8, 0, 0);
                        yield return new WaitForSeconds(.5f);
                        yield return CaptureLater(0, $"a_{a.character}_{clip}_{(int)(time * 100)}_{tag}");
                        yield return new WaitForSeconds(.2f);
                    }
                }
            }

            an.devClip = null;
            an.devTime = -1;
        }

        Plugin.Log.LogInfo("[dev] anim gallery done");
    }

    static void WriteWav(string file, AudioClip c)
    {
        // GetData fills interleaved samples, so the buffer is samples × channels long. A false
        // return throws, and Inspect's catch logs it.
        float[] d = new float[c.samples * c.channels];
        if (!c.GetData(d, 0))
            throw new Exception("no data");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using BinaryWriter w = new(File.Create(file));
        // The data size is 2 bytes per sample, and the RIFF size is that plus the 36 header bytes
        // after the size field. Example: 1 s of mono at 44100 Hz gives 44100 samples, n = 88200
        // and a RIFF size of 88236.
        int n = d.Length * 2;
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + n);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes, with format 1 (PCM). The byte rate is rate × channels × 2,
        // the block align is channels × 2, and the sample depth is 16 bits.
        w.Write(16);
        w.Write((short)1);
        w.Write((short)c.channels);
        w.Write(c.frequency);
        w.Write(c.frequency * c.channels * 2);
        w.Write((short)(c.channels * 2));
        w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(n);
        // Each float is clamped to [-1, 1] and scaled by 32767, with the cast cutting toward zero.
        // Example: 0.5 becomes 16383.
        foreach (float v in d)
            w.Write((short)(Mathf.Clamp(v, -1f, 1f) * 32767));
    }
}
