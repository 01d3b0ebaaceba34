/*
 * Animates a character's skeleton in code every frame, with no animation clips, from how fast it
 * moves across the ground. LateUpdate measures and smooths horizontal speed, eases the jaw, then
 * calls exactly one pose method and finally Head. Locomotion, PerformArms and Head share the rig
 * clock t, the gait phase and the smoothed speed, so they stay in step. Init must run once the
 * bone fields are assigned and before the first LateUpdate, because it captures hipRestY, which
 * every standing pose offsets from.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// Procedural rig locomotion: per-frame leg/spine/arm curves from measured speed.
/// No animation clips — sine waves and clamps, evaluated in LateUpdate.
/// </summary>
class Rig : MonoBehaviour
{
    public CharacterId id;
    public Transform hips, torso, neck, head, jaw, hipL, kneeL, ankleL, hipR, kneeR, ankleR,
                     shoulderL, elbowL, handL, shoulderR, elbowR, handR, earL, earR, eyepatch, propPerform;
    public Material matWhite, matBlack, matIris, matPin, matGlow;
    /// <summary>
    /// These renderers are only touched by SetEyes when no skin is assigned.
    /// </summary>
    public readonly List<MeshRenderer> eyeWhites = new(), pupils = new();
    public Pose pose;
    /// <summary>
    /// A world-space point the head turns toward; it is ignored in the Slumped, Offline and Crouch
    /// poses.
    /// </summary>
    public Vector3? lookAt;
    /// <summary>
    /// Lunge and Offline overwrite this every frame they run.
    /// </summary>
    public float jawTarget;
    public float speedOverride = -1f;      // >=0 = bypass measuring
    public float stepVolume = 1f;          // per-character footstep scale
    public List<Renderer> visuals = new();
    /// <summary>
    /// The jaw still moves while frozen; bones and head keep their last rotations.
    /// </summary>
    public bool frozen;                    // stops pose updates
    public bool singing;                   // jaw-rock while performing
    public AudioSource stepSource;
    public float hipRestY;
    public SourceSkin skin;
    public SourceAnimator animator;
    public Transform faceAnchor;           // defaults to the head

    Vector3 lastPos;
    /// <summary>
    /// twitchTimer starts at 3, so the first head twitch comes about 3 s after Head begins running.
    /// </summary>
    float speed, phase, jawCur, headYaw, headPitch, twitchYaw, twitchUntil, twitchTimer = 3f;
    EyeMode eyeMode;
    int lastStepSign;
    float t;                               // rig-local clock
    /// <summary>
    /// Ramps from 0 to 1 while Offline and is reset to 0 by Head in any other pose, so each Offline
    /// entry eases in again.
    /// </summary>
    float offlineBlend;

    public void Init()
    {
        hipRestY = hips.localPosition.y;
        lastPos = transform.position;
        if (faceAnchor == null) faceAnchor = head;
    }

    void Start()
    {
        // re-seed lastPos so the first measured frame doesn't fake a giant speed
        lastPos = transform.position;
    }

    public void SetEyes(EyeMode mode)
    {
        // eyeMode starts at the enum's default value, so a first call with that value changes
        // nothing.
        if (mode == eyeMode) return;
        eyeMode = mode;
        // A skin takes over eye handling entirely and the renderer lists are left alone.
        if (skin != null) { skin.SetEyes(mode); return; }
        foreach (var w in eyeWhites) { w.enabled = mode != EyeMode.Off; w.sharedMaterial = mode == EyeMode.Normal ? matWhite : matBlack; }
        foreach (var p in pupils)
        {
            p.enabled = mode != EyeMode.Off;
            p.sharedMaterial = mode switch { EyeMode.Off => matIris, EyeMode.Glow => matGlow, EyeMode.Hollow => matPin, _ => matIris };
            // Hollow shrinks pupils to half size, 0.03 against 0.06.
            p.transform.localScale = Vector3.one * (mode == EyeMode.Hollow ? 0.03f : 0.06f);
        }
    }

    /// <summary>
    /// Only toggles when the state differs, avoiding redundant SetActive calls.
    /// </summary>
    public void ShowProp(bool show) { if (propPerform != null && propPerform.gameObject.activeSelf != show) propPerform.gameObject.SetActive(show); }

    static Quaternion E(float x, float y, float z) => Quaternion.Euler(x, y, z);

    void LateUpdate()
    {
        // A 0.2 s hitch advances the clock and curves as if only 0.05 s passed.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        t += dt;

        // measure planar speed
        Vector3 p = transform.position;
        var dp = p - lastPos; dp.y = 0; lastPos = p;
        float measured = dt > 0 ? dp.magnitude / dt : 0f;
        if (measured > 30f) measured = 0f;   // teleport/scene-load guard
        // Framerate-independent smoothing: at 60 fps the factor is 1-exp(-8/60), about 0.125, so
        // speed closes roughly 12.5% of the gap per frame.
        speed = Mathf.Lerp(speed, speedOverride >= 0 ? speedOverride : measured, 1f - Mathf.Exp(-dt * 8f));

        // jaw +rock while performing
        jawCur = Mathf.MoveTowards(jawCur, jawTarget + (singing ? Mathf.Abs(Mathf.Sin(t * 7f)) * 0.5f : 0f), dt * 6f);
        // jawCur 1 opens the jaw 38 degrees; a singing rock of 0.5 adds 19.
        jaw.localRotation = E(jawCur * 38f, 0, 0);

        // Returning here skips Head as well, so the twitch timer pauses too.
        if (frozen) return;   // pose curves stop advancing

        // Perform and any other unlisted pose go through Locomotion.
        switch (pose)
        {
            case Pose.Slumped: Slumped(); break;
            case Pose.Lunge: Lunge(dt); break;
            case Pose.Peek: Peek(); break;
            case Pose.Crouch: Crouch(); break;
            case Pose.Offline: Offline(dt); break;
            default: Locomotion(dt); break;
        }
        Head(dt);
    }

    void Locomotion(float dt)
    {
        // Worked example: speed 3.5 gives amp 1, run 0, spd 4.2 and stride 30; speed 8.5 gives run
        // 1, spd 9.5 and stride 52.
        float amp = Mathf.Clamp01(speed / 3.5f);                 // 0..1 walk..sprint
        float run = Mathf.Clamp01((speed - 4.5f) / 4f);          // 0..1 into run
        float spd = Mathf.Lerp(4.2f, 9.5f, run);
        // Below 0.15 the phase holds still while stride shrinks toward zero, so the legs settle
        // rather than freeze mid-step.
        if (speed > 0.15f) phase += dt * spd * Mathf.Lerp(0.6f, 1f, amp);
        float s = Mathf.Sin(phase), c = Mathf.Cos(phase);
        float stride = Mathf.Lerp(0f, 30f, amp) + run * 22f;

        // legs
        hipL.localRotation = E(-s * stride, 0, 0);
        hipR.localRotation = E(s * stride, 0, 0);
        // Each knee bends only during its half of the cosine cycle, so the two alternate.
        kneeL.localRotation = E(Mathf.Max(0, c) * stride * 1.3f, 0, 0);
        kneeR.localRotation = E(Mathf.Max(0, -c) * stride * 1.3f, 0, 0);
        ankleL.localRotation = E(s * stride * 0.25f, 0, 0);
        ankleR.localRotation = E(-s * stride * 0.25f, 0, 0);

        // spine/hips bob + lean, extra bob at run
        float bob = Mathf.Abs(c) * 0.035f * amp + run * 0.03f * Mathf.Abs(c);
        hips.localPosition = new Vector3(0, hipRestY - 0.02f * amp + bob, 0);
        hips.localRotation = E(0, s * 6f * amp, 0);
        // torso leans forward as the run builds up
        float pitch = run * 18f + amp * 3f;
        float pitchAdd = 0f;
        // Sway and the stage arm pose apply only to Perform at a near standstill; moving
        // performers walk normally.
        if (pose == Pose.Perform && speed < 0.3f) pitchAdd = Mathf.Sin(t * 1.6f) * 5f;  // stage sway
        torso.localRotation = E(pitch, -s * 4f * amp, pitchAdd);

        // arms — performance pose when standing on stage, swing otherwise
        if (pose == Pose.Perform && speed < 0.3f) PerformArms();
        else
        {
            float swing = stride * 0.8f;
            shoulderL.localRotation = E(s * swing - run * 25f, 0, -6f);
            shoulderR.localRotation = E(-s * swing - run * 25f, 0, 6f);
            elbowL.localRotation = E(-15f - run * 55f, 0, 0);
            elbowR.localRotation = E(-15f - run * 55f, 0, 0);
            // Overrides the right arm swing set just above.
            if (id == CharacterId.Foxy && run > 0.3f)
            {
                // right arm thrown back while running
                shoulderR.localRotation = E(-120f, 0, 15f);
                elbowR.localRotation = E(-30f, 0, 0);
            }
        }
        // Lerps by dt*6 each frame, an approximate ease rather than a fixed duration.
        if (eyepatch != null) eyepatch.localRotation = Quaternion.Slerp(eyepatch.localRotation,
            run > 0.3f ? E(-120f, 0, 0) : Quaternion.identity, dt * 6f);

        // footsteps on sign change
        int sign = s > 0 ? 1 : -1;
        // lastStepSign starts at 0 and is not updated by other poses, so a step can fire on the
        // first qualifying frame after returning to locomotion.
        if (sign != lastStepSign && speed > 0.6f && stepSource != null)
        {
            stepSource.pitch = UnityEngine.Random.Range(0.74f, 0.86f) * (run > 0.5f ? 1.08f : 1f);
            // The integer Random.Range excludes its upper bound, picking fallback variants 0 to 2.
            var clip = FnafAudio.Get(run > 0.5f ? "run" : "step") ?? Sfx.Step(UnityEngine.Random.Range(0, 3));
            stepSource.PlayOneShot(clip, stepVolume * Mathf.Lerp(0.6f, 1f, run));
        }
        lastStepSign = sign;
    }

    /// <summary>Per-character stage arm pose with sway.</summary>
    void PerformArms()
    {
        // One shared sway value keeps each character's arm motion on the same beat.
        float sway = Mathf.Sin(t * 2.2f);
        switch (id)
        {
            case CharacterId.Freddy:
                shoulderR.localRotation = E(-80f, 0, -18f);
                elbowR.localRotation = E(-75f + sway * 4f, 0, 0);
                shoulderL.localRotation = E(-20f + sway * 18f, 0, -25f);
                elbowL.localRotation = E(-40f, 0, 0);
                break;
            case CharacterId.Bonnie:
                shoulderR.localRotation = E(-35f, 0, 22f);
                // Bonnie's right elbow uses its own faster 9 rad/s oscillation instead of the
                // shared sway.
                elbowR.localRotation = E(-85f + Mathf.Sin(t * 9f) * 12f, 0, 0);
                shoulderL.localRotation = E(-55f, 25f, -38f);
                elbowL.localRotation = E(-70f, 0, 0);
                break;
            case CharacterId.Chica:
                shoulderL.localRotation = E(-70f, 0, -5f);
                elbowL.localRotation = E(-35f, 0, 0);
                shoulderR.localRotation = E(-30f + sway * 25f, 0, 30f + sway * 10f);
                elbowR.localRotation = E(-60f, 0, 0);
                break;
            default:
                shoulderL.localRotation = E(0, 0, -6f);
                shoulderR.localRotation = E(-40f + sway * 10f, 0, 10f);
                elbowL.localRotation = E(-10f, 0, 0);
                elbowR.localRotation = E(-60f, 0, 0);
                break;
        }
    }

    // ---------------- poses ----------------

    void Slumped()
    {
        // Slumped sets an absolute hip height rather than an offset from hipRestY.
        hips.localPosition = new Vector3(0, 0.3f, 0);
        hips.localRotation = E(-8f, 0, 0);
        hipL.localRotation = E(-88f, -12f, 0); hipR.localRotation = E(-84f, 10f, 0);
        kneeL.localRotation = E(8, 0, 0); kneeR.localRotation = E(14, 0, 0);
        ankleL.localRotation = E(-10, 0, 0); ankleR.localRotation = E(-10, 0, 0);
        torso.localRotation = E(-22f, 0, 10f);
        shoulderL.localRotation = E(8, 0, -12f); shoulderR.localRotation = E(12, 0, 14f);
        elbowL.localRotation = E(-5, 0, 0); elbowR.localRotation = E(-8, 0, 0);
    }

    void Lunge(float dt)
    {
        float shake = Mathf.Sin(t * 70f) * 5f;
        hips.localPosition = new Vector3(0, hipRestY - 0.08f, 0);
        hipL.localRotation = E(-25, 0, 0); hipR.localRotation = E(10, 0, 0);
        kneeL.localRotation = E(30, 0, 0); kneeR.localRotation = E(25, 0, 0);
        torso.localRotation = E(24f + shake * 0.4f, shake * 0.3f, 0);
        shoulderL.localRotation = E(-95f, 0, -60f); shoulderR.localRotation = E(-95f, 0, 60f);
        elbowL.localRotation = E(-25, 0, 0); elbowR.localRotation = E(-25, 0, 0);
        // Forces the jaw fully open; nothing in this class lowers jawTarget after leaving Lunge.
        jawTarget = 1f;
    }

    void Peek()
    {
        hips.localPosition = new Vector3(0, hipRestY - 0.05f, 0);
        hipL.localRotation = E(-10, 0, 0); hipR.localRotation = E(10, 0, 0);
        kneeL.localRotation = E(15, 0, 0); kneeR.localRotation = E(15, 0, 0);
        torso.localRotation = E(28f, 0, -10f);
        shoulderR.localRotation = E(-95f + Mathf.Sin(t * 3f) * 5f, 0, 25f);
        elbowR.localRotation = E(-50f, 0, 0);
        shoulderL.localRotation = E(10, 0, -8f);
        elbowL.localRotation = E(-10, 0, 0);
    }

    void Crouch()
    {
        hips.localPosition = new Vector3(0, hipRestY - 0.06f, 0);
        hipL.localRotation = E(-12, 0, 0); hipR.localRotation = E(-12, 0, 0);
        kneeL.localRotation = E(20, 0, 0); kneeR.localRotation = E(20, 0, 0);
        torso.localRotation = E(22f, 0, 4f);
        shoulderL.localRotation = E(15, 0, -5f); shoulderR.localRotation = E(15, 0, 5f);
        elbowL.localRotation = E(-10, 0, 0); elbowR.localRotation = E(-10, 0, 0);
    }

    void Offline(float dt)
    {
        // At 1.6 per second the collapse reaches full depth after 0.625 s.
        offlineBlend = Mathf.MoveTowards(offlineBlend, 1f, dt * 1.6f);
        float b = offlineBlend;
        hips.localPosition = new Vector3(0, hipRestY - 0.16f * b, 0);
        hipL.localRotation = E(-14 * b, 0, -3); hipR.localRotation = E(-10 * b, 0, 3);
        kneeL.localRotation = E(30 * b, 0, 0); kneeR.localRotation = E(26 * b, 0, 0);
        ankleL.localRotation = E(-12 * b, 0, 0); ankleR.localRotation = E(-12 * b, 0, 0);
        torso.localRotation = E(28f * b, 0, 6f * b);
        shoulderL.localRotation = E(12 * b, 0, -4); shoulderR.localRotation = E(14 * b, 0, 4);
        elbowL.localRotation = E(-6, 0, 0); elbowR.localRotation = E(-6, 0, 0);
        jawTarget = 0.35f * b;
    }

    void Head(float dt)
    {
        float yawT = 0f, pitchT = 0f, rollT = 0f;
        if (pose != Pose.Offline) offlineBlend = 0f;
        if (pose == Pose.Slumped) { pitchT = 38f; rollT = 22f; }
        else if (pose == Pose.Offline) { pitchT = 50f * offlineBlend; rollT = 14f * offlineBlend; }
        else if (pose == Pose.Crouch) { pitchT = 30f; }
        else if (lookAt.HasValue)
        {
            // aim the head at the target in torso space
            Vector3 local = torso.InverseTransformPoint(lookAt.Value) - neck.localPosition;
            float flatDist = new Vector2(local.x, local.z).magnitude;
            // A target straight to the side gives 90 degrees, clamped to 75.
            yawT = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -75f, 75f);
            // Negated so a target above the neck gives a negative pitch, tilting the head up; the
            // range is asymmetric, up to 35 up and 40 down.
            pitchT = Mathf.Clamp(-Mathf.Atan2(local.y, flatDist) * Mathf.Rad2Deg, -35f, 40f);
        }

        // idle twitch
        twitchTimer -= dt;
        // The timer keeps counting during Slumped and Offline, so a twitch fires on the first
        // frame after leaving them if it expired meanwhile.
        if (twitchTimer <= 0f && pose != Pose.Slumped && pose != Pose.Offline)
        {
            twitchTimer = UnityEngine.Random.Range(2.5f, 7f);
            twitchYaw = UnityEngine.Random.Range(-28f, 28f);
            twitchUntil = t + UnityEngine.Random.Range(0.12f, 0.3f);
            // servo sound for the twitch while standing still
            if (stepSource != null && speed < 0.5f)
                stepSource.PlayOneShot(FnafAudio.Get("servo") ?? Sfx.Servo(), stepVolume * 0.45f);
        }
        // The twitch offset is added on top of any look-at yaw for 0.12 to 0.3 s.
        if (t < twitchUntil) yawT += twitchYaw;

        // Degrees per second; Lunge snaps the head almost instantly.
        float rate = pose == Pose.Lunge ? 900f : 260f;
        headYaw = Mathf.MoveTowards(headYaw, yawT, rate * dt);
        headPitch = Mathf.MoveTowards(headPitch, pitchT, rate * dt);
        float shake = pose == Pose.Lunge ? Mathf.Sin(t * 83f) * 6f : 0f;
        head.localRotation = E(headPitch + shake, headYaw, rollT + shake * 0.5f);

        // Bonnie ear wiggle
        if (earL != null && id == CharacterId.Bonnie)
        {
            // Zero when standing; reaches 8 degrees at speed 4 or above, in step with the leg
            // phase.
            float w = Mathf.Sin(phase) * Mathf.Clamp01(speed / 4f) * 8f;
            earL.localRotation = E(-8f + w, 0, 10f);
            earR.localRotation = E(-8f - w, 0, -10f);
        }
    }
}
