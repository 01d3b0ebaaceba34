/*
 * Plays a local jumpscare for the local player and then kills them, with a screen overlay of
 * static and a caption drawn over it. Begin checks the Active flag and the victim, sends a
 * Jumpscare network event, and starts Run on the shared Runner. DevPreview also uses Run, but with
 * the preview flag set, so the kill and static burst are skipped and timed captures are taken
 * instead. Run builds the model under the gameplay camera, plays a scream and locks input. Each
 * frame it keeps the model's face in front of the lens, then it unlocks input, kills the player,
 * tears down and clears Active. ItsMe builds one canvas on first use, and Show, Hide, StaticBurst
 * and Flash all share it.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace LethalFazbear
{
    /// Local full-screen jumpscare: the animatronic is built in front of the
    /// victim's camera, screams, and the victim dies when it ends.
    internal static class Jumpscare
    {
        /// <summary>
        /// Set only while DevPreview runs; Run reads it to skip the kill, the static burst and its
        /// own dev capture.
        /// </summary>
        static bool preview;

        /// <summary>
        /// Stays set until the end of Run's cleanup; while it is set, Begin ignores new calls.
        /// </summary>
        public static bool Active { get; private set; }

        public static void Begin(AnimatronicAI ai, PlayerControllerB victim)
        {
            // Returns before Active is set or the event is sent when the victim is null, dead or
            // not the local player.
            if (Active || victim == null || victim.isPlayerDead) return;
            if (victim != GameNetworkManager.Instance.localPlayerController) return;
            Active = true;
            // 1.7 s covers Run's longest loop (1.4 s) plus its 0.2 s teardown wait.
            ai.localHideUntil = Time.time + 1.7f;
            FazNet.Send(new NetEvent { kind = NetKind.Jumpscare, enemy = ai.NetworkObjectId, player = (int)victim.playerClientId });
            Runner.Instance.StartCoroutine(Run(ai.character, victim));
        }

        /// <summary>
        /// Does not check Active. Yielding Run as a nested routine keeps preview true until Run has
        /// fully finished.
        /// </summary>
        public static IEnumerator DevPreview(CharacterId id, PlayerControllerB p)
        {
            preview = true;
            Active = true;
            Runner.Instance.StartCoroutine(PreviewShots(id));
            yield return Run(id, p);
            preview = false;
        }

        static IEnumerator PreviewShots(CharacterId id)
        {
            float t0 = Time.time;
            // Capture times in seconds from start; each file name carries the id and the time in
            // hundredths, e.g. 0.5 gives "js_<id>_050".
            foreach (float at in new float[] { 0.05f, 0.14f, 0.22f, 0.3f, 0.4f, 0.5f, 0.6f, 0.75f, 0.9f, 1f, 1.2f, 1.35f })
            {
                while (Time.time - t0 < at) yield return null;
                // If a capture runs past the next time, the while check passes at once and the
                // next capture fires late rather than being skipped.
                yield return DevMode.CaptureLater(0f, string.Format("js_{0}_{1:000}", id, (int)(at * 100f)));
            }
        }

        static IEnumerator Run(CharacterId id, PlayerControllerB p)
        {
            // Declared outside the try so the loop and cleanup still run if setup throws; a null
            // overlay only skips positioning.
            GameObject overlay = null;
            bool animated = false;
            try
            {
                CharacterDef def = CharacterDef.Get(id);
                Transform cam = p.gameplayCamera.transform;
                overlay = new GameObject("Fazbear Jumpscare");
                // Passing false keeps the local coordinates below relative to the camera.
                overlay.transform.SetParent(cam, false);

                Rig rig = ModelBuilder.Build(id, overlay.transform, 0);
                rig.pose = Pose.Lunge;
                rig.speedOverride = 0f;
                rig.jawTarget = 1f;
                rig.SetEyes(id == CharacterId.Bonnie || id == CharacterId.Chica || id == CharacterId.YellowBear ? EyeMode.Hollow : EyeMode.Glow);
                rig.ShowProp(false);
                // True only when the rig has an animator and PlayJumpscare succeeds; it selects
                // the scripted approach in the loop and the shorter YellowBear flash.
                animated = rig.animator != null && rig.animator.PlayJumpscare(id);

                // Starting point only, scaled by height: height 1 puts the overlay 1.9 below and
                // 0.62 in front of the camera, turned to face it. The loop moves it from the first
                // frame.
                float drop = 1.95f * def.height;
                overlay.transform.localPosition = new Vector3(0f, -drop + 0.05f, 0.62f);
                overlay.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                LightKit.Point(cam, new Vector3(0f, 0.25f, 0.15f), new Color(1f, 0.95f, 0.85f), 18f, 3f, false);

                AudioSource src = cam.gameObject.AddComponent<AudioSource>();
                src.spatialBlend = 0f;
                src.volume = 1f;
                if (Registry.MixerGroup != null) src.outputAudioMixerGroup = Registry.MixerGroup;
                // Springtrap tries "scream_extra" first; then "scream_golden" for YellowBear or
                // "scream" otherwise; a synthesized scream from the def's seed and pitch is the
                // last fallback.
                AudioClip scream = (id == CharacterId.Springtrap ? FnafAudio.Get("scream_extra") : null)
                    ?? FnafAudio.Get(id == CharacterId.YellowBear ? "scream_golden" : "scream")
                    ?? Sfx.Scream(def.screamSeed, def.screamPitch);
                // The configured volume is clamped to 0..1.
                src.PlayOneShot(scream, Mathf.Clamp01(Plugin.JumpscareVolume.Value));
                // Removes the added AudioSource after 2.5 s, later than the longest run.
                Object.Destroy(src, 2.5f);

                p.JumpToFearLevel(1f, true);
                HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
                p.disableMoveInput = true;
                p.disableLookInput = true;
                if (id == CharacterId.YellowBear) ItsMe.Flash(animated ? 0.2f : 1f);
            }
            catch (System.Exception ex)
            {
                // Setup errors are logged and swallowed so the timed wait, input restore and kill
                // still happen.
                Plugin.Log.LogError("Jumpscare failed: " + ex);
            }

            // Preview runs take their own captures, so this single 0.45 s shot is skipped for
            // them.
            if (DevMode.On && !preview)
                Runner.Instance.StartCoroutine(DevMode.CaptureLater(0.45f, "30_jumpscare_" + id));

            float t = 0f;
            // Null if setup failed before the rig existed; the loop then only waits out the
            // length.
            Rig faceRig = overlay != null ? overlay.GetComponentInChildren<Rig>() : null;
            float length = id == CharacterId.Springtrap ? 1.4f : 1.05f;
            while (t < length)
            {
                t += Time.deltaTime;
                if (overlay != null && faceRig != null)
                {
                    Transform cam = p.gameplayCamera.transform;
                    // Small random tilt each frame for shake. It is applied before the face point
                    // is read, so the point matches this frame's rotation.
                    overlay.transform.localRotation = Quaternion.Euler(Random.Range(-3f, 3f), 180f + Random.Range(-4f, 4f), Random.Range(-5f, 5f));
                    // Face point: faceAnchor, or the head if there is none, raised 0.27 for rigs
                    // without skin or lowered 0.02 with skin, then 0.2 along the overlay's
                    // forward.
                    Vector3 face = (faceRig.faceAnchor != null ? faceRig.faceAnchor : faceRig.head).position
                        + overlay.transform.up * (faceRig.skin != null ? -0.02f : 0.27f)
                        + overlay.transform.forward * 0.2f;
                    // Default path: distance goes from 1.3 to 0.85 m over the first third of a
                    // second; at t = 0.1 it is 1.3 − 0.45·0.3 = 1.165.
                    Vector3 target = cam.position + cam.forward * Mathf.Lerp(1.3f, 0.85f, Mathf.Clamp01(t * 3f))
                        - cam.up * 0.04f + Random.insideUnitSphere * 0.025f;
                    if (animated)
                    {
                        // Quadratic ease-out over 0.16 s: at t = 0.08, k = 0.5 and ease = 0.75.
                        float k = Mathf.Clamp01(t / 0.16f);
                        float ease = 1f - (1f - k) * (1f - k);
                        float dist = 0.9f;
                        Vector3 side = Vector3.zero;
                        switch (id)
                        {
                            case CharacterId.Freddy:
                            case CharacterId.Bonnie:
                            case CharacterId.Chica:
                            case CharacterId.YellowBear:
                            case CharacterId.Springtrap:
                                dist = 0.95f;
                                // Slides in from 0.7 m to the camera's left to centre; at ease
                                // 0.75 the offset is 0.175 m.
                                side = -cam.right * Mathf.Lerp(0.7f, 0f, ease);
                                break;
                            case CharacterId.Foxy:
                                // Foxy rushes straight in from 3.2 to 0.85 m over 0.2 s; ids not
                                // listed keep 0.9 m with no sideways offset.
                                dist = Mathf.Lerp(3.2f, 0.85f, Mathf.Clamp01(t / 0.2f));
                                break;
                        }
                        target = cam.position + cam.forward * dist - cam.up * 0.04f + side + Random.insideUnitSphere * 0.02f;
                    }
                    // Moves the whole overlay so the face point lands exactly on the target.
                    overlay.transform.position += target - face;
                }
                yield return null;
            }

            try
            {
                // Input is restored in every case, previews included, before the kill is tried.
                p.disableMoveInput = false;
                p.disableLookInput = false;
                if (!preview)
                {
                    // Skips the kill if the player is already dead, but the static burst still
                    // plays.
                    if (!p.isPlayerDead)
                        p.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
                    ItsMe.StaticBurst(1.3f);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Jumpscare kill failed: " + ex);
            }

            // Short pause before teardown.
            yield return new WaitForSeconds(0.2f);
            if (overlay != null) Object.Destroy(overlay);
            // Destroys each direct camera child named "Light" that holds a Light, whatever added
            // it.
            foreach (Light l in p.gameplayCamera.GetComponentsInChildren<Light>())
            {
                if (l.gameObject.name == "Light" && l.transform.parent == p.gameplayCamera.transform)
                    Object.Destroy(l.gameObject);
            }
            // Reached even if setup or the kill threw, so Begin works again afterwards.
            Active = false;
        }
    }

    /// Screen overlay with TV static and the "IT'S ME" caption.
    internal static class ItsMe
    {
        static GameObject canvasGo;
        static RawImage text;
        static RawImage noise;
        /// <summary>
        /// Hide compares against this, so only the latest Show caller can hide the overlay.
        /// </summary>
        static Object owner;
        /// <summary>
        /// While this is in the future Hide does nothing. StaticBurst and Flash both overwrite it,
        /// so the last call sets the shared end time.
        /// </summary>
        static float flashUntil;

        /// <summary>
        /// Builds the overlay once, keeps it across scene loads, draws it above most UI (order 500)
        /// and leaves it inactive.
        /// </summary>
        static void Ensure()
        {
            if (canvasGo != null) return;
            canvasGo = new GameObject("Fazbear ItsMe");
            Object.DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;

            Texture2D noiseTex = Tex.Get("staticNoise", 256, 256, (px, w, h) =>
            {
                // A fixed seed gives the same opaque grey noise on every build.
                var rng = new System.Random(77);
                for (int i = 0; i < px.Length; i++)
                {
                    byte v = (byte)rng.Next(256);
                    px[i] = new Color32(v, v, v, 255);
                }
            }, true);
            noise = MakeImage("Static", noiseTex);

            Texture2D textTex = Tex.Get("itsme", 512, 128, (px, w, h) =>
            {
                Tex.Fill(px, new Color32(0, 0, 0, 0));
                Tex.TextCentered(px, w, h, "IT'S ME", 64, 12, new Color32(230, 230, 230, 255), -1);
            }, true);
            text = MakeImage("Text", textTex);
            RectTransform rt = text.rectTransform;
            // The caption covers the middle 70% of the width and 30% of the height.
            rt.anchorMin = new Vector2(0.15f, 0.35f);
            rt.anchorMax = new Vector2(0.85f, 0.65f);
            canvasGo.SetActive(false);
        }

        static RawImage MakeImage(string name, Texture tex)
        {
            var go = new GameObject(name);
            go.transform.SetParent(canvasGo.transform, false);
            var img = go.AddComponent<RawImage>();
            img.texture = tex;
            // Full-screen stretch that does not catch raycasts, so it never blocks clicks.
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return img;
        }

        public static void Show(Object who, float intensity)
        {
            Ensure();
            owner = who;
            canvasGo.SetActive(true);
            // Intensity 0 shows the caption 25% of the time at 0.35 alpha; intensity 1 shows it
            // 75% of the time at full alpha. Noise alpha runs from 0.05 to 0.3.
            bool showText = Random.value < 0.25f + intensity * 0.5f;
            text.color = new Color(1f, 1f, 1f, showText ? 0.35f + intensity * 0.65f : 0f);
            noise.color = new Color(1f, 1f, 1f, 0.05f + intensity * 0.25f);
            // A random offset with 1.5× tiling shifts the visible noise on each call.
            noise.uvRect = new Rect(Random.value, Random.value, 1.5f, 1.5f);
        }

        public static void Hide(Object who)
        {
            if (canvasGo == null || owner != who || Time.time < flashUntil) return;
            canvasGo.SetActive(false);
        }

        public static void StaticBurst(float seconds)
        {
            Ensure();
            flashUntil = Time.time + seconds;
            // Each call starts another routine. All of them read the same flashUntil and end
            // together.
            Runner.Instance.StartCoroutine(StaticRoutine());
            AudioSource src = Runner.Instance.GetComponent<AudioSource>() ?? Runner.Instance.gameObject.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            AudioClip clip = FnafAudio.Get("static") ?? Sfx.Static();
            // Reuses the Runner's AudioSource or adds one; volume is 0.7 of the configured
            // setting.
            src.PlayOneShot(clip, 0.7f * Plugin.Volume.Value);
        }

        static IEnumerator StaticRoutine()
        {
            canvasGo.SetActive(true);
            text.color = new Color(1f, 1f, 1f, 0f);
            while (Time.time < flashUntil)
            {
                // Full 0.85 alpha until the last 0.5 s, then a linear fade; 0.25 s left gives
                // 0.425.
                float fade = Mathf.Clamp01((flashUntil - Time.time) / 0.5f);
                noise.color = new Color(1f, 1f, 1f, 0.85f * fade);
                noise.uvRect = new Rect(Random.value, Random.value, 1.5f, 1.5f);
                yield return null;
            }
            // Turns the canvas off whoever called Show.
            canvasGo.SetActive(false);
        }

        public static void Flash(float seconds)
        {
            Ensure();
            flashUntil = Time.time + seconds;
            Runner.Instance.StartCoroutine(FlashRoutine());
        }

        static IEnumerator FlashRoutine()
        {
            canvasGo.SetActive(true);
            while (Time.time < flashUntil)
            {
                // On about 60% of frames the caption is fully visible; otherwise it is hidden.
                text.color = new Color(1f, 1f, 1f, Random.value < 0.6f ? 1f : 0f);
                noise.color = new Color(1f, 1f, 1f, 0.45f);
                noise.uvRect = new Rect(Random.value, Random.value, 1.5f, 1.5f);
                yield return null;
            }
            canvasGo.SetActive(false);
        }
    }
}
