/*
 * Runtime behaviours for the pizzeria scene. PirateCurtain reads the shared AnimatronicAI.Active
 * list and PizzeriaBuilder.Current each frame to slide and squash a curtain; DoorFitter waits for
 * Setup, then for up to 120 s rescales networked doors found near the given slots;
 * PizzeriaAmbience creates positional audio sources as FnafAudio clips become available and plays
 * timed one-shots at positions given by Setup.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace LethalFazbear
{
    // Pirate Cove curtain: opens and closes according to Foxy's behaviour state.
    internal class PirateCurtain : MonoBehaviour
    {
        /// <summary>
        /// Local Z positions blended by open; the Z scale is blended alongside.
        /// </summary>
        public float closedZ, openZ;
        /// <summary>
        /// 0 is closed and 1 fully open, moving 1.5 per second, so a full swing takes about 0.67 s.
        /// </summary>
        float open;
        void Update()
        {
            // Each qualifying animatronic overwrites target, so the last one enumerated wins; with
            // none, target stays 0 and the curtain closes.
            float target = 0f;
            PizzeriaBuilder p = PizzeriaBuilder.Current;
            foreach (AnimatronicAI ai in AnimatronicAI.Active)
            {
                if (ai == null || ai.character != CharacterId.Foxy) continue;
                // A dormant Foxy more than 25m from the cove leaves target unchanged, as does a
                // missing builder.
                if (p == null || (Vector3.Distance(ai.transform.position, p.CoveCenter) > 25f && ai.currentBehaviourStateIndex == AnimatronicAI.SDormant)) continue;
                int st = ai.currentBehaviourStateIndex;
                // Peeking (SSpecial1) opens the curtain 30%, dormant closes it, every other state
                // opens it fully.
                target = st == AnimatronicAI.SSpecial1 ? 0.3f : st == AnimatronicAI.SDormant ? 0f : 1f;
                // Returning (SReturn) within 1.5m of the cove closes it again even though that
                // state would otherwise open it.
                if (st == AnimatronicAI.SReturn && Vector3.Distance(ai.transform.position, p.CoveCenter) < 1.5f) target = 0f;
            }
            open = Mathf.MoveTowards(open, target, Time.deltaTime * 1.5f);
            Vector3 lp = transform.localPosition;
            lp.z = Mathf.Lerp(closedZ, openZ, open);
            transform.localPosition = lp;
            Vector3 ls = transform.localScale;
            // Z scale shrinks from 2.05 to 0.55 as it opens; e.g. open = 0.3 gives 2.05 - 1.5 ×
            // 0.3 = 1.60.
            ls.z = Mathf.Lerp(2.05f, 0.55f, open);
            transform.localScale = ls;
        }
    }

    // Once the moon's doors exist, size every one of them to its placed slot.
    internal class DoorFitter : MonoBehaviour
    {
        List<PizzeriaBuilder.LcDoor> spots;
        /// <summary>
        /// Instance ids of NetworkObjects already rescaled, so each door is scaled once.
        /// </summary>
        readonly HashSet<int> done = new HashSet<int>();
        float until;
        /// <summary>
        /// Starts a 120-second search window from now.
        /// </summary>
        public void Setup(List<PizzeriaBuilder.LcDoor> s) { spots = s; until = Time.time + 120f; }
        void Update()
        {
            // Scans every 15th frame only, and stops once the window closes.
            if (spots == null || Time.time > until || Time.frameCount % 15 != 0) return;
            foreach (DoorLock d in FindObjectsOfType<DoorLock>())
            {
                NetworkObject no = d.GetComponentInParent<NetworkObject>();
                if (no == null || done.Contains(no.GetInstanceID())) continue;
                // A squared distance of at most 0.5 means within about 0.71 m of the slot; the
                // first matching slot wins.
                foreach (var s in spots)
                    if ((no.transform.position - s.pos).sqrMagnitude <= 0.5f)
                    {
                        no.transform.localScale = MoonRuntime.DoorScale(s);
                        done.Add(no.GetInstanceID());
                        break;
                    }
            }
        }
    }

    // Building-hum loop, the office fan, a delayed phone call in the office,
    // and now and then distant kids or the circus music from the stage.
    internal class PizzeriaAmbience : MonoBehaviour
    {
        Vector3 center, office, stage;
        Vector3[] halls;
        List<Vector3> points;
        AudioSource oneShot, fan;
        readonly List<AudioSource> loops = new List<AudioSource>();
        /// <summary>
        /// Time.time values at which the next kids and circus one-shots may play.
        /// </summary>
        float nextKids, nextCircus;
        bool phoneStarted;

        public void Setup(Vector3 center, Vector3 office, Vector3 stage, Vector3[] halls, List<Vector3> points)
        {
            this.center = center; this.office = office; this.stage = stage; this.halls = halls; this.points = points;
            // First kids sound 40–90 s after Setup, first circus 120–240 s.
            nextKids = Time.time + UnityEngine.Random.Range(40f, 90f);
            nextCircus = Time.time + UnityEngine.Random.Range(120f, 240f);
        }

        /// <summary>
        /// Creates a child object at pos with a fully 3D source, linear rolloff between min and max
        /// and no doppler, routed through Registry.MixerGroup when set.
        /// </summary>
        AudioSource Src(Vector3 pos, float min, float max)
        {
            GameObject g = new GameObject("FNAF Ambience");
            g.transform.SetParent(transform, true);
            g.transform.position = pos;
            AudioSource a = g.AddComponent<AudioSource>();
            a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = min; a.maxDistance = max; a.dopplerLevel = 0f;
            if (Registry.MixerGroup != null) a.outputAudioMixerGroup = Registry.MixerGroup;
            return a;
        }

        void Update()
        {
            // An empty loops list means the hum has not started; this retries each frame until the
            // clip exists, and the shared oneShot source is created only alongside it.
            if (loops.Count == 0)
            {
                AudioClip hum = FnafAudio.Get("ambience");
                if (hum != null)
                {
                    AudioSource src = Src(center, 12f, 70f);
                    src.clip = hum; src.loop = true; src.volume = 0.45f * Plugin.Volume.Value; src.Play();
                    loops.Add(src);
                    oneShot = Src(center, 4f, 40f);
                }
            }
            if (fan == null)
            {
                AudioClip fanClip = FnafAudio.Get("fan");
                if (fanClip != null)
                {
                    Vector3 fpos = office;
                    // Prefers the active child of GMod Map/Props whose name contains fan and lies
                    // nearest the office within 14 m, raised 0.3 m; otherwise the fan plays at the
                    // office position.
                    Transform props = transform.Find("GMod Map/Props");
                    if (props != null)
                    {
                        float best = 14f;
                        for (int i = 0; i < props.childCount; i++)
                        {
                            Transform c = props.GetChild(i);
                            if (!c.gameObject.activeSelf || !c.name.ToLowerInvariant().Contains("fan")) continue;
                            float d = Vector3.Distance(c.position, office);
                            if (d < best) { best = d; fpos = c.position + Vector3.up * 0.3f; }
                        }
                    }
                    fan = Src(fpos, 1f, 9f);
                    fan.clip = fanClip; fan.loop = true; fan.volume = 0.55f * Plugin.Volume.Value; fan.Play();
                }
            }
            // After 5 s in the level the phone is scheduled 25 s later; phoneStarted is set only
            // when the clip exists, so a missing clip is retried.
            if (!phoneStarted && Time.timeSinceLevelLoad > 5f)
            {
                AudioClip phoneClip = FnafAudio.Get("phone");
                if (phoneClip != null)
                {
                    phoneStarted = true;
                    AudioSource src = Src(office, 2f, 16f);
                    src.clip = phoneClip; src.volume = 0.9f * Plugin.Volume.Value;
                    src.PlayDelayed(25f);
                }
            }
            // The timed one-shots need oneShot, which exists only once the hum has started.
            if (oneShot == null) return;
            if (Time.time > nextKids && points != null && points.Count > 0)
            {
                // The next time is rolled before the clip lookup, so a missing clip still waits a
                // full interval; a hit moves oneShot to a random entry of points.
                nextKids = Time.time + UnityEngine.Random.Range(45f, 120f);
                AudioClip c = FnafAudio.Get("kids");
                if (c != null) { oneShot.transform.position = points[UnityEngine.Random.Range(0, points.Count)]; oneShot.PlayOneShot(c, 0.6f * Plugin.Volume.Value); }
            }
            if (Time.time > nextCircus)
            {
                // Circus repeats every 180–360 s, always from the stage position.
                nextCircus = Time.time + UnityEngine.Random.Range(180f, 360f);
                AudioClip c = FnafAudio.Get("circus");
                if (c != null) { oneShot.transform.position = stage; oneShot.PlayOneShot(c, 0.5f * Plugin.Volume.Value); }
            }
        }
    }
}
