/*
 * Drives a generated interior for the local player once Setup has supplied its FrightInterior;
 * until then Update does nothing. Each frame Update runs the timed entrance correction and power
 * check, then the alarm, lift, out-of-bounds rescue and ambience steps in that order. Power sets
 * powerOn and powerKnown, which Alarm reads to decide whether the alarm plays. Every audio source
 * comes from Src and is parented to this object. The rescue and lift work by teleporting the local
 * player, while sounds are placed around the map's floor points.
 */
using UnityEngine;

namespace LethalFazbear
{
    // Per-interior runtime:
    //   - for a short window after setup, exit teleports are moved onto the map's entrance and exit spots
    //   - the map lights and an alarm follow the breaker box
    //   - a lift between the upper and lower floors, a rescue for players outside the map, and ambience
    class FrightRuntime : MonoBehaviour
    {
        FrightInterior f; float until, nextFix, nextPower, nextEcho, nextFavor; bool powerKnown;
        float inCarFor; bool needExit;
        AudioSource ambUp, ambDown, fan, alarm, oneShot, ding;
        float outsideFor;

        /// <summary>
        /// Opens a 90 second window for entrance fixing and schedules the first echo 30–60 s and
        /// the first party favor 90–180 s after setup.
        /// </summary>
        public void Setup(FrightInterior fright)
        {
            f = fright;
            until = Time.time + 90f;
            nextEcho = Time.time + UnityEngine.Random.Range(30f, 60f);
            nextFavor = Time.time + UnityEngine.Random.Range(90f, 180f);
        }

        /// <summary>
        /// Builds a fully 3D source with linear falloff between min and max and no doppler;
        /// parenting it here ties its lifetime to this component.
        /// </summary>
        AudioSource Src(Vector3 pos, float min, float max)
        {
            var g = new GameObject("Fright Audio");
            g.transform.SetParent(transform, true);
            g.transform.position = pos;
            var a = g.AddComponent<AudioSource>();
            a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = min; a.maxDistance = max; a.dopplerLevel = 0f;
            if (Registry.MixerGroup != null) a.outputAudioMixerGroup = Registry.MixerGroup;
            return a;
        }

        void Update()
        {
            if (f == null || f.Root == null) return;
            if (Time.time < until && Time.time > nextFix) { nextFix = Time.time + 0.5f; FixEntrances(); }
            if (Time.time > nextPower) { nextPower = Time.time + 1f; Power(); }
            Alarm();
            Lift();
            Rescue();
            Sound();
        }

        // Backup for the outside walls: a player standing beyond the map edge with no interior ground
        // under them for about two seconds is put back at the main entrance.
        void Rescue()
        {
            var me = Local();
            if (me == null || me.isPlayerDead || !me.isInsideFactory || f.Floor.Count == 0) return;
            if (Time.frameCount % 10 != 0) return;

            Vector3 p = me.transform.position;
            float best = float.MaxValue;
            foreach (var o in f.Floor)
            {
                Vector3 d = o - p;
                // Vertical offset is weighted four times in the squared distance, so the 25·Scale²
                // limit means 5·Scale horizontally or 2.5·Scale vertically; at scale 1, 3 across
                // and 2 up gives 9 + 16 = 25, still inside.
                float dist = new Vector2(d.x, d.z).sqrMagnitude + d.y * d.y * 4f;
                if (dist < best) best = dist;
            }

            bool outside = false;
            // Beyond 625·Scale² (25 units at scale 1) the player is outside outright; between the
            // limits, only if no ground lies within 40 below or the ground hit is the boundary
            // collider.
            if (best > 25f * f.Scale * f.Scale)
            {
                if (best > 625f * f.Scale * f.Scale) outside = true;
                else if (!Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit h, 40f, 256, QueryTriggerInteraction.Ignore)) outside = true;
                else if (h.collider != null && h.collider.name == "Fright Boundary") outside = true;
            }

            outsideFor = outside ? outsideFor + Time.deltaTime * 10f : 0f;
            if (outsideFor < 2f) return;
            outsideFor = 0f;

            Plugin.Log.LogWarning($"Fright: player was outside the map at {p}, moving them back to the entrance.");
            me.TeleportPlayer(f.Main.pos + f.Main.normal * 1.2f, withRotation: false, 0f, false, true);
        }

        void FixEntrances()
        {
            int extra = 0;
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (e.isEntranceToBuilding) continue;
                // Entrance id 0 goes to the main spot and higher ids go to the exits in turn; with
                // two exits, ids 3 and 4 wrap to the first and second exits and are pushed
                // sideways by 1.8 and then 3.6.
                FrightInterior.Spot s = e.entranceId == 0 ? f.Main : f.Exits[(e.entranceId - 1) % f.Exits.Count];
                if (e.entranceId > f.Exits.Count) s.pos += Vector3.Cross(Vector3.up, s.normal) * (1.8f * (1 + extra++));
                var t = e.transform;
                t.SetPositionAndRotation(s.pos, Quaternion.LookRotation(s.normal));
                if (e.entrancePoint != null)
                {
                    // If the entrance point sat behind the spot, the teleport is turned to face
                    // -normal before the point is moved 1.1 out in front.
                    if (Vector3.Dot(e.entrancePoint.position - s.pos, s.normal) < 0f) t.rotation = Quaternion.LookRotation(-s.normal);
                    e.entrancePoint.SetPositionAndRotation(s.pos + s.normal * 1.1f + Vector3.up * 0.05f, Quaternion.LookRotation(s.normal));
                }
            }
        }

        bool powerOn = true;

        /// <summary>
        /// Runs once a second; a missing breaker box counts as powered. The first call always
        /// applies, and later calls only act when the state changes.
        /// </summary>
        void Power()
        {
            var box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            bool on = box == null || box.isPowerOn;
            if (powerKnown && on == powerOn) return;
            powerKnown = true; powerOn = on;
            foreach (var l in f.Lights) if (l != null) l.gameObject.SetActive(on);

            if (alarm == null)
            {
                AudioClip clip = FnafAudio.Get("alarm");
                if (clip != null)
                {
                    alarm = Src(f.Main.pos, 4f, 45f); alarm.clip = clip; alarm.loop = true; alarm.volume = 0.35f * Plugin.Volume.Value;
                }
            }
        }

        void Alarm()
        {
            if (alarm == null) return;
            var me = Local();
            // The alarm needs power known to be off, more than 20 s since level load and a live
            // player inside; it follows 2 above that player so it stays close.
            bool onboard = !powerOn && powerKnown && Time.timeSinceLevelLoad > 20f && me != null && !me.isPlayerDead && me.isInsideFactory;
            if (onboard) { alarm.transform.position = me.transform.position + Vector3.up * 2f; if (!alarm.isPlaying) alarm.Play(); }
            else if (alarm.isPlaying) alarm.Stop();
        }

        static GameNetcodeStuff.PlayerControllerB Local()
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Only used when f.Lift is null. The player must stay 1.6 s in a car volume, and needExit
        /// blocks another ride until they leave both volumes.
        /// </summary>
        void Lift()
        {
            var me = Local();
            if (me == null || me.isPlayerDead || !me.isPlayerControlled) return;
            Vector3 p = me.transform.position + Vector3.up * 0.5f;

            if (f.Lift != null) return;
            bool inTop = f.CarTop.Contains(p), inBottom = f.CarBottom.Contains(p);
            if (!inTop && !inBottom) { inCarFor = 0f; needExit = false; return; }
            if (needExit) return;
            inCarFor += Time.deltaTime;
            if (inCarFor < 1.6f) return;

            inCarFor = 0f; needExit = true;
            Vector3 arrive = inTop ? f.BottomArrive : f.TopArrive;
            // The arrival point is snapped onto ground found within 4 below a point 1.5 above it,
            // then lifted 0.05 so the player is not sunk into it.
            if (Physics.Raycast(arrive + Vector3.up * 1.5f, Vector3.down, out RaycastHit gh, 4f, 256, QueryTriggerInteraction.Ignore))
                arrive = gh.point + Vector3.up * 0.05f;

            me.TeleportPlayer(arrive, withRotation: false, 0f, false, true);
            me.isInsideFactory = true;
            Plugin.Log.LogInfo($"Fright lift: {(inTop ? "down" : "up")} to {arrive}");

            if (ding == null) ding = Src(arrive, 2f, 20f);
            ding.transform.position = arrive + Vector3.up * 2f;
            ding.PlayOneShot(Sfx.Ding(), 0.8f * Plugin.Volume.Value);
        }

        void Sound()
        {
            // Sources are built lazily; without an ambience clip this returns and is retried on
            // the next frame.
            if (ambUp == null)
            {
                AudioClip amb = FnafAudio.Get("fright_ambience") ?? FnafAudio.Get("ambience");
                if (amb == null) return;
                // The upper ambience sits at the mean of the non-basement floor points and the
                // lower at the mean of the basement points, falling back to the main spot and the
                // main spot plus Drop.
                Vector3 center = f.Main.pos, lowCenter = f.Main.pos + f.Drop;
                if (f.Floor.Count > 0)
                {
                    Vector3 sum = Vector3.zero; int n = 0;
                    foreach (var p in f.Floor) if (!f.Basement.Contains(p)) { sum += p; n++; }
                    if (n > 0) center = sum / n;
                }
                if (f.Basement.Count > 0)
                {
                    Vector3 sum = Vector3.zero; foreach (var p in f.Basement) sum += p;
                    lowCenter = sum / f.Basement.Count;
                }
                ambUp = Src(center + Vector3.up * 2f, 14f, 40f); ambUp.clip = amb; ambUp.loop = true; ambUp.volume = 0.50f * Plugin.Volume.Value; ambUp.Play();
                ambDown = Src(lowCenter + Vector3.up * 2f, 14f, 40f); ambDown.clip = amb; ambDown.loop = true; ambDown.volume = 0.50f * Plugin.Volume.Value; ambDown.pitch = 0.92f; ambDown.Play();

                AudioClip fanClip = FnafAudio.Get("fan_fright") ?? FnafAudio.Get("fan");
                if (fanClip != null)
                {
                    // The fan is placed at a fixed point converted by SourceMap.Conv and
                    // positioned relative to MapRoot.
                    fan = Src(f.MapRoot.TransformPoint(SourceMap.Conv(new Vector3(100f, -40f, -10f))), 1f, 9f);
                    fan.clip = fanClip;
                    fan.loop = true; fan.volume = 0.6f * Plugin.Volume.Value; fan.Play();
                }
                oneShot = Src(f.Main.pos, 4f, 35f);
            }
            var me = Local();
            if (me == null || !me.isInsideFactory || f.Floor.Count == 0) return;
            if (Time.time > nextEcho)
            {
                nextEcho = Time.time + UnityEngine.Random.Range(35f, 90f);
                AudioClip e = FnafAudio.Get("echo");
                if (e != null) { oneShot.transform.position = Near(me.transform.position); oneShot.PlayOneShot(e, 0.5f * Plugin.Volume.Value); }
            }
            if (Time.time > nextFavor)
            {
                nextFavor = Time.time + UnityEngine.Random.Range(120f, 260f);
                AudioClip pf = FnafAudio.Get("partyfavor");
                if (pf != null) { oneShot.transform.position = Near(me.transform.position); oneShot.PlayOneShot(pf, 0.55f * Plugin.Volume.Value); }
            }
        }

        /// <summary>
        /// Tries up to 12 random floor points for one 8–25 away, returned 1.5 above the floor;
        /// failing that, any random floor point is used without the lift.
        /// </summary>
        Vector3 Near(Vector3 p)
        {
            for (int i = 0; i < 12; i++)
            {
                Vector3 o = f.Floor[UnityEngine.Random.Range(0, f.Floor.Count)];
                float d = Vector3.Distance(p, o);
                if (d > 8f && d < 25f) return o + Vector3.up * 1.5f;
            }
            return f.Floor[UnityEngine.Random.Range(0, f.Floor.Count)];
        }
    }
}
