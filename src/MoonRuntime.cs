/*
 * Turns the 87-Fazbear moon into the pizzeria when a new floor is generated. Build probes the
 * ground, hides the moon scene's landscape with Wipe, lays out the lot, and moves the entrances
 * and item ship onto it before setting up the night. SpawnAnimatronics then runs on the server
 * only, placing the game's door prefabs and the animatronics, then Springtrap.
 * PizzeriaBuilder.Current carries the layout between these steps and is cleared on each new floor
 * and when the moon scene unloads.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LethalFazbear {

internal static class MoonRuntime {
    /// <summary>
    /// Set once so the sceneUnloaded handler is added a single time; the lambda is a new delegate
    /// on each call, so adding it again would stack handlers.
    /// </summary>
    private static bool hooked;

    public static bool OnFazbear =>
        FazbearMoon.Level != null && RoundManager.Instance != null &&
        RoundManager.Instance.currentLevel == FazbearMoon.Level;

    /// <summary>
    /// Waits 14 seconds, then checks again that the round is still on this moon before announcing
    /// the night.
    /// </summary>
    private static IEnumerator AnnounceLater() {
        yield return new WaitForSeconds(14);
        if (OnFazbear) FiveNights.AnnounceNight();
    }

    public static void OnGenerateNewFloor() {
        if (!hooked) {
            hooked = true;
            // Drops the stored layout when its root was destroyed or when the moon's own scene
            // unloads; another scene unloading while the root is alive leaves it.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += s => {
                if (PizzeriaBuilder.Current != null &&
                    (PizzeriaBuilder.Current.Root == null || s.name == FazbearMoon.Level?.sceneName))
                    PizzeriaBuilder.Current = null;
            };
        }
        PizzeriaBuilder.Current = null;
        if (!OnFazbear) return;
        // A failed build is only logged, so the exception never leaves this method.
        try { Build(); }
        catch (Exception e) { Plugin.Log.LogError("Building 87-Fazbear failed: " + e); }
    }

    /// <summary>Finds the game's door network prefab: the glass or plain fancy door asked
    /// for, else a plain fancy door, else a steel door.</summary>
    internal static GameObject DoorPrefab(bool glass) {
        // Only prefabs holding a DoorLock count. An exact name match returns at once; a plain
        // fancy door always replaces the fallback, and a steel door fills it only while it is
        // empty, so with glass asked for and missing, the plain fancy door wins over steel
        // whichever comes first.
        GameObject fallback = null;
        foreach (var np in Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs) {
            var p = np.Prefab;
            if (p == null || p.GetComponentInChildren<DoorLock>(true) == null) continue;
            if (p.name == (glass ? "FancyDoorMapModelGlass" : "FancyDoorMapModel")) return p;
            if (p.name == "FancyDoorMapModel" ||
                (p.name == "SteelDoorMapModel" && fallback == null)) fallback = p;
        }
        return fallback;
    }

    /// <summary>A static copy of a network prefab's visible meshes under parent, placed at
    /// pos facing normal. Hidden parts and parts on layers 2, 13, 14 and 22 are left out;
    /// the copies share the prefab's meshes and materials.</summary>
    public static Transform DoorModel(string prefabName, Transform parent,
                                      Vector3 pos, Vector3 normal, int layer) {
        GameObject template = null;
        foreach (var np in Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs)
            if (np.Prefab != null && np.Prefab.name == prefabName) { template = np.Prefab; break; }
        if (template == null) return null;

        var root = new GameObject(prefabName + " (model)").transform;
        root.SetParent(parent, true);
        root.SetPositionAndRotation(pos, Quaternion.LookRotation(normal));
        // Part matrices are taken relative to the template root, so each copy keeps its placement
        // from the prefab while the new root carries pos and rotation.
        var worldToRoot = template.transform.worldToLocalMatrix;

        foreach (var mf in template.GetComponentsInChildren<MeshFilter>(true)) {
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null || mf.sharedMesh == null || !mr.enabled) continue;
            bool visible = true;
            // Walks from the part up to, but not including, the template root; any inactive object
            // on the way leaves the part out.
            for (var t = mf.transform; t != null && t != template.transform; t = t.parent)
                if (!t.gameObject.activeSelf) { visible = false; break; }
            int partLayer = mf.gameObject.layer;
            if (!visible || partLayer == 2 || partLayer == 13 || partLayer == 14 || partLayer == 22) continue;

            var m = worldToRoot * mf.transform.localToWorldMatrix;
            var go = new GameObject(mf.name) { layer = layer };
            go.transform.SetParent(root, false);
            go.transform.localPosition = m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
        }
        return root;
    }

    /// <summary>Scales the game's door to the opening, with a little slack on each side.</summary>
    public static Vector3 DoorScale(PizzeriaBuilder.LcDoor d) => new Vector3(
        Mathf.Clamp((d.width + 0.12f) / 1.9f, 0.4f, 2f),
        Mathf.Clamp((d.height + 0.10f) / 3.27f, 0.5f, 1.5f),
        1f);

    private static void SpawnDoors(RoundManager rm, PizzeriaBuilder pz) {
        int n = 0;
        foreach (var d in pz.DoorSpots) {
            var prefab = DoorPrefab(d.glass);
            // A missing prefab ends the whole method, so no later door is tried and the count
            // below is never logged.
            if (prefab == null) { Plugin.Log.LogWarning("No Lethal Company door prefab found."); return; }
            try {
                var parent = rm.mapPropsContainer != null ? rm.mapPropsContainer.transform : null;
                var go = UnityEngine.Object.Instantiate(prefab, d.pos,
                                                        Quaternion.Euler(0f, d.yaw, 0f), parent);
                // Example with DoorScale: a 1.0m by 2.5m opening gives x = 1.12 / 1.9 ≈ 0.59 and y
                // = 2.6 / 3.27 ≈ 0.80.
                go.transform.localScale = DoorScale(d);
                // Spawn(true) marks the network object to be destroyed with its scene.
                go.GetComponent<Unity.Netcode.NetworkObject>().Spawn(true);
                rm.spawnedSyncedObjects.Add(go);
                n++;
            } catch (Exception e) { Plugin.Log.LogWarning("Door spawn failed: " + e.Message); }
        }
        Plugin.Log.LogInfo($"Fazbear: placed {n} Lethal Company doors.");
    }

    /// <summary>Server only: places the game's doors (when the layout came from the map) and
    /// spawns the animatronics at their spots. The yellow bear only shows up some of the
    /// time unless it is set to always appear.</summary>
    public static void SpawnAnimatronics() {
        var rm = RoundManager.Instance;
        // Clients, other moons, and a layout cleared by a new floor or a scene unload all return
        // here.
        if (rm == null || !rm.IsServer || !OnFazbear || PizzeriaBuilder.Current == null) return;
        if (PizzeriaBuilder.Current.FromMap) SpawnDoors(rm, PizzeriaBuilder.Current);
        foreach (var s in PizzeriaBuilder.Current.Spawns) {
            // The bear stays unless Random.value, in 0 to 1, exceeds 0.35, so it appears in
            // roughly 35% of rounds when not forced.
            if (s.who == CharacterId.YellowBear && !Plugin.YellowBearAlways.Value &&
                UnityEngine.Random.value > 0.35f) continue;
            var type = Registry.Type(s.who);
            if (type == null) continue;
            try {
                var pos = s.pos;
                // Snaps the spot to the nearest nav mesh point within 2.5m; with none that close,
                // the raw spot is used.
                if (NavMesh.SamplePosition(pos, out var near, 2.5f, NavMesh.AllAreas)) pos = near.position;
                var spawned = rm.SpawnEnemyGameObject(pos, s.yaw, -1, type);
                // The returned reference is resolved to a network object before ServerInit; one
                // that does not resolve gets no ServerInit.
                if (spawned.TryGet(out var no)) {
                    var ai = no.GetComponent<AnimatronicAI>();
                    if (ai != null) ai.ServerInit(true);
                }
            } catch (Exception e) { Plugin.Log.LogError($"Couldn't spawn {s.who}: {e}"); }
        }
        Plugin.Log.LogInfo("Fazbear: the band is on stage.");
        SpawnSpringtrap(rm);
    }

    /// <summary>Spawns Springtrap inside: at the interior's own spot when there is one,
    /// else at a random inside AI node.</summary>
    private static void SpawnSpringtrap(RoundManager rm) {
        var type = Registry.Type(CharacterId.Springtrap);
        if (type == null) return;
        Vector3 spawnAt; float yaw = 0f;
        var fright = FrightInterior.Current;
        // With a fright interior, its doors are spawned first and its own spot and yaw are used;
        // otherwise a random inside node with yaw 0, and with no nodes nothing spawns.
        if (fright != null) {
            fright.SpawnDoors(rm);
            spawnAt = fright.SpringtrapSpawn; yaw = fright.SpringtrapYaw;
        } else if (rm.insideAINodes != null && rm.insideAINodes.Length > 0) {
            spawnAt = rm.insideAINodes[UnityEngine.Random.Range(0, rm.insideAINodes.Length)]
                        .transform.position;
        } else return;
        try {
            if (NavMesh.SamplePosition(spawnAt, out var near, 3f, NavMesh.AllAreas)) spawnAt = near.position;
            var spawned = rm.SpawnEnemyGameObject(spawnAt, yaw, -1, type);
            if (spawned.TryGet(out var no))
                no.GetComponent<AnimatronicAI>()?.ServerInit(false);
            Plugin.Log.LogInfo($"Fazbear: Springtrap is waiting underground at {spawnAt}.");
        } catch (Exception e) { Plugin.Log.LogError("Couldn't spawn Springtrap: " + e); }
    }
    private static readonly string[] keep = {
        "Systems", "Teleports", "OutOfBounds", "MapPropsContainer", "LightsContainer",
        "SpawnBlockers", "AnomalySpawnZones", "ItemShipAnimContainer"
    };

    /// <summary>True for anything under a kept container or an entrance.</summary>
    private static bool Kept(Transform t) {
        // Checks t itself and every ancestor, so one matching name or entrance anywhere above is
        // enough.
        for (var p = t; p != null; p = p.parent) {
            foreach (var name in keep)
                if (p.name == name) return true;
            if (p.GetComponent<EntranceTeleport>() != null) return true;
        }
        return false;
    }

    /// <summary>Turns off the moon scene's renderers, colliders, terrain, lights, sounds,
    /// particles, nav mesh data, probes, decals and local fog (kept objects and entrances
    /// aside) and untags its outside AI nodes.</summary>
    private static void Wipe(UnityEngine.SceneManagement.Scene scene) {
        int n = 0;
        foreach (var g in scene.GetRootGameObjects()) {
            foreach (var comp in g.GetComponentsInChildren<Component>(true)) {
                if (comp == null || comp is Transform || Kept(comp.transform)) continue;
                // Case order matters: Light, AudioSource, Terrain, the nav links and
                // ReflectionProbe are all Behaviours, so their cases must come before the general
                // Behaviour case. Only renderers, colliders and terrain add to the logged count.
                switch (comp) {
                    case Renderer r: r.enabled = false; n++; break;
                    case Collider c: c.enabled = false; n++; break;
                    case Terrain t: t.enabled = false; n++; break;
                    case Light l: l.enabled = false; break;
                    case AudioSource a: a.Stop(); a.enabled = false; break;
                    case ParticleSystem p: p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); break;
                    case NavMeshSurface s: s.RemoveData(); s.enabled = false; break;
                    case NavMeshLink l:    l.enabled = false; break;
                    case OffMeshLink l:    l.enabled = false; break;
                    case ReflectionProbe p: p.enabled = false; break;
                    case Behaviour b:
                        var tn = b.GetType().Name;
                        // Matched by type name only, so any Behaviour whose type name contains
                        // Probe is turned off as well.
                        if (tn == "DecalProjector" || tn == "LocalVolumetricFog" || tn.Contains("Probe"))
                            b.enabled = false;
                        break;
                }
            }
        }
        // Only nodes in the moon scene are untagged, so tag searches for OutsideAINode stop
        // returning them; inactive nodes are not found here and keep their tag.
        foreach (var node in GameObject.FindGameObjectsWithTag("OutsideAINode"))
            if (node.scene == scene) node.tag = "Untagged";
        Plugin.Log.LogInfo($"Fazbear: hid {n} pieces of the old landscape.");
    }

    /// <summary>Hides the moon's landscape and builds the pizzeria next to the landing spot,
    /// then moves the entrances and the item ship there, sets up the night and resets the
    /// outside AI nodes.</summary>
    private static void Build() {
        var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(FazbearMoon.Level.sceneName);
        if (!scene.IsValid()) { Plugin.Log.LogError("Fazbear: level scene not loaded?"); return; }

        var ship = StartOfRound.Instance.shipLandingPosition.position;
        // Ground is probed before Wipe, which turns off the scene colliders the raycasts in
        // ProbeGround could hit.
        float y = ProbeGround(ship);

        Wipe(scene);

        var root = new GameObject("Freddy Fazbear's Pizza");
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, scene);
        // The lot's origin sits 59.5m in -x and 5.7m in -z from the landing spot, at the probed
        // ground height.
        root.transform.position = new Vector3(ship.x - 59.5f, y, ship.z - 5.7f);

        var pz = new PizzeriaBuilder();
        pz.Build(root.transform);

        // Entrances and the item ship move only after Build, since they read the built door and
        // lot positions.
        MoveEntrances(pz);
        MoveItemShip(scene, root.transform, pz);
        Night(root.transform);
        ResetOutsideNodes();
        Plugin.Log.LogInfo($"87-Fazbear built (ground y = {y:F2}). " +
                           $"Night {FiveNights.Current} of {FiveNights.Count}, difficulty x{FiveNights.Factor:F2}.");
        Runner.Instance.StartCoroutine(AnnounceLater());
    }

    /// <summary>Ground height for the lot: the bottom of the ship's large solid colliders when
    /// that lies within 3m of the landing spot, else the first hit below the spot (ship and
    /// players skipped) clamped to within 3m, else the landing spot's own height.</summary>
    private static float ProbeGround(Vector3 land) {
        var shipTransform = StartOfRound.Instance.elevatorTransform;
        if (shipTransform != null) {
            float bottom = float.MaxValue;
            foreach (var c in shipTransform.GetComponentsInChildren<Collider>()) {
                // Only enabled, solid colliders wider than 2m in both x and z count; if none
                // qualify, bottom stays at float.MaxValue and fails the 3m test below.
                if (!c.enabled || c.isTrigger || c.bounds.size.x <= 2f || c.bounds.size.z <= 2f) continue;
                bottom = Mathf.Min(bottom, c.bounds.min.y);   // world space
            }
            Plugin.Log.LogInfo($"Fazbear: ship hull bottom y = {bottom:F2}, landing y = {land.y:F2}");
            // Example: landing y 10 and hull bottom 8.4 return 8.4; a bottom of 6.5 is out of
            // range and falls through to the raycast.
            if (bottom < land.y + 3f && bottom > land.y - 3f) return bottom;
        }
        // Casts from 14m in -x and 30m above the landing spot, 80m down through all layers,
        // triggers ignored.
        var hits = Physics.RaycastAll(land + new Vector3(-14f, 30f, 0f), Vector3.down, 80f,
                                      Physics.AllLayers, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits) {
            var col = h.collider;
            if (shipTransform != null && col.transform.IsChildOf(shipTransform)) continue;
            if (col.GetComponentInParent<PlayerControllerB>() != null) continue;
            // The first hit outside the ship and players is clamped: a hit 5m below a landing y of
            // 10 returns 7.
            return Mathf.Clamp(h.point.y, land.y - 3f, land.y + 3f);
        }
        return land.y;
    }

    /// <summary>Puts the building entrances at the pizzeria's doors: entrance 0 at the main
    /// door, the others side by side at the fire door.</summary>
    private static void MoveEntrances(PizzeriaBuilder pz) {
        foreach (var tp in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()) {
            if (!tp.isEntranceToBuilding) continue;
            var door = tp.entranceId == 0 ? pz.MainDoor : pz.FireDoor;
            // Ids above 1 are spaced 1.8m apart sideways: id 2 sits 1.8m and id 3 3.6m from the
            // fire door, id 1 on it.
            if (tp.entranceId > 1) {
                var side = Vector3.Cross(Vector3.up, door.normal);
                door.pos += side * (1.8f * (tp.entranceId - 1));
            }
            var t = tp.transform;
            var scale = t.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            // An entrance whose z extent beats its x is turned a quarter turn so its wide side
            // spans the door; Cross(normal, up) is the horizontal direction across the doorway.
            var rot = scale.z > scale.x
                ? Quaternion.LookRotation(Vector3.Cross(door.normal, Vector3.up), Vector3.up)
                : Quaternion.LookRotation(door.normal, Vector3.up);
            // The trigger sits 0.15m out from the door and 1.2m up, while the arrival point is
            // 1.2m out, just above the floor, facing along the normal.
            t.SetPositionAndRotation(door.pos + door.normal * 0.15f + Vector3.up * 1.2f, rot);
            if (tp.entrancePoint != null)
                tp.entrancePoint.SetPositionAndRotation(door.pos + door.normal * 1.2f + Vector3.up * 0.05f,
                                                         Quaternion.LookRotation(door.normal));
            Plugin.Log.LogInfo($"Fazbear: moved entrance #{tp.entranceId} into the pizzeria.");
        }
    }

    private static Transform Find(Transform t, string name) {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++) {
            var found = Find(t.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Shifts the item ship so that its landing position lands on the lot.</summary>
    private static void MoveItemShip(UnityEngine.SceneManagement.Scene scene, Transform root, PizzeriaBuilder pz) {
        foreach (var g in scene.GetRootGameObjects()) {
            var landing = Find(g.transform, "ItemShipLandingPosition");
            if (landing == null) continue;
            var itemShip = landing.parent;
            // A map-made layout chooses the spot through LotSpot; otherwise a point 36m along the
            // root's local x and z.
            var target = pz != null && pz.FromMap
                ? pz.LotSpot(new Vector3(-80f, -1150f, 0f))
                : root.TransformPoint(new Vector3(36f, 0f, 36f));
            // Moves the parent by the marker's offset: marker at (10, 0, 10) and target (40, 0,
            // 20) shift it by (30, 0, 10). Only the first marker found is used.
            itemShip.position += target - landing.position;
            return;
        }
    }

    /// <summary>Moonlight, a dark gradient sky and fog over the pizzeria.</summary>
    private static void Night(Transform root) {
        // Negative brightness settings clamp to 0; a setting of 0.5 gives the moonlight an
        // intensity of 2.
        float bright = Mathf.Max(0f, Plugin.NightBrightness.Value);
        // NightKeeper lives on the root, so the planet renderers it hides come back when the
        // pizzeria is destroyed.
        root.gameObject.AddComponent<NightKeeper>();
        LightKit.Directional(root, new Vector3(38f, 135f, 0f), new Color(0.62f, 0.7f, 1f), 4f * bright);
        try {
            var go = new GameObject("Fazbear Night Volume");
            go.transform.SetParent(root, false);
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            // Global, at full weight and priority 1000, so these overrides win over global volumes
            // of lower priority.
            volume.priority = 1000f;
            volume.weight = 1f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;
            var env = profile.Add<VisualEnvironment>(false);
            env.skyType.Override((int)SkyType.Gradient);
            env.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
            var sky = profile.Add<GradientSky>(false);
            sky.top.Override(new Color(0.012f, 0.016f, 0.045f));
            sky.middle.Override(new Color(0.04f, 0.045f, 0.08f));
            sky.bottom.Override(new Color(0.02f, 0.02f, 0.03f));
            sky.gradientDiffusion.Override(1.4f);
            var fog = profile.Add<Fog>(false);
            fog.enabled.Override(true);
            fog.meanFreePath.Override(70f);
            fog.albedo.Override(new Color(0.22f, 0.24f, 0.32f));
        } catch (Exception e) {
            Plugin.Log.LogWarning("Night sky volume failed (the sky may look odd): " + e.Message);
        }
    }

    /// <summary>Drops the round's cached outside AI nodes so they are gathered again.</summary>
    private static void ResetOutsideNodes() {
        var rm = RoundManager.Instance;
        // Nulls these RoundManager fields by name through reflection; a name that does not exist
        // is skipped.
        foreach (var name in new[] {
                     "outsideAINodes", "outsideAINodesUnordered", "outsideAIWaterNodes",
                     "outsideAIWaterNodesUnordered", "outsideAIDryNodes", "outsideAIDryNodesUnordered" }) {
            var field = AccessTools.Field(typeof(RoundManager), name);
            if (field != null) field.SetValue(rm, null);
        }
        // Asks the round to gather outside nodes again; any exception is swallowed.
        try { rm.GetOutsideAINodes(true); }
        catch { }
    }
}

}
