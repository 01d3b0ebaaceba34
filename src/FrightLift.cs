/*
 * Builds a two-floor elevator from a copy of the game's mineshaft elevator prefab and then runs it
 * each frame. Build clones the prefab under an inactive holder and strips it. It then turns,
 * scales and places the car against the shaft, records both floor positions and the car's
 * interior, adds gate leaves and buttons, and sets the static Current. Buttons only call Press,
 * which sends a network event; Apply takes a floor, records the trip in target and phaseStart, and
 * plays the start sound. Update drives gates, car, audio and rider carrying from that state: gates
 * close for one second, the car travels for nine, then floor takes target's value.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
namespace LethalFazbear
{
    // Elevator between two floors. The car is a clone of Lethal Company's own
    // mineshaft elevator prefab, stripped of its network and animation parts,
    // turned to face the doorway, scaled to the opening and run by this script.
    // Each shaft opening gets two sliding gate leaves, and each floor a call
    // button on the elevator's own panel.
    class FrightLift : MonoBehaviour
    {
        /// <summary>
        /// The single live lift; Build sets it last and OnDestroy clears it, while Apply and
        /// AnyoneInside read it.
        /// </summary>
        public static FrightLift Current;
        /// <summary>
        /// False when no lift exists, otherwise the flag Update recomputes every frame.
        /// </summary>
        public static bool AnyoneInside => Current != null && Current.anyoneInside;

        /// <summary>
        /// The clone's AnimContainer, reparented under the lift root; Update does nothing while it
        /// is null.
        /// </summary>
        Transform car;
        readonly List<Transform> gates = new List<Transform>();
        /// <summary>
        /// Parallel lists: index i in gates, gateClosed, gateOpen and gateFloor describes the same
        /// leaf, and Build adds to all four together.
        /// </summary>
        readonly List<Vector3> gateClosed = new List<Vector3>(), gateOpen = new List<Vector3>();
        /// <summary>
        /// 0 for a leaf at the top opening, 1 for one at the bottom, matching floor numbers.
        /// </summary>
        readonly List<int> gateFloor = new List<int>();
        /// <summary>
        /// World positions of the car at each floor, computed by Place.
        /// </summary>
        Vector3 topPos, bottomPos;
        /// <summary>
        /// The car's collider box in the car's own space, so InCar and CarCenter follow the car as
        /// it moves.
        /// </summary>
        Bounds localInside;
        /// <summary>
        /// Index matches the floor the button calls the car to: 0 top, 1 bottom.
        /// </summary>
        readonly InteractTrigger[] callButtons = new InteractTrigger[2];
        InteractTrigger carButton;
        AudioSource audioSrc, jingle;
        AudioClip startDown, startUp, travel, finish, ding;
        /// <summary>
        /// 0 is the top floor and 1 the bottom; starting at 0 matches the car being placed at
        /// topPos.
        /// </summary>
        int floor;
        /// <summary>
        /// -1 while idle, otherwise the floor the car is heading to; Apply refuses new trips while
        /// it is 0 or more.
        /// </summary>
        int target = -1;
        /// <summary>
        /// Time.time when the current trip began; both the gate-closing and travel phases are timed
        /// from it.
        /// </summary>
        float phaseStart;
        bool anyoneInside;
        /// <summary>
        /// A whole trip therefore takes GateTime + TravelTime = 10 seconds.
        /// </summary>
        const float GateTime = 1f, TravelTime = 9f;
        public Vector3 DoorDir;

        // ----- build ------------------------------------------------------------

        public static FrightLift Build(FrightInterior f, Vector3 doorDir, Vector3 shaftCenterTop, Vector3 shaftCenterBottom,
            float topFloorY, float bottomFloorY, float openingWidth, float openingHeight, Vector3 topCall, Vector3 bottomCall)
        {
            // A controller whose scene is not valid is a prefab asset rather than an object placed
            // in a loaded scene, so the copy is taken from the asset.
            MineshaftElevatorController source = null;
            foreach (MineshaftElevatorController c in Resources.FindObjectsOfTypeAll<MineshaftElevatorController>())
                if (c != null && !c.gameObject.scene.IsValid()) { source = c; break; }
            if (source == null)
            {
                Plugin.Log.LogWarning("Fright elevator: Lethal Company's mineshaft elevator isn't loaded, keeping the old lift.");
                return null;
            }
            // The clone goes under an inactive parent, so its components do not wake while they
            // are being stripped.
            GameObject holder = new GameObject("Lift Holder");
            holder.SetActive(false);
            GameObject clone = Object.Instantiate(source.gameObject, holder.transform);
            clone.name = "Fright Elevator (LC)";
            AudioClip startDown, startUp, travel, finish;
            // The clips are read from the source before anything is stripped.
            AudioClips(source, out startDown, out startUp, out travel, out finish);
            Strip(clone);
            GameObject root = new GameObject("Fright Lift");
            root.transform.SetParent(f.Root, false);
            FrightLift lift = root.AddComponent<FrightLift>();
            lift.startDown = startDown;
            lift.startUp = startUp;
            lift.travel = travel;
            lift.finish = finish;

            // Only AnimContainer becomes the car; the two panels are moved out separately, and
            // whatever else remains is destroyed with the holder.
            Transform carT = clone.transform.Find("AnimContainer");
            Transform topPanel = clone.transform.Find("TopElevatorPanel"), bottomPanel = clone.transform.Find("BottomElevatorPanel");
            // Each early exit destroys both holder and root, and Current is not yet set, so no
            // half-built lift remains.
            if (carT == null)
            {
                Object.Destroy(holder);
                Object.Destroy(root);
                return null;
            }
            // Keeps the world pose the clone had, so later measurements start from it.
            carT.SetParent(root.transform, true);
            lift.car = carT;
            lift.DoorDir = new Vector3(doorDir.x, 0f, doorDir.z).normalized;

            // The car's solid colliders
            List<Collider> cols = new List<Collider>();
            // Trigger colliders are left out because only solid ones form the walls and floor
            // being measured.
            foreach (Collider c in carT.GetComponentsInChildren<Collider>())
                if (!c.isTrigger)
                    cols.Add(c);
            if (cols.Count == 0)
            {
                Object.Destroy(holder);
                Object.Destroy(root);
                return null;
            }
            // The box starts from the first collider's bounds rather than a default Bounds, so it
            // never takes in the world origin.
            Bounds colBounds = cols[0].bounds;
            foreach (Collider c in cols)
                colBounds.Encapsulate(c.bounds);
            Transform door = carT.Find("Colliders/DoorCollider");
            // The wall direction runs from the car's centre toward its door collider, which shows
            // which side the door is on.
            Vector3 wall = door != null ? door.position - colBounds.center : carT.right;
            wall.y = 0f;
            // A door at the centre gives no usable direction, so the car's right axis is used
            // instead.
            if (wall.sqrMagnitude < 0.0001f)
                wall = carT.right;
            Vector3 want = doorDir;
            want.y = 0f;
            want.Normalize();
            // Turns the car about its centre by the signed angle from door side to want. Example:
            // door side +x and want +z give -90 degrees, and turning -90 about up maps +x onto +z.
            carT.RotateAround(colBounds.center, Vector3.up, Vector3.SignedAngle(wall.normalized, want, Vector3.up));
            if (door != null)
                Object.Destroy(door.gameObject);              // its wall becomes a doorway
            // Collider bounds only reflect the rotation after the transforms are synced; the null
            // checks skip colliders already gone.
            Physics.SyncTransforms();
            colBounds = cols[0].bounds;
            foreach (Collider c in cols)
                if (c != null)
                    colBounds.Encapsulate(c.bounds);

            // Horizontal axis across the opening; for want +z it is +x.
            Vector3 side = Vector3.Cross(Vector3.up, want);
            Renderer wallMesh = carT.Find("elevatorWallsMesh") != null ? carT.Find("elevatorWallsMesh").GetComponent<Renderer>() : null;
            Bounds visible = wallMesh != null ? wallMesh.bounds : colBounds;
            // Width of the walls across the opening, taken by projecting the box size onto the
            // side axis.
            float across = Mathf.Abs(Vector3.Dot(visible.size, new Vector3(Mathf.Abs(side.x), 0f, Mathf.Abs(side.z))));
            // Scale the car so it spans the opening
            float scale = across > 0.1f ? Mathf.Clamp(openingWidth * 1.02f / across, 0.8f, 3f) : 1f;
            // Multiplies the existing scale, so the prefab's own proportions are kept.
            carT.localScale *= scale;
            Physics.SyncTransforms();
            colBounds = cols[0].bounds;
            foreach (Collider c in cols)
                if (c != null)
                    colBounds.Encapsulate(c.bounds);

            // The floor top: the highest thin collider in the lower half of the car
            float floorTop = colBounds.min.y;
            // Colliders thinner than 0.6 whose centre lies below the box middle count as floor
            // slabs; with none, the box bottom is used.
            foreach (Collider c in cols)
                if (c != null && c.bounds.size.y < 0.6f && c.bounds.center.y < colBounds.center.y)
                    floorTop = Mathf.Max(floorTop, c.bounds.max.y);
            // Re-measure the walls (or the colliders without them) after the scaling.
            visible = wallMesh != null ? wallMesh.bounds : colBounds;

            // Depth of the walls along the doorway direction.
            float depth = Mathf.Abs(Vector3.Dot(visible.size, new Vector3(Mathf.Abs(want.x), 0f, Mathf.Abs(want.z))));
            // The car's centre sits half its depth plus 0.06 behind the shaft centre, so its open
            // face lines up with the opening. Example: depth 4 puts it 2.06 back.
            Vector3 topPlace = shaftCenterTop - want * (depth * 0.5f + 0.06f);
            Vector3 bottomPlace = shaftCenterBottom - want * (depth * 0.5f + 0.06f);
            // Place works from the current carT.position, visible and floorTop, so both calls must
            // run before the car is moved.
            lift.topPos = Place(topPlace, topFloorY);
            lift.bottomPos = Place(bottomPlace, bottomFloorY);
            // The car starts at the top, which agrees with floor starting at 0.
            carT.position = lift.topPos;
            Physics.SyncTransforms();
            colBounds = cols[0].bounds;
            foreach (Collider c in cols)
                if (c != null)
                    colBounds.Encapsulate(c.bounds);

            // The car's inside, in its own space, and its button at the control box
            lift.localInside = new Bounds(carT.InverseTransformPoint(colBounds.center), Vector3.zero);
            foreach (Vector3 pt in Corners(colBounds))
                lift.localInside.Encapsulate(carT.InverseTransformPoint(pt));
            // Without a controlBox the button goes 0.3 above the collider centre.
            Transform box = carT.Find("controlBox");
            Vector3 buttonSpot = box != null ? box.position : colBounds.center + Vector3.up * 0.3f;
            // The car button always asks for the other floor: at floor 0 it requests 1, at floor 1
            // it requests 0.
            lift.carButton = OfficeDoor.Trigger(carT, buttonSpot, Quaternion.LookRotation(want), "Go down : [E]", p =>
                lift.Press(lift.floor == 0 ? 1 : 0));
            lift.carButton.GetComponent<BoxCollider>().size = new Vector3(0.5f, 0.6f, 0.5f);
            // Gives the button a kinematic body that does not fall.
            OwnBody(lift.carButton);

            // The call buttons, one on each floor's shaft panel.
            lift.callButtons[0] = Panel(topPanel, root.transform, CallSpot(shaftCenterTop, topFloorY, topCall), want, () => lift.Press(0));
            lift.callButtons[1] = Panel(bottomPanel, root.transform, CallSpot(shaftCenterBottom, bottomFloorY, bottomCall), want, () => lift.Press(1));
            foreach (InteractTrigger b in lift.callButtons)
                if (b != null)
                    OwnBody(b);

            // The shaft openings: two leaves across the opening at each end, drawn in
            // the wall's own tint, sliding apart when the car stands at their floor.
            Material wallMaterial = null;
            // The leaves use the walls' shared material when one exists, so they match the car.
            Transform meshT = carT.Find("elevatorWallsMesh");
            if (meshT != null && meshT.GetComponent<Renderer>() != null)
                wallMaterial = meshT.GetComponent<Renderer>().sharedMaterial;
            // end 0 is the top opening and 1 the bottom, stored in gateFloor as floor numbers.
            for (int end = 0; end < 2; end++)
            {
                Vector3 center = end == 0 ? shaftCenterTop : shaftCenterBottom;
                float baseY = end == 0 ? topFloorY : bottomFloorY;
                float leafY = baseY + openingHeight * 0.5f;
                // s takes -1 and +1, one leaf on each side of the opening's centre.
                for (int s = -1; s <= 1; s += 2)
                {
                    GameObject leaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    leaf.name = "Lift Gate";
                    leaf.layer = 8;
                    leaf.transform.SetParent(root.transform, true);
                    leaf.transform.rotation = Quaternion.LookRotation(want);
                    // Each leaf is half the opening wide, full height and 0.08 thick.
                    leaf.transform.localScale = new Vector3(openingWidth * 0.5f, openingHeight, 0.08f);
                    // Each leaf centre sits a quarter width off-centre, so the two meet in the
                    // middle; 0.02 along want sets them slightly out from the shaft centre.
                    Vector3 closed = new Vector3(center.x, leafY, center.z) + side * (s * openingWidth * 0.25f) + want * 0.02f;
                    leaf.transform.position = closed;
                    if (wallMaterial != null)
                        leaf.GetComponent<Renderer>().sharedMaterial = wallMaterial;
                    lift.gates.Add(leaf.transform);
                    lift.gateClosed.Add(closed);
                    // Open slides each leaf a further 0.48 widths outward. Example: width 2 gives
                    // closed centres at ±0.5 and open at ±1.46, leaving inner edges at ±0.96.
                    lift.gateOpen.Add(closed + side * (s * openingWidth * 0.48f));
                    lift.gateFloor.Add(end);
                }
            }
            // Reuses the prefab's own audio source when present, otherwise adds one to the car.
            lift.audioSrc = carT.Find("MineshaftElevatorAudio") != null ? carT.Find("MineshaftElevatorAudio").GetComponent<AudioSource>() : carT.gameObject.AddComponent<AudioSource>();
            if (lift.audioSrc != null)
            {
                lift.audioSrc.enabled = true;
                lift.audioSrc.spatialBlend = 1f;
                if (Registry.MixerGroup != null)
                    lift.audioSrc.outputAudioMixerGroup = Registry.MixerGroup;
            }
            Transform jingleT = carT.Find("ElevatorJingle");
            if (jingleT != null)
            {
                // The jingle object's colliders are removed, keeping only its sound.
                foreach (Collider c in jingleT.GetComponents<Collider>()) Object.Destroy(c);
                lift.jingle = jingleT.GetComponent<AudioSource>();
                if (lift.jingle != null)
                {
                    lift.jingle.enabled = true;
                    // Kept silent and looping here; Update starts it once travel begins and stops
                    // it on arrival.
                    lift.jingle.playOnAwake = false;
                    lift.jingle.loop = true;
                    lift.jingle.Stop();
                    lift.jingle.spatialBlend = 1f;
                    lift.jingle.maxDistance = Mathf.Max(lift.jingle.maxDistance, 12f);
                    // Falls back to the source controller's jingle clip when the copy has none.
                    if (lift.jingle.clip == null)
                        lift.jingle.clip = source.elevatorJingleMusic != null ? source.elevatorJingleMusic.clip : null;
                    if (Registry.MixerGroup != null)
                        lift.jingle.outputAudioMixerGroup = Registry.MixerGroup;
                }
            }

            // The car and panels are already reparented, so only the unused rest of the clone
            // goes.
            Object.Destroy(holder);

            // A later Build replaces Current with its own lift.
            Current = lift;
            // Puts the leaves straight into place: idle at floor 0, so the top leaves open and the
            // bottom ones close.
            lift.SnapGates();
            Plugin.Log.LogInfo($"Fright elevator: Lethal Company car at {lift.topPos} / {lift.bottomPos}, scale {scale:F2}");
            return lift;

            // Where the car stands so its walls are centred on the shaft and its floor top is at the floor.
            Vector3 Place(Vector3 shaftCenter, float floorY)
            {
                // Shifts the car so the walls' horizontal centre lands on the shaft centre and
                // floorTop lands on floorY. Example: floorTop 10.2 and floorY 0 move it down by
                // 10.2.
                Vector3 mid = visible.center;
                Vector3 shift = shaftCenter - new Vector3(mid.x, 0f, mid.z);
                shift.y = 0f;
                return carT.position + new Vector3(shift.x, floorY - floorTop, shift.z);
            }

            // A spot on the wall beside the opening for a call button, or the fallback.
            Vector3 CallSpot(Vector3 shaftCenter, float floorY, Vector3 fallback)
            {
                // Tries each side of the opening, from 1.3 above the floor, half a width plus 0.45
                // out and 0.6 in front, casting back against want up to 1.2. The first hit wins
                // and is moved 0.03 off the wall.
                foreach (float sign in new[] { 1f, -1f })
                    if (Physics.Raycast(new Vector3(shaftCenter.x, floorY + 1.3f, shaftCenter.z) + side * (sign * (openingWidth * 0.5f + 0.45f)) + want * 0.6f,
                        -want, out RaycastHit wallHit, 1.2f, 256, QueryTriggerInteraction.Ignore))
                        return wallHit.point + want * 0.03f;
                return fallback;
            }
        }

        // A kinematic body of the trigger's own, without gravity.
        static void OwnBody(InteractTrigger t)
        {
            Rigidbody rb = t.gameObject.GetComponent<Rigidbody>() ?? t.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        // The eight corners of a box.
        static IEnumerable<Vector3> Corners(Bounds b)
        {
            // The bits of i choose min or max per axis: bit 0 for x, bit 1 for y, bit 2 for z.
            // Example: i = 5 gives max x, min y, max z.
            for (int i = 0; i < 8; i++)
                yield return new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                        (i & 2) == 0 ? b.min.y : b.max.y,
                                        (i & 4) == 0 ? b.min.z : b.max.z);
        }

        // ----- the source prefab -------------------------------------------------

        // The source elevator's start-down, start-up, travel and finish clips.
        static void AudioClips(MineshaftElevatorController c, out AudioClip startDown, out AudioClip startUp, out AudioClip travel, out AudioClip finish)
        {
            // The finish-down clip is the one Update plays on arrival in either direction.
            startDown = c.elevatorStartDownSFX;
            startUp = c.elevatorStartUpSFX;
            travel = c.elevatorTravelSFX;
            finish = c.elevatorFinishDownSFX;
        }

        // Removes the clone's network, interaction and animation parts and the
        // pieces this lift doesn't use; what bodies remain are kinematic and no
        // sound plays on its own.
        static void Strip(GameObject root)
        {
            // DestroyImmediate removes parts at once rather than at frame end, so later Finds and
            // searches on the clone no longer see them.
            foreach (NetworkBehaviour n in root.GetComponentsInChildren<NetworkBehaviour>(true))
                Object.DestroyImmediate(n);
            string[] legacy =
            {
                "ElevatorBounds", "ElevatorBottomPoint", "ElevatorBottomPointDoor", "ElevatorTopPoint",
                "AnimContainer/ElevatorCords",
                "AnimContainer/NavMesh", "AnimContainer/Colliders/NavMeshObstacles",
                "AnimContainer/ElevatorButtonTrigger",
                "AnimContainer/ItemDropRegion", "AnimContainer/PhysicsRegion",
                "AnimContainer/DoorHinge",
            };
            // Each listed path is removed only if the clone has it.
            foreach (string p in legacy)
            {
                Transform t = root.transform.Find(p);
                if (t != null) Object.DestroyImmediate(t.gameObject);
            }
            // Whole GameObjects carrying a trigger go, not just the component.
            foreach (InteractTrigger t in root.GetComponentsInChildren<InteractTrigger>(true))
                Object.DestroyImmediate(t.gameObject);
            foreach (Animator a in root.GetComponentsInChildren<Animator>(true))
                Object.DestroyImmediate(a);
            foreach (NetworkObject o in root.GetComponentsInChildren<NetworkObject>(true))
                Object.DestroyImmediate(o);
            // Rigidbodies that survive are made kinematic and gravity-free, so the car does not
            // move by physics.
            foreach (Rigidbody r in root.GetComponentsInChildren<Rigidbody>(true))
            {
                r.isKinematic = true;
                r.useGravity = false;
            }
            // No source on the clone starts sounding by itself when it becomes active.
            foreach (AudioSource s in root.GetComponentsInChildren<AudioSource>(true))
                s.playOnAwake = false;
        }

        // A call button: the nearest wall around the spot gives the facing, the
        // panel is turned to it and set on the spot, and a fresh trigger goes in
        // front of it.
        static InteractTrigger Panel(Transform panel, Transform parent, Vector3 at, Vector3 fallbackNormal, System.Action act)
        {
            // Four horizontal rays look for walls; each hit shortens reach, so a later ray only
            // counts if it hits closer. Later rays start from the updated spot.
            Vector3 normal = fallbackNormal;
            float reach = 1.5f;
            foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (Physics.Raycast(at, dir, out RaycastHit hit, reach, 256, QueryTriggerInteraction.Ignore))
                {
                    reach = hit.distance;
                    normal = hit.normal;
                    at = hit.point + hit.normal * 0.04f;
                }
            // The facing is kept horizontal so the panel stands upright.
            normal.y = 0f;
            normal.Normalize();
            if (panel != null)
            {
                panel.SetParent(parent, true);
                // The panel's -right axis is taken as its face and turned onto the wall normal.
                Vector3 face = -panel.right;
                face.y = 0f;
                panel.rotation = Quaternion.FromToRotation(face.normalized, normal) * panel.rotation;
                Renderer r = panel.GetComponentInChildren<Renderer>();
                // The offset puts the renderer's centre, not the pivot, on the spot.
                Vector3 offset = r != null ? panel.position - r.bounds.center : Vector3.zero;
                panel.position = at + offset;
            }
            // The trigger sits 0.05 in front of the wall and looks into it.
            return OfficeDoor.Trigger(parent, at + normal * 0.05f, Quaternion.LookRotation(-normal), "Call elevator : [E]", p => act());
        }

        private void Press(int to)
        {
            // Pressing does not move anything itself; it sends a Lift event carrying the floor in
            // its sound byte.
            FazNet.Send(new NetEvent { kind = NetKind.Lift, sound = (byte)to });
        }
        /// <summary>
        /// Apply ignores the request when there is no lift, a trip is running, or the car is
        /// already at that floor. Otherwise it plays startDown when heading to 1 and startUp when
        /// heading to 0.
        /// </summary>
        public static void Apply(byte to)
        {
            FrightLift instance = Current;
            if (instance == null || instance.target >= 0 || to == instance.floor)
                return;
            instance.target = to;
            instance.phaseStart = Time.time;
            if (instance.audioSrc != null)
                instance.audioSrc.PlayOneShot(to == 1 ? instance.startDown : instance.startUp, Plugin.Volume.Value);
        }
        void SnapGates()
        {
            // A leaf is open only while idle and at the car's floor; every other leaf is closed.
            for (int i = 0; i < gates.Count; i++)
                gates[i].position = target < 0 && gateFloor[i] == floor ? gateOpen[i] : gateClosed[i];
        }

        // ----- run time ---------------------------------------------------------

        void Update()
        {
            if (car == null)
                return;
            // No local player is carried when the network manager is missing.
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            Vector3 before = car.position;

            // Open factor: 1 while idle; during a trip it falls from 1 to 0 over GateTime.
            // Example: 0.25 s in gives 0.75.
            float open = target < 0 ? 1f : 0f;
            if (target >= 0)
                open = Mathf.Clamp01(1f - (Time.time - phaseStart) / GateTime);
            for (int i = 0; i < gates.Count; i++)
            {
                // During a trip floor still holds the origin, so its leaves close while the others
                // stay shut.
                float t = gateFloor[i] == floor ? open : 0f;
                // Each frame moves a leaf a deltaTime * 6 share of the way toward its goal (about
                // 10% at 60 fps), so leaves glide instead of snapping.
                gates[i].position = Vector3.Lerp(gates[i].position, Vector3.Lerp(gateClosed[i], gateOpen[i], t), Time.deltaTime * 6f);
            }

            if (target >= 0)
            {
                // Share of travel done after the gates' second. Example: 5.5 s into a trip gives
                // (5.5 - 1) / 9 = 0.5.
                float u = (Time.time - phaseStart - GateTime) / TravelTime;
                if (u >= 0f)
                {
                    if (audioSrc != null && travel != null && !audioSrc.isPlaying)
                    {
                        audioSrc.clip = travel;
                        audioSrc.loop = true;
                        audioSrc.Play();
                    }
                    if (jingle != null && !jingle.isPlaying)
                    {
                        // A loaded "elevator_music" clip replaces the jingle's clip; without one
                        // the existing clip is used.
                        AudioClip music = FnafAudio.Get("elevator_music");
                        if (music != null)
                            jingle.clip = music;
                        if (jingle.clip != null)
                        {
                            jingle.volume = 0.6f * Plugin.Volume.Value;
                            jingle.Play();
                        }
                    }
                    // Heading to 1 runs top to bottom; heading to 0 runs bottom to top.
                    Vector3 from = target == 1 ? topPos : bottomPos, to = target == 1 ? bottomPos : topPos;
                    // SmoothStep eases the start and end, and the clamp stops the car exactly at
                    // its destination on the last frame.
                    car.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u)));
                    if (u >= 1f)
                    {
                        // After arrival floor is the new floor and target is -1, so the next
                        // frames open that floor's leaves.
                        floor = target;
                        target = -1;
                        if (jingle != null)
                            jingle.Stop();
                        if (audioSrc != null)
                        {
                            audioSrc.loop = false;
                            audioSrc.Stop();
                            if (finish != null)
                                audioSrc.PlayOneShot(finish, Plugin.Volume.Value);
                            audioSrc.PlayOneShot(Sfx.Ding(), 0.8f * Plugin.Volume.Value);
                        }
                    }
                }
            }

            // The local player, when standing in the car, comes along.
            Vector3 ride = car.position - before;
            // The player's position is carried along by this frame's car move before the test, so a
            // rider standing near the floor is still counted even when the car has moved out from
            // under them. The move goes through the character controller, so collisions still apply.
            if (me != null && !me.isPlayerDead && ride.sqrMagnitude > 0f && InCar(me.transform.position + ride))
                me.thisController.Move(ride);
            // Recomputed from scratch every frame, stopping at the first live, controlled player
            // found inside.
            anyoneInside = false;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && InCar(p.transform.position))
                { anyoneInside = true; break; }

            if (carButton != null)
            {
                // The car button is disabled during a trip, and its tip names the direction from
                // the current floor.
                carButton.interactable = target < 0;
                carButton.hoverTip = floor == 0 ? "Go down : [E]" : "Go up : [E]";
            }
            // A call button is disabled during a trip and at its own floor.
            for (int i = 0; i < 2; i++)
                if (callButtons[i] != null)
                    callButtons[i].interactable = target < 0 && floor != i;
        }

        // The car's standing spot, in world space.
        public Vector3 CarCenter => car.TransformPoint(localInside.center) - Vector3.up * localInside.extents.y * car.lossyScale.y * 0.9f;

        /// <summary>
        /// Logs the car's colliders, the walls' size, and rays from the player's camera to each
        /// button using the player's interactable mask read by reflection. It also logs rays from
        /// 1.4 in front of each call panel back toward it.
        /// </summary>
        public void DevReport(PlayerControllerB me)
        {
            foreach (Collider c in car.GetComponentsInChildren<Collider>(true))
                Plugin.Log.LogInfo($"[dev] lift collider {c.name} L{c.gameObject.layer} trig {c.isTrigger} en {c.enabled} {c.bounds.center} {c.bounds.size}");
            Transform w = car.Find("elevatorWallsMesh");
            if (w != null && w.GetComponent<Renderer>() != null)
                Plugin.Log.LogInfo($"[dev] lift walls mesh {w.GetComponent<Renderer>().bounds.size}");
            int mask = (int)AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(me);
            Vector3 from = me.gameplayCamera.transform.position;
            foreach (InteractTrigger b in new[] { carButton, callButtons[0], callButtons[1] })
            {
                if (b == null) continue;
                Vector3 to = b.transform.position - from;
                string hit = Physics.Raycast(from, to.normalized, out RaycastHit h, 30f, mask)
                    ? $"{h.collider.name} (transform {h.transform.name}) L{h.collider.gameObject.layer} at {h.distance:F2}" : "nothing";
                Plugin.Log.LogInfo($"[dev] lift ray to {b.hoverTip} ({to.magnitude:F2} m): hits {hit}; trigger L{b.gameObject.layer} tag {b.tag}");
            }
            foreach (InteractTrigger b in callButtons)
            {
                if (b == null) continue;
                Vector3 outward = -b.transform.forward;
                outward.y = 0f;
                outward.Normalize();
                Vector3 origin = b.transform.position + outward * 1.4f;
                string hit = Physics.Raycast(origin, (b.transform.position - origin).normalized, out RaycastHit h, 5f, mask)
                    ? $"{h.collider.name} (transform {h.transform.name}) at {h.distance:F2}" : "nothing";
                Plugin.Log.LogInfo("[dev] lift ray from in front of a call panel: hits " + hit);
            }
        }
        /// <summary>
        /// Invokes the trigger's handler directly, the same path as a player press, so it ends in
        /// Press.
        /// </summary>
        public void DevPressCar(PlayerControllerB me)
            => carButton.onInteract.Invoke(me);
        /// <summary>
        /// floor uses the callButtons indexing: 0 top, 1 bottom.
        /// </summary>
        public void DevPressCall(int floor, PlayerControllerB me)
            => callButtons[floor].onInteract.Invoke(me);

        public bool InCar(Vector3 world)
        {
            // The point is raised 0.3 so a player's position at floor level falls inside the box
            // rather than on its bottom face.
            Vector3 inside = car.InverseTransformPoint(world + Vector3.up * 0.3f);
            return localInside.Contains(inside);
        }

        void OnDestroy()
        {
            // Only clears Current when it is still this lift, so destroying a replaced lift leaves
            // the newer one in place.
            if (Current == this)
                Current = null;
        }
    }
}
