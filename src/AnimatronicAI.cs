/*
 * Drives one animatronic enemy, whose kind comes from the character field, on top of the base
 * EnemyAI class. The owner runs DoAIInterval, which checks jumpscare, stun, offline and daytime
 * first, then hands off to one per-character state machine built on the shared state constants.
 * Those machines move the NavMesh agent, switch behaviour states and send sound and appearance
 * events through FazNet, which OnNetEvent turns back into sounds, poses and positions. Every
 * client runs Update, which turns the current behaviour state into rig pose, eyes, animation clip,
 * looping audio, visibility and local fear or stare reactions. Most timers are Time.time deadlines
 * held in fields, and the static Active list holds every instance from Start until OnDestroy.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalFazbear {

internal class AnimatronicAI : EnemyAI {
    /// <summary>
    /// Read-only view of every instance between its Start and its OnDestroy, for code that needs to
    /// walk all live animatronics.
    /// </summary>
    public static IReadOnlyList<AnimatronicAI> Active => active;
    static readonly List<AnimatronicAI> active = new();

    public CharacterId character;
    public Rig rig;
    public AudioSource loopSource, stepSource;
    public Collider touchCollider, scanCollider;
    /// <summary>
    /// Client id of the player the YellowBear appeared for, or -1 before any appearance; it is set
    /// from the GoldenAppear event.
    /// </summary>
    int appearTarget = -1;
    /// <summary>
    /// Behaviour state seen on the previous UpdateLoopAudio call; a change of state clears the
    /// cached pots clip.
    /// </summary>
    int lastLoopState = -1;
    /// <summary>
    /// Starts true, so the first ApplyVisibility(true) is a no-op and the first
    /// ApplyVisibility(false) takes effect.
    /// </summary>
    bool visibleState = true;
    /// <summary>
    /// Client ids of players Springtrap has met; SpringtrapCrossing fills it, and it decides whom
    /// he follows through the main entrance.
    /// </summary>
    readonly HashSet<int> met = new();
    /// <summary>
    /// Time.time when Springtrap began hiding for a crossing, or -1 while no crossing is under way.
    /// </summary>
    float crossSince = -1f;
    /// <summary>
    /// +1 or -1, the side the next Foxy zig leg favours; NextZig flips it after every leg.
    /// </summary>
    int zigSide = 1;
    /// <summary>
    /// Child audio sources for vent clips, keyed by clip name and created lazily by VentVoice.
    /// </summary>
    readonly Dictionary<string, AudioSource> ventVoices = new();
    /// <summary>
    /// Behaviour state Animate saw last frame, used to spot entering or leaving the offline state.
    /// </summary>
    int prevAnimState = -1;

    // states
    public const int SDormant = 0, SRoam = 1, SChase = 2, SSpecial1 = 3, SSpecial2 = 4, SSpecial3 = 5,
        SHidden = 6, SAppear = 7, SReturn = 8, SOffline = 5;

    /// <summary>
    /// Sound ids carried as one byte in NetKind.Sound events and mapped to clips by PlayOneShot.
    /// </summary>
    public const byte SndMoan = 0, SndLaugh = 1, SndCurtain = 2, SndStatic = 3, SndScream = 4,
        SndRunBang = 5, SndPowerOff = 6, SndShutdown = 7, SndBoot = 8, SndVent = 9;

    /// <summary>
    /// Per-character tuning looked up in Start; its height sets HeadPos, and its seeds and pitches
    /// shape the generated moans and screams.
    /// </summary>
    CharacterDef def;
    /// <summary>
    /// Spawn position and yaw; Foxy walks back here and snaps to this pose when a run ends.
    /// </summary>
    Vector3 homePos;
    float homeYaw;
    /// <summary>
    /// True when the spawn is a stage spot of the current pizzeria; stage characters sing, use the
    /// looping idle clip and lean while dormant.
    /// </summary>
    bool onStage;
    /// <summary>
    /// Guards ServerInit so its timers are set once even when it is also called from outside.
    /// </summary>
    bool serverInitDone;
    /// <summary>
    /// activateAt is when a dormant character wakes; lastSawTarget and lastSeenPos hold the last
    /// time and place the target was in sight, for KeepChasing and Follow.
    /// </summary>
    float activateAt, stateTimer, lastSawTarget;
    Vector3 lastSeenPos;
    bool hasRoamDest;
    bool roamToKitchen;
    Vector3 roamDest;
    float nextGlitch, nextLaugh, musicCooldownUntil;
    bool wasFrozen;
    /// <summary>
    /// foxyMeter builds while Foxy is unwatched and picks his curtain stage; specialUntil ends
    /// whichever timed special state is running; nextVent gates Springtrap's next trip into the
    /// vents.
    /// </summary>
    float foxyMeter, nextAppear, specialUntil, nextVent;
    float jumpscareUntil;
    /// <summary>
    /// offlineUntil ends the shutdown caused by a hit; offlineImmuneUntil is a short window after
    /// rebooting in which hits are ignored.
    /// </summary>
    float offlineUntil, offlineImmuneUntil;
    int stateBeforeOffline;
    /// <summary>
    /// Per-client deadline before which this client keeps the model hidden; it is set from outside
    /// this class.
    /// </summary>
    public float localHideUntil;
    /// <summary>
    /// Cached pots loop clip while Chica stays in SSpecial1.
    /// </summary>
    AudioClip loopPick;
    /// <summary>
    /// nextClang paces single clang hits; stareTime and lookAwayTime measure how long the local
    /// player has looked at or away from the YellowBear.
    /// </summary>
    float nextClang, stareTime, lookAwayTime;
    bool sentDismiss;
    /// <summary>
    /// fearTick throttles LocalFear to twice a second; upstairsSince is when Springtrap last came
    /// up through the entrance.
    /// </summary>
    float fearTick, upstairsSince;
    /// <summary>
    /// zigLegs counts Foxy's zigzag legs in the current run; bangs counts door knocks toward
    /// forcing a door open.
    /// </summary>
    int zigLegs, bangs;
    float nextBang;
    Vector3 lastAnimPos;
    /// <summary>
    /// Smoothed ground speed for clip choice, start time of the offline animation, and end of the
    /// start-up clip after rebooting.
    /// </summary>
    float animSpeed, offlineAnimStart, bootAnimUntil;
    bool lastScaring;
    /// <summary>
    /// Last position and accumulated still time, used to decide whether Freddy's rig should look
    /// frozen.
    /// </summary>
    Vector3 lastFreddyPos;
    float freddyStillTime;

    /// <summary>
    /// Aggression multiplier, clamped to 0.25..4, scaled by FiveNights.Factor only while the
    /// current level is the Fazbear moon. Example: Aggression 1.5 with factor 2 gives 3; Aggression
    /// 3 with factor 2 gives 6, clamped to 4.
    /// </summary>
    float Agg => Mathf.Clamp(Plugin.Aggression.Value *
        (FazbearMoon.Level != null && RoundManager.Instance != null &&
         RoundManager.Instance.currentLevel == FazbearMoon.Level ? FiveNights.Factor : 1f), 0.25f, 4f);

    // ---------- spawn ----------
    public override void Start() {
        base.Start();
        def = CharacterDef.Get(character);
        homePos = transform.position;
        homeYaw = transform.eulerAngles.y;
        // Anything below y -80 counts as inside the building; the same threshold is reused when
        // Springtrap changes sides.
        isOutside = transform.position.y > -80f;
        // Loads the AI nodes for the side chosen above; RoamPoints falls back to them away from
        // the pizzeria.
        GetAINodes();
        onStage = PizzeriaBuilder.Current != null && PizzeriaBuilder.Current.IsStageSpot(homePos);

        active.Add(this);

        var group = Registry.MixerGroup;
        // Routes all four sources through the registered mixer group; missing sources are skipped,
        // and nothing changes when no group is registered.
        foreach (var src in new[] { creatureVoice, creatureSFX, loopSource, stepSource })
            if (src != null && group != null) src.outputAudioMixerGroup = group;
        // The rig plays footsteps through stepSource at the configured volume.
        if (stepSource != null) { rig.stepSource = stepSource; rig.stepVolume = Plugin.Volume.Value; }

        // Only the server schedules wake-ups, and the show timing applies only when a pizzeria
        // exists and the spawn is outside.
        if (IsServer && !serverInitDone) ServerInit(PizzeriaBuilder.Current != null && isOutside);
        // Hides a YellowBear spawned in SHidden at once instead of waiting for Update.
        if (character == CharacterId.YellowBear) ApplyVisibility(currentBehaviourStateIndex != SHidden);
    }

    /// <summary>
    /// Sets each character's first wake time. delay is ActivationDelay, floored at 0.05, divided by
    /// the square root of Agg: ActivationDelay 1 with Agg 4 gives 0.5, so Bonnie's 25-70 s window
    /// becomes 12.5-35 s. Away from the show, the short fixed windows ignore both.
    /// </summary>
    public void ServerInit(bool fazbearShow) {
        serverInitDone = true;
        float delay = Mathf.Max(0.05f, Plugin.ActivationDelay.Value) / Mathf.Sqrt(Agg);
        float t = Time.time;
        switch (character) {
            case CharacterId.Bonnie:
                activateAt = t + (fazbearShow ? Random.Range(25f, 70f) * delay : Random.Range(3f, 6f));
                break;
            case CharacterId.Chica:
                activateAt = t + (fazbearShow ? Random.Range(45f, 100f) * delay : Random.Range(3f, 6f));
                break;
            case CharacterId.Freddy:
                activateAt = t + (fazbearShow ? Random.Range(100f, 180f) * delay : Random.Range(4f, 8f));
                break;
            case CharacterId.Foxy:
                activateAt = t + (fazbearShow ? Random.Range(20f, 45f) * delay : Random.Range(2f, 4f));
                break;
            case CharacterId.Springtrap:
                // Springtrap's windows use delay and Agg whether or not the show runs.
                activateAt = t + Random.Range(30f, 60f) * delay;
                nextVent = t + Random.Range(60f, 100f) / Agg;
                break;
            case CharacterId.YellowBear:
                // The YellowBear wakes at once; its first appearance is 40-80 s divided by Agg
                // away, and away from the show it starts hidden.
                activateAt = t;
                nextAppear = t + Random.Range(40f, 80f) / Agg;
                if (!fazbearShow) SwitchToBehaviourState(SHidden);
                break;
        }
    }

    // ---------- dev ----------
    public void DevActivate() {
        // Server only: the character wakes on the next AI interval. A meter of 61 is already past
        // the SSpecial2 threshold, so Foxy needs only a little unwatched time before a run.
        if (!IsServer) return;
        activateAt = Time.time;
        if (character == CharacterId.Foxy) foxyMeter = 61f;
        if (character == CharacterId.YellowBear) nextAppear = Time.time;
        if (character == CharacterId.Springtrap) nextVent = Time.time + 20f;
    }
    /// <summary>
    /// Leaves the Active list before the base teardown.
    /// </summary>
    public override void OnDestroy() { active.Remove(this); base.OnDestroy(); }

    // ---------- helpers ----------
    PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;
    /// <summary>
    /// A player counts as alive when present, controlled and not dead.
    /// </summary>
    bool Alive(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead;
    /// <summary>
    /// Point at face height, 1.9 m scaled by def.height, used by the line-of-sight checks on the
    /// head.
    /// </summary>
    Vector3 HeadPos => transform.position + Vector3.up * (1.9f * def.height);

    /// <summary>
    /// True when any living player on the same side of the entrance and within range has line of
    /// sight, at width 50, to the head or to a point 1 m above the feet. Freddy freezes on this
    /// result, and Bonnie's glitch and Springtrap's vent moves need it false.
    /// </summary>
    bool ObservedByAnyone(float range = 35f) {
        foreach (var p in Players) {
            // isInsideFactory equal to isOutside means that player is on the other side of the
            // entrance.
            if (!Alive(p) || p.isInsideFactory == isOutside) continue;
            if (Vector3.Distance(p.transform.position, transform.position) > range) continue;
            if (p.HasLineOfSightToPosition(HeadPos, 50, (int)range)) return true;
            if (p.HasLineOfSightToPosition(transform.position + Vector3.up, 50, (int)range)) return true;
        }
        return false;
    }

    bool PlayerSees(PlayerControllerB p, Vector3 point, float width, float range)
        => Alive(p) && p.HasLineOfSightToPosition(point, width, (int)range);

    /// <summary>
    /// Nearest targetable player within range whose camera the enemy can see inside the field of
    /// view, with proximity passed on to CheckLineOfSightForPosition. Players further than the best
    /// found so far are skipped before the sight test; null when none qualifies.
    /// </summary>
    PlayerControllerB SpotPlayer(float range, float fov, float proximity = 2.5f) {
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        foreach (var p in Players) {
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d > range || d > bestDist) continue;
            if (CheckLineOfSightForPosition(p.gameplayCamera.transform.position, fov, (int)range, proximity)) {
                best = p; bestDist = d;
            }
        }
        return best;
    }

    /// <summary>
    /// Nearest targetable player strictly closer than maxDist, with no sight test; null when none
    /// is.
    /// </summary>
    PlayerControllerB ClosestTargetable(float maxDist = 999f) {
        PlayerControllerB best = null; float bestDist = maxDist;
        foreach (var p in Players) {
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    /// <summary>
    /// Outside with a pizzeria, its roam or kitchen point lists are used; otherwise the moon's AI
    /// node positions, which ignore the kitchen flag and may be empty.
    /// </summary>
    List<Vector3> RoamPoints(bool kitchen = false) {
        var builder = PizzeriaBuilder.Current;
        if (isOutside && builder != null) return kitchen ? builder.KitchenPoints : builder.RoamPoints;
        // elsewhere: use the moon's AI nodes
        var list = new List<Vector3>();
        if (allAINodes != null)
            foreach (var go in allAINodes) if (go != null) list.Add(go.transform.position);
        return list;
    }

    /// <summary>
    /// Picks a random point and records whether a path to it was set; with no points hasRoamDest
    /// stays false, so Roam tries again next interval.
    /// </summary>
    void PickRoamDestination(bool preferKitchen = false, bool stalk = false) {
        var pts = RoamPoints(preferKitchen);
        if (pts.Count == 0) { hasRoamDest = false; return; }
        var p = pts[Random.Range(0, pts.Count)];
        roamDest = p;
        hasRoamDest = SetDestinationToPosition(p, true);
    }

    /// <summary>
    /// Sends a Sound event; PlayOneShot turns the id into a clip where OnNetEvent receives it.
    /// </summary>
    void SendSound(byte s) => FazNet.Send(new NetEvent { kind = NetKind.Sound, enemy = NetworkObjectId, sound = s });

    /// <summary>
    /// Enters SChase with a fresh sighting, so KeepChasing starts its clocks from now.
    /// </summary>
    void StartChase(PlayerControllerB p) {
        targetPlayer = p;
        lastSawTarget = Time.time;
        lastSeenPos = p.transform.position;
        SwitchToBehaviourState(SChase);
        SendSound(SndMoan);
    }

    /// <summary>
    /// Within 0.75 s of the last sighting it tracks the live player; after that it heads for the
    /// last seen spot, so an unseen player is not followed through walls.
    /// </summary>
    void Follow(PlayerControllerB p) {
        moveTowardsDestination = true;
        if (p == targetPlayer && Time.time - lastSawTarget > 0.75f) {
            movingTowardsTargetPlayer = false;
            SetDestinationToPosition(lastSeenPos);
        } else {
            SetMovingTowardsTargetPlayer(p);
        }
    }

    /// <summary>
    /// Clears both movement modes, drops the path and zeroes speed; the path reset is skipped when
    /// the agent is disabled or off the NavMesh.
    /// </summary>
    void StopMoving() {
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        agent.speed = 0f;
    }

    /// <summary>
    /// YellowBear and Springtrap ignore the clock; every other character acts only at night.
    /// </summary>
    bool NightActive => character == CharacterId.YellowBear || character == CharacterId.Springtrap ||
                        FazbearClock.IsNight;

    /// <summary>
    /// Base walking speeds before Scaled; characters not listed get 0.
    /// </summary>
    float WalkSpeed => character switch {
        CharacterId.Freddy => 2.3f,
        CharacterId.Bonnie => 3.7f,
        CharacterId.Chica => 2.7f,
        CharacterId.Foxy => 3.2f,
        CharacterId.Springtrap => 2.6f,
        _ => 0f,
    };

    float ChaseSpeed => character switch {
        CharacterId.Freddy => 4.4f,
        CharacterId.Bonnie => 6.4f,
        CharacterId.Chica => 5.0f,
        CharacterId.Foxy => 11.5f,
        CharacterId.Springtrap => 5.8f,
        _ => 0f,
    };

    /// <summary>
    /// Multiplies by a blend between 1 and Agg, where k sets how much aggression counts. Agg 2 with
    /// k 0.6 gives 1.6, so Bonnie's chase speed 6.4 becomes 10.24.
    /// </summary>
    float Scaled(float v, float k = 0.5f) => v * Mathf.Lerp(1f, Agg, k);

    /// <summary>
    /// Sight range, field of view and proximity per character; the YellowBear never detects anyone.
    /// </summary>
    PlayerControllerB Detect() => character switch {
        CharacterId.Bonnie => SpotPlayer(20f, 70f, 4f),
        CharacterId.Chica => SpotPlayer(16f, 90f, 3.5f),
        CharacterId.Freddy => SpotPlayer(14f, 60f, 3.5f),
        CharacterId.Foxy => SpotPlayer(28f, 100f, 5f),
        CharacterId.Springtrap => SpotPlayer(22f, 80f, 4f),
        _ => null,
    };

    /// <summary>
    /// Delay after nightfall before waking, on the same delay scale as ServerInit. It is only
    /// called from the daytime branch, which YellowBear and Springtrap never reach, so their 0 is
    /// never used.
    /// </summary>
    float NightDelay() {
        float delay = Mathf.Max(0.05f, Plugin.ActivationDelay.Value) / Mathf.Sqrt(Agg);
        return character switch {
            CharacterId.Bonnie => Random.Range(4f, 20f) * delay,
            CharacterId.Chica => Random.Range(20f, 50f) * delay,
            CharacterId.Freddy => Random.Range(60f, 120f) * delay,
            CharacterId.Foxy => Random.Range(5f, 15f) * delay,
            _ => 0f,
        };
    }

    // ---------- AI interval (owner) ----------
    public override void DoAIInterval() {
        // Checks run in order: death, jumpscare, stun, offline, daytime, then per-character logic;
        // every early exit still calls base.DoAIInterval.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead) { base.DoAIInterval(); return; }
        // Holds still for the length of a jumpscare.
        if (Time.time < jumpscareUntil) { StopMoving(); base.DoAIInterval(); return; }
        // While stunned only speed is zeroed; the path is kept.
        if (stunNormalizedTimer > 0f) { agent.speed = 0f; base.DoAIInterval(); return; }

        // Offline after a hit: waits for offlineUntil, then reboots with 3 s of hit immunity.
        if (currentBehaviourStateIndex == SOffline) {
            StopMoving();
            if (Time.time >= offlineUntil) {
                offlineImmuneUntil = Time.time + 3f;
                SendSound(SndBoot);
                // Foxy goes home through SReturn; the others roam when active at this hour or go
                // dormant, and one that was dormant before the hit stays dormant.
                int back = character == CharacterId.Foxy ? SReturn : (NightActive ? SRoam : SDormant);
                if (stateBeforeOffline == SDormant && character != CharacterId.Foxy) back = SDormant;
                SwitchToBehaviourState(back);
                hasRoamDest = false;
            }
            base.DoAIInterval();
            return;
        }

        // Daytime forces dormant, except for Foxy on his way home. activateAt is re-rolled every
        // interval, so waking comes NightDelay after the last daytime interval.
        if (!NightActive) {
            if (currentBehaviourStateIndex != SDormant && currentBehaviourStateIndex != SReturn)
                SwitchToBehaviourState(SDormant);
            targetPlayer = null; StopMoving();
            activateAt = Time.time + NightDelay();
            foxyMeter = 0f;
            base.DoAIInterval();
            return;
        }

        switch (character) {
            case CharacterId.Bonnie: BonnieChicaAI(false); break;
            case CharacterId.Chica: BonnieChicaAI(true); break;
            case CharacterId.Freddy: FreddyAI(); break;
            case CharacterId.Foxy: FoxyAI(); break;
            case CharacterId.YellowBear: YellowBearAI(); break;
            case CharacterId.Springtrap: SpringtrapAI(); break;
        }
        base.DoAIInterval();
    }

    void Roam(bool kitchenBias) {
        // Walks at half the aggression blend; a new point is picked on arriving within 1.5 m, when
        // there is no destination, or with a 5% chance per interval when the agent has no path.
        agent.speed = Scaled(WalkSpeed, 0.5f);
        if (!hasRoamDest || Vector3.Distance(transform.position, roamDest) < 1.5f ||
            (!agent.hasPath && Random.value < 0.05f)) {
            // Only Chica outside at the pizzeria sends about half her trips to the kitchen.
            roamToKitchen = kitchenBias && isOutside && PizzeriaBuilder.Current != null &&
                            Random.value < 0.5f;
            PickRoamDestination(roamToKitchen);
        }
    }

    /// <summary>
    /// Returns false when the target is untargetable, unseen for over 1.5 s and more than 20 m
    /// away, or unseen for over 2 s with the enemy standing at the last seen spot; otherwise true
    /// while unseen no longer than memory seconds. A sighting uses a 120 field of view and range
    /// 40, and refreshes the last seen time and place.
    /// </summary>
    bool KeepChasing(float memory) {
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true)) return false;
        if (CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 120f, 40, 4f)) {
            lastSawTarget = Time.time;
            lastSeenPos = targetPlayer.transform.position;
        }
        // give up only once far away AND lost for a while, or once it reached where you swore you'd be
        if (Time.time - lastSawTarget > 1.5f &&
            Vector3.Distance(transform.position, targetPlayer.transform.position) > 20f) return false;
        if (Time.time - lastSawTarget > 2f && Vector3.Distance(transform.position, lastSeenPos) < 1.5f)
            return false;
        return Time.time - lastSawTarget <= memory;
    }

    /// <summary>
    /// Back to roaming, with the last seen spot as the next destination, so the search ends where
    /// the player vanished.
    /// </summary>
    void GiveUpChase() {
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        SwitchToBehaviourState(SRoam);
        roamToKitchen = false;
        roamDest = lastSeenPos;
        hasRoamDest = SetDestinationToPosition(lastSeenPos, true);
    }

    // ---------------- Bonnie / Chica ----------------
    void BonnieChicaAI(bool chica) {
        // Memory scales with Agg: at Agg 1 Chica keeps chasing 12 s unseen and Bonnie 6 s; at Agg
        // 2 they keep 24 s and 12 s.
        float memory = (chica ? 12f : 6f) * Agg;
        int s = currentBehaviourStateIndex;

        // Dormant until activateAt; waking arms the first glitch 6-12 s ahead.
        if (s == SDormant) {
            StopMoving();
            if (Time.time >= activateAt) {
                SwitchToBehaviourState(SRoam);
                hasRoamDest = false;
                nextGlitch = Time.time + Random.Range(6f, 12f);
            }
            return;
        }

        if (s == SRoam) {
            // Chica arriving at a kitchen point stands there 70% of the time.
            if (chica && hasRoamDest && roamToKitchen &&
                Vector3.Distance(transform.position, roamDest) < 1.5f && Random.value < 0.7f) {
                SwitchToBehaviourState(SSpecial1);   // stands in the kitchen
                specialUntil = Time.time + Random.Range(8f, 16f);
                StopMoving();
                return;
            }
            Roam(kitchenBias: chica);
            var seen = Detect();
            if (seen != null) { StartChase(seen); return; }
            if (!chica) TryGlitchForward();
            return;
        }

        // While standing in the kitchen she still watches for players; after 8-16 s she roams to a
        // non-kitchen point.
        if (s == SSpecial1) {
            StopMoving();
            var seen = Detect();
            if (seen != null) { StartChase(seen); return; }
            if (Time.time > specialUntil) { SwitchToBehaviourState(SRoam); roamToKitchen = false; PickRoamDestination(); }
            return;
        }

        if (s == SChase) {
            if (!KeepChasing(memory)) { GiveUpChase(); return; }
            // Chase speed takes 60% of the aggression blend.
            agent.speed = Scaled(ChaseSpeed, 0.6f);
            Follow(targetPlayer);
            if (!chica) TryGlitchForward();
            return;
        }
        // Any other state falls back to roaming.
        SwitchToBehaviourState(SRoam);
    }

    // Bonnie's glitch: quick step forward along his path, only when unseen.
    void TryGlitchForward() {
        // Needs a path; the cooldown is rolled before the observed test, so a try spent while
        // watched still waits out the cooldown.
        if (Time.time < nextGlitch || !agent.enabled || !agent.hasPath) return;
        nextGlitch = Time.time + Random.Range(5f, 12f) / Agg;
        if (ObservedByAnyone(40f)) return;
        // Moves 2-3.5 m toward the next path corner and snaps to the NavMesh within 1.5 m; with no
        // NavMesh point found there is no warp.
        var bigStep = Vector3.MoveTowards(transform.position, agent.steeringTarget, Random.Range(2f, 3.5f));
        if (NavMesh.SamplePosition(bigStep, out var hit, 1.5f, agent.areaMask)) {
            agent.Warp(hit.position);
            SyncPositionToClients();
        }
    }

    // ---------------- Freddy ----------------
    void FreddyAI() {
        // Freddy roams in SRoam and SSpecial1 but moves only while no one observes him; SSpecial2
        // is a short sprint at the target.
        int s = currentBehaviourStateIndex;

        if (s == SDormant) {
            StopMoving();
            // Waking laughs once and blocks the next laugh for 10 s.
            if (Time.time >= activateAt) {
                SwitchToBehaviourState(SRoam);
                SendSound(SndLaugh);
                nextLaugh = Time.time + 10f;
                hasRoamDest = false;
            }
            return;
        }

        if (s == SRoam || s == SSpecial1) {
            bool observed = ObservedByAnyone();

            // A sighting sets the target without leaving roam; the target only changes where he
            // goes while unwatched.
            if (targetPlayer == null) {
                var seen = Detect();
                if (seen != null) {
                    targetPlayer = seen; lastSawTarget = Time.time; lastSeenPos = seen.transform.position;
                    SendSound(SndMoan);
                }
            }
            // Losing the target sends him to its last seen spot and ends the music state if it is
            // running.
            if (targetPlayer != null && !KeepChasing(10f * Agg)) {
                targetPlayer = null; movingTowardsTargetPlayer = false;
                if (s == SSpecial1) SwitchToBehaviourState(SRoam);
                roamDest = lastSeenPos;
                hasRoamDest = SetDestinationToPosition(lastSeenPos, true);
            }

            // Frozen while watched; wasFrozen lets the next unwatched interval laugh, if off
            // cooldown.
            if (observed) {
                StopMoving();
                wasFrozen = true;
            } else {
                if (targetPlayer != null) {
                    // out of sight: go straight for the target.
                    agent.speed = Scaled(ChaseSpeed, 0.6f);
                    Follow(targetPlayer);
                } else { moveTowardsDestination = true; Roam(false); }
                if (wasFrozen && Time.time > nextLaugh) {
                    SendSound(SndLaugh);
                    nextLaugh = Time.time + Random.Range(9f, 16f);
                }
                wasFrozen = false;
            }

            if (targetPlayer != null) {
                float d = Vector3.Distance(transform.position, targetPlayer.transform.position);
                // Within 12 m and off cooldown, the music state runs 7.5 s divided by sqrt(Agg),
                // 3.75 s at Agg 4. When it ends, a target within 20 m triggers a 3.5 s sprint, and
                // either way the music is blocked for 25/Agg s.
                if (s == SRoam && d < 12f && Time.time > musicCooldownUntil) {
                    SwitchToBehaviourState(SSpecial1);
                    SendSound(SndPowerOff);
                    specialUntil = Time.time + 7.5f / Mathf.Sqrt(Agg);
                } else if (s == SSpecial1 && Time.time > specialUntil) {
                    if (d < 20f) { SwitchToBehaviourState(SSpecial2); specialUntil = Time.time + 3.5f; SendSound(SndMoan); }
                    else SwitchToBehaviourState(SRoam);
                    musicCooldownUntil = Time.time + 25f / Agg;
                }
            }
            return;
        }

        if (s == SSpecial2) {
            // The sprint ends when the target is gone or untargetable or time runs out; being
            // watched does not stop it.
            if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true) || Time.time > specialUntil) {
                SwitchToBehaviourState(SRoam);
                return;
            }
            // 7.5 scaled at half aggression: 7.5 at Agg 1, 11.25 at Agg 2.
            agent.speed = Scaled(7.5f, 0.5f);
            Follow(targetPlayer);
        }
        else SwitchToBehaviourState(SRoam);
    }

    // ---------------- Foxy ----------------
    void FoxyAI() {
        // Foxy builds up behind his curtain through SDormant, SSpecial1 and SSpecial2, runs in
        // SChase and walks home in SReturn.
        int s = currentBehaviourStateIndex;

        if (s == SDormant || s == SSpecial1 || s == SSpecial2) {
            StopMoving();
            if (Time.time < activateAt) return;

            // Watched within 30 m, the meter drains 0.6 times AIIntervalTime per interval;
            // unwatched it gains AIIntervalTime times Agg. Above 20 gives SSpecial1, above 42
            // SSpecial2, above 62 a run; at Agg 1 that is 62 s of unwatched interval time.
            bool observed = ObservedByAnyone(30f);
            float dt = AIIntervalTime;
            if (observed) foxyMeter = Mathf.Max(0f, foxyMeter - dt * 0.6f);
            else foxyMeter += dt * Agg;

            int target = foxyMeter > 62f ? SChase : foxyMeter > 42f ? SSpecial2 : foxyMeter > 20f ? SSpecial1 : SDormant;
            // A run starts on a visible target if there is one, otherwise on a zigzag leg, and
            // lasts at most 16 s.
            if (target == SChase) {
                targetPlayer = Detect();
                zigLegs = 0;
                zigSide = Random.value < 0.5f ? 1 : -1;
                if (targetPlayer == null) NextZig();
                SwitchToBehaviourState(SChase);
                SendSound(SndScream);
                specialUntil = Time.time + 16f;
            } else if (target != currentBehaviourStateIndex) {
                // The curtain sound plays when the stage rises or drops to dormant, not on a fall
                // from SSpecial2 to SSpecial1.
                if (target > currentBehaviourStateIndex || target == SDormant) SendSound(SndCurtain);
                SwitchToBehaviourState(target);
            }
            return;
        }

        if (s == SChase) {
            // A closed office door within 3.2 m stops him; he knocks every 0.8 s, the fifth knock
            // forces it open, then he waits 1.2 s.
            var door = OfficeDoor.ClosedNear(transform.position, 3.2f);
            if (door != null) {
                StopMoving();
                if (Time.time > nextBang) {
                    nextBang = Time.time + 0.8f;
                    SendSound(SndRunBang);
                    if (++bangs >= 5) { door.ForceOpen(); bangs = 0; nextBang = Time.time + 1.2f; }
                }
                return;
            }

            // Only 35% of the aggression blend applies, on a base of 11.5; the high acceleration
            // gets him to speed quickly on each leg.
            agent.speed = Scaled(ChaseSpeed, 0.35f);
            agent.acceleration = 60f;

            if (targetPlayer == null) {
                targetPlayer = Detect();
                if (targetPlayer != null) lastSawTarget = Time.time;
            }

            // The 16 s limit ends the run, and so do six zig legs without a target.
            bool giveUp = Time.time > specialUntil;
            if (targetPlayer != null) {
                // A lost target gets only 3 s of memory before he zigzags instead.
                if (!KeepChasing(3f)) { targetPlayer = null; movingTowardsTargetPlayer = false; NextZig(); }
                else Follow(targetPlayer);
            } else if (!hasRoamDest || Vector3.Distance(transform.position, roamDest) < 2.5f) {
                if (zigLegs >= 6) giveUp = true; else NextZig();
            }

            if (giveUp) {
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                SwitchToBehaviourState(SReturn);
                SetDestinationToPosition(homePos);
            }
            return;
        }

        // Any other state is sent to SReturn first.
        if (s != SReturn) { SwitchToBehaviourState(SReturn); return; }

        // SReturn: walk back home, then dormant
        agent.speed = Scaled(WalkSpeed, 0.2f);
        agent.acceleration = 30f;
        SetDestinationToPosition(homePos);
        if (Vector3.Distance(transform.position, homePos) < 1f) {
            agent.Warp(homePos);
            transform.rotation = Quaternion.Euler(0f, homeYaw, 0f);
            StopMoving();
            foxyMeter = 0f;
            SwitchToBehaviourState(SDormant);
            SendSound(SndCurtain);
        }
    }

    // ---------------- Springtrap ----------------
    void SpringtrapAI() {
        // While a crossing through the entrance is under way, nothing else runs this interval.
        if (SpringtrapCrossing()) return;
        int s = currentBehaviourStateIndex;

        if (s == SDormant) {
            StopMoving();
            // A player within 3.5 m wakes him early, straight into a chase.
            var close = ClosestTargetable(3.5f);
            if (close != null) { StartChase(close); return; }
            if (Time.time >= activateAt) { SwitchToBehaviourState(SRoam); hasRoamDest = false; SendSound(SndBoot); }
            return;
        }

        if (s == SRoam) {
            // outside and recently saw someone: head for the nearest player he has met
            var stalk = isOutside && Time.time - lastSawTarget < 30f ? NearestMet(true) : null;
            if (stalk != null) {
                // Stalking moves at 1.3 times the roam speed toward the nearest met player on his
                // side.
                agent.speed = Scaled(WalkSpeed, 0.5f) * 1.3f;
                SetDestinationToPosition(stalk.transform.position, true);
            } else {
                Roam(false);
            }
            var seen = Detect();
            if (seen != null) { StartChase(seen); return; }

            // inside and unobserved: slip into the vents for a while
            if (!isOutside && Time.time > nextVent && !ObservedByAnyone(40f)) {
                SendSound(SndVent);
                StopMoving();
                SwitchToBehaviourState(SHidden);
                specialUntil = Time.time + Random.Range(7f, 14f) / Mathf.Sqrt(Agg);
                nextVent = Time.time + Random.Range(70f, 130f) / Agg;
            }
            return;
        }

        if (s == SChase) {
            if (!KeepChasing(10f * Agg)) { GiveUpChase(); return; }
            // A target more than 4 m above or below him sends him into the vents for 4-7 s, if no
            // one is in the lift and no one within 30 m sees him.
            if (!isOutside && Mathf.Abs(targetPlayer.transform.position.y - transform.position.y) > 4f &&
                !FrightLift.AnyoneInside && !ObservedByAnyone(30f)) {
                SendSound(SndVent);
                StopMoving();
                SwitchToBehaviourState(SHidden);
                specialUntil = Time.time + Random.Range(4f, 7f);
                return;
            }
            agent.speed = Scaled(ChaseSpeed, 0.6f);
            Follow(targetPlayer);
            return;
        }

        if (s == SHidden) {
            StopMoving();
            // He stays hidden while anyone rides the lift.
            if (Time.time >= specialUntil && !FrightLift.AnyoneInside) {
                // come out near someone, at a spot they can't see
                VentOutNearSomeone();
                SwitchToBehaviourState(SRoam);
                hasRoamDest = false;
                SendSound(SndVent);
            }
            return;
        }
        SwitchToBehaviourState(SRoam);
    }

    /// <summary>
    /// Same side of the entrance and, when outside, not in the ship room.
    /// </summary>
    bool OnMySide(PlayerControllerB p) => p.isInsideFactory != isOutside && (!isOutside || !p.isInHangarShipRoom);

    /// <summary>
    /// Nearest living player he has met: on his side when mySide is true, otherwise on the other
    /// side, leaving out players outside in the ship room.
    /// </summary>
    PlayerControllerB NearestMet(bool mySide) {
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        foreach (var p in Players) {
            if (!Alive(p) || !met.Contains((int)p.playerClientId) || OnMySide(p) != mySide) continue;
            if (!mySide && !p.isInsideFactory && p.isInHangarShipRoom) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    // follows the players he has met through the main entrance, between the pizzeria and the basement
    bool SpringtrapCrossing() {
        foreach (var p in Players) {
            if (!Alive(p) || !OnMySide(p) || met.Contains((int)p.playerClientId)) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d > 25f) continue;
            if (targetPlayer == p || d < 4f || p.HasLineOfSightToPosition(HeadPos, 45f, 25))
                met.Add((int)p.playerClientId);
        }

        int s = currentBehaviourStateIndex;
        // Outside and not chasing, 30 s without a sighting or 120 s since coming upstairs make the
        // stay stale.
        bool stale = isOutside && s != SChase &&
                     (Time.time - lastSawTarget > 30f || Time.time - upstairsSince > 120f);
        // He crosses when not dormant, chasing or offline and either no met player is on his side
        // while he is outside or a met player is on the other side, or his stay is stale.
        bool cross = s != SDormant && s != SChase && s != SOffline &&
                     ((NearestMet(true) == null && (isOutside || NearestMet(false) != null)) || stale);
        if (!cross) { crossSince = -1f; return false; }

        EntranceTeleport here = null, there = null;
        // Uses the entrance pair with entranceId 0; here is the one on his side, there the one he
        // comes out of.
        foreach (var t in Object.FindObjectsOfType<EntranceTeleport>()) {
            if (t.entranceId != 0) continue;
            if (t.isEntranceToBuilding == isOutside) here = t; else there = t;
        }
        if (here == null || there == null) { crossSince = -1f; return false; }

        // The first crossing interval hides him and starts the 6 s count.
        if (crossSince < 0f) {
            crossSince = Time.time;
            StopMoving();
            if (s != SHidden) { SendSound(SndVent); SwitchToBehaviourState(SHidden); }
        }
        StopMoving();
        if (Time.time - crossSince > 6f) {
            Vector3 exit = there.entrancePoint != null ? there.entrancePoint.position : there.transform.position;
            // The exit is snapped to the NavMesh within 4 m, and the side is then recomputed from
            // the new height.
            if (NavMesh.SamplePosition(exit, out var hit, 4f, NavMesh.AllAreas)) exit = hit.position;
            agent.Warp(exit);
            isOutside = exit.y > -80f;
            GetAINodes();
            hasRoamDest = false;
            crossSince = -1f;
            targetPlayer = null;
            // Coming up resets both stale clocks; going down forgets everyone met.
            if (isOutside) { upstairsSince = Time.time; lastSawTarget = Time.time; }
            else met.Clear();
            SwitchToBehaviourState(SRoam);
            SendSound(SndVent);
            SyncPositionToClients();
            Plugin.Log.LogInfo("Springtrap followed someone " +
                (isOutside ? "up into the pizzeria" : "back down into Fazbear's Fright") + ".");
        }
        return true;
    }

    /// <summary>
    /// Warps to a roam point 8-20 m from the target, or from a random indoor player, that this
    /// player cannot see at 1.2 m height. After 30 failed samples the first random point stands,
    /// and with no indoor players a random point is used.
    /// </summary>
    void VentOutNearSomeone() {
        var pts = RoamPoints(false);
        if (pts.Count == 0) return;
        // keep him off the player's back: prefer a spot not within line of sight of the target
        var inside = new List<PlayerControllerB>();
        foreach (var p in Players)
            if (PlayerIsTargetable(p, false, false, true) && p.isInsideFactory) inside.Add(p);
        Vector3 pick = pts[Random.Range(0, pts.Count)];
        if (inside.Count > 0) {
            var near = targetPlayer != null && inside.Contains(targetPlayer)
                ? targetPlayer : inside[Random.Range(0, inside.Count)];
            for (int i = 0; i < 30; i++) {
                var p = pts[Random.Range(0, pts.Count)];
                float d = Vector3.Distance(p, near.transform.position);
                if (d < 8f || d > 20f) continue;
                if (near.HasLineOfSightToPosition(p + Vector3.up * 1.2f, 70f, 25)) continue;
                pick = p; break;
            }
        }
        if (NavMesh.SamplePosition(pick, out var hit, 2f, agent.areaMask)) pick = hit.position;
        agent.Warp(pick);
        SyncPositionToClients();
    }


    /// <summary>
    /// Picks Foxy's next leg from up to 16 random points 8-22 m away on the flat, scored as twice
    /// the sideways alignment plus forward alignment plus up to 0.5 noise. With heading +z and
    /// zigSide 1, side is +x, so a point straight to the right scores 2 plus noise. If no sample is
    /// in range, the first random pick stands.
    /// </summary>
    void NextZig() {
        var pts = RoamPoints(false);
        if (pts.Count == 0) { hasRoamDest = false; return; }
        // cut sideways, alternating sides each leg
        var heading = agent.velocity.sqrMagnitude > 0.5f ? agent.velocity.normalized : transform.forward;
        heading.y = 0;
        var side = Vector3.Cross(Vector3.up, heading.normalized) * zigSide;
        Vector3 pick = pts[Random.Range(0, pts.Count)];
        float bestScore = float.MinValue;
        for (int i = 0; i < 16; i++) {
            var p = pts[Random.Range(0, pts.Count)];
            Vector3 to = p - transform.position; to.y = 0;
            float d = to.magnitude;
            if (d < 8f || d > 22f) continue;
            float score = Vector3.Dot(to / d, side) * 2f + Vector3.Dot(to / d, heading) + Random.value * 0.5f;
            if (score > bestScore) { bestScore = score; pick = p; }
        }
        zigSide = -zigSide;
        zigLegs++;
        roamDest = pick;
        hasRoamDest = SetDestinationToPosition(pick, true);
    }

    // ---------------- Golden phantom ----------------
    void YellowBearAI() {
        // The YellowBear never walks; it only moves by warping through GoldenAppear events.
        StopMoving();
        int s = currentBehaviourStateIndex;
        if (s == SHidden) {
            // Each due attempt re-rolls the next one 35-80 s divided by Agg ahead, whether or not
            // a spot is found.
            if (Time.time >= nextAppear) {
                nextAppear = Time.time + Random.Range(35f, 80f) / Agg;
                TryAppearBehindSomeone();
            }
            return;
        }
        if (s == SAppear) {
            // stay until the timeout or until the target is gone
            if (Time.time <= specialUntil && appearTarget >= 0 && Alive(Players[appearTarget])) return;
            SwitchToBehaviourState(SHidden);
            return;
        }
        // Dormant is left alone here; it ends through stare dismissal or a hit.
        if (s == SDormant) return;
        SwitchToBehaviourState(SHidden);
    }

    /// <summary>
    /// Picks a random living player outside the ship room and tests up to six spots 3-6 m behind
    /// their camera facing, up to 2.5 m sideways, snapped to the NavMesh within 2 m. Spots with
    /// anything between the camera and 0.8 m above the spot are skipped, so it appears where
    /// turning around shows it.
    /// </summary>
    void TryAppearBehindSomeone() {
        var candidates = new List<PlayerControllerB>();
        foreach (var p in Players) if (Alive(p) && !p.isInHangarShipRoom) candidates.Add(p);
        if (candidates.Count == 0) return;
        var target = candidates[Random.Range(0, candidates.Count)];
        var cam = target.gameplayCamera.transform;
        Vector3 back = -new Vector3(cam.forward.x, 0f, cam.forward.z).normalized;
        for (int i = 0; i < 6; i++) {
            var offset = Vector3.Cross(Vector3.up, back) * Random.Range(-2.5f, 2.5f);
            if (!NavMesh.SamplePosition(target.transform.position + back * Random.Range(3f, 6f) + offset, out var hit, 2f,
                    NavMesh.AllAreas))
                continue;
            if (Physics.Linecast(target.gameplayCamera.transform.position, hit.position + Vector3.up * 0.8f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            // Faces the chosen player from the appearance spot.
            Vector3 look = target.transform.position - hit.position; look.y = 0f;
            float yaw = Quaternion.LookRotation(look.normalized).eulerAngles.y;
            appearTarget = (int)target.playerClientId;
            specialUntil = Time.time + 14f;
            FazNet.Send(new NetEvent { kind = NetKind.GoldenAppear, enemy = NetworkObjectId,
                player = appearTarget, pos = hit.position, yaw = yaw });
            return;
        }
    }

    /// <summary>
    /// Applies a FazNet event about this enemy on the client that receives it.
    /// </summary>
    public void OnNetEvent(NetEvent e) {
        switch (e.kind) {
            case NetKind.Sound:
                PlayOneShot(e.sound);
                break;
            case NetKind.Jumpscare: {
                // Holds the AI for 1.5 s and turns toward the victim; only the owner drops the
                // chase.
                jumpscareUntil = Time.time + 1.5f;
                var p = e.player >= 0 && e.player < Players.Length ? Players[e.player] : null;
                if (p != null) {
                    Vector3 d = p.transform.position - transform.position; d.y = 0f;
                    if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
                }
                if (IsOwner) { StopMoving(); targetPlayer = null; }
                break;
            }
            case NetKind.GoldenAppear:
                // Only the owner keeps an agent and warps it; every client sets the transform and
                // serverPosition directly.
                agent.enabled = IsOwner;
                if (IsOwner && agent.isOnNavMesh) agent.Warp(e.pos);
                transform.position = e.pos;
                serverPosition = e.pos;
                transform.rotation = Quaternion.Euler(0f, e.yaw, 0f);
                appearTarget = e.player;
                // Resets the stare state, so each appearance gets a fresh stare count and one
                // dismissal.
                stareTime = 0f; sentDismiss = false;
                SwitchToBehaviourStateOnLocalClient(SAppear);
                if (IsOwner) specialUntil = Time.time + 14f;
                break;
            case NetKind.GoldenDismiss:
                PlayOneShot(SndStatic);
                SwitchToBehaviourStateOnLocalClient(SHidden);
                // Only the owner rolls the next appearance time.
                if (IsOwner) nextAppear = Time.time + Random.Range(35f, 80f) / Agg;
                break;
        }
    }

    /// <summary>
    /// Maps a sound id to a loaded clip, falling back to a generated Sfx clip for most ids;
    /// SndPowerOff has no fallback and stays silent without its clip. Volume is the configured
    /// volume times a per-sound factor, clamped to 0..1 when played.
    /// </summary>
    void PlayOneShot(byte s) {
        if (creatureVoice == null) return;
        AudioClip c = null;
        float vol = Plugin.Volume.Value;
        switch (s) {
            case SndMoan:
                // Springtrap uses the danger clip when it is loaded; otherwise 30% robot voice and
                // 70% garble, then a generated moan.
                c = character == CharacterId.Springtrap && FnafAudio.Get("danger") != null
                    ? FnafAudio.Get("danger")
                    : FnafAudio.Get(Random.value < 0.3f ? "robotvoice" : "garble")
                      ?? Sfx.Moan(def.screamSeed, def.moanPitch);
                break;
            case SndLaugh:
                c = FnafAudio.Get("laugh") ?? Sfx.Laugh();
                vol *= 1.2f;
                var steps = FnafAudio.Get("deepsteps");
                if (steps != null) creatureSFX?.PlayOneShot(steps, Plugin.Volume.Value * 0.8f);
                break;
            case SndCurtain: c = FnafAudio.Get("curtain") ?? Sfx.Curtain(); break;
            case SndStatic: c = FnafAudio.Get("static") ?? Sfx.Static(); break;
            case SndScream:
                c = FnafAudio.Get("foxyrun") ?? Sfx.Scream(def.screamSeed, def.screamPitch);
                // A generated scream plays at 70% volume.
                vol *= FnafAudio.Get("foxyrun") != null ? 1f : 0.7f;
                break;
            case SndRunBang: c = FnafAudio.Get("knock") ?? Sfx.RunBang(); break;
            case SndPowerOff: c = FnafAudio.Get("poweroff"); break;
            case SndShutdown: c = FnafAudio.Get("shutdown") ?? Sfx.Shutdown(); break;
            case SndVent:
                c = FnafAudio.Get("vent") ?? FnafAudio.Get("knock") ?? Sfx.RunBang();
                break;
            case SndBoot:
                c = FnafAudio.Get("boot") ?? Sfx.Boot();
                var garble = FnafAudio.Get("garble");
                if (garble != null) creatureSFX?.PlayOneShot(garble, Plugin.Volume.Value * 0.6f);
                break;
        }
        if (c == null) return;
        // Vent clips get their own child sources, one per clip name, so they can overlap the
        // creature voice instead of sharing it. FnafAudio names a loaded clip after its file with
        // its source in front ("FNAF pack VentCrawl1"), so the file name is matched at the end.
        if (c.name.EndsWith("VentOpen1") || c.name.EndsWith("VentCrawl1")) {
            VentVoice(c.name).PlayOneShot(c, Mathf.Clamp01(vol));
            return;
        }
        creatureVoice.PlayOneShot(c, Mathf.Clamp01(vol));
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, c, vol);
    }

    /// <summary>
    /// Returns the cached child source for this clip name, or creates one under this transform that
    /// copies creatureVoice's 3D and mixer settings; a destroyed cached source is replaced.
    /// </summary>
    AudioSource VentVoice(string objName) {
        if (ventVoices.TryGetValue(objName, out var src) && src != null) return src;
        var go = new GameObject(objName);
        go.transform.SetParent(transform, false);
        src = go.AddComponent<AudioSource>();
        src.spatialBlend = creatureVoice.spatialBlend;
        src.rolloffMode = creatureVoice.rolloffMode;
        src.minDistance = creatureVoice.minDistance;
        src.maxDistance = creatureVoice.maxDistance;
        src.outputAudioMixerGroup = creatureVoice.outputAudioMixerGroup;
        ventVoices[objName] = src;
        return src;
    }

    // ---------- touch kill ----------
    bool CanKillOnTouch(PlayerControllerB p) {
        // No touch kills during a jumpscare, by day or while offline.
        if (Time.time < jumpscareUntil || !NightActive || currentBehaviourStateIndex == SOffline) return false;
        int s = currentBehaviourStateIndex;
        switch (character) {
            case CharacterId.Bonnie:
            case CharacterId.Chica:
                // Chica also kills while standing in the kitchen.
                return s == SRoam || s == SChase || (s == SSpecial1 && character == CharacterId.Chica);
            case CharacterId.Freddy:
                if (s == SSpecial2) return true;
                // Roaming Freddy kills only a player who cannot see his head; the sprint kills
                // anyone.
                if (s == SRoam || s == SSpecial1) return !p.HasLineOfSightToPosition(HeadPos, 45f, 40);
                return false;
            case CharacterId.Foxy:
                return s == SChase;
            case CharacterId.Springtrap:
                return s == SRoam || s == SChase;
        }
        return false;
    }

    public override void OnCollideWithPlayer(Collider other) {
        base.OnCollideWithPlayer(other);
        var p = MeetsStandardPlayerCollisionConditions(other);
        // Only a player who passes the standard collision checks and the state rules above gets
        // the jumpscare.
        if (p == null || !CanKillOnTouch(p)) return;
        Jumpscare.Begin(this, p);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false,
        int hitID = -1) {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // Every hit plays a step clang locally; only the owner changes state.
        if (creatureSFX != null) creatureSFX.PlayOneShot(Sfx.Step(2), Plugin.Volume.Value);
        if (!IsOwner) return;
        // The YellowBear is dismissed by a hit while appearing or dormant, and never goes offline.
        if (character == CharacterId.YellowBear) {
            // dismissed when hit
            if (currentBehaviourStateIndex == SAppear || currentBehaviourStateIndex == SDormant)
                FazNet.Send(new NetEvent { kind = NetKind.GoldenDismiss, enemy = NetworkObjectId });
            return;
        }
        // Hits are ignored during boot immunity and during an offline spell except its last 2 s,
        // where a hit extends it.
        if (Time.time < offlineImmuneUntil || currentBehaviourStateIndex == SOffline &&
            Time.time < offlineUntil - 2f) return;
        // Offline time blends from 9 s at Agg 0.5 or below to 6 s at Agg 1.5 or above, plus 1.5 s
        // for each point of force above 1. Agg 1 with force 3 gives 7.5 + 3 = 10.5 s.
        offlineUntil = Time.time + Mathf.Lerp(9f, 6f, Mathf.Clamp01(Agg - 0.5f)) + Mathf.Max(0, force - 1) * 1.5f;
        // A hit while already offline only moves offlineUntil and keeps the earlier
        // stateBeforeOffline.
        if (currentBehaviourStateIndex != SOffline) {
            stateBeforeOffline = currentBehaviourStateIndex;
            SwitchToBehaviourState(SOffline);
            SendSound(SndShutdown);
        }
        targetPlayer = null;
        StopMoving();
    }

    // ---------- rig + audio + local reactions (every client) ----------
    public override void Update() {
        base.Update();
        // Springtrap changes sides by warping, so each client recomputes his side from his height
        // every frame.
        if (character == CharacterId.Springtrap) isOutside = transform.position.y > -80f;
        if (rig == null || def == null) return;

        int s = currentBehaviourStateIndex;
        bool scaring = Time.time < jumpscareUntil;

        // Pose comes from character and state; offline and then jumpscare override it.
        Pose pose = Pose.Stand;
        switch (character) {
            case CharacterId.Foxy:
                pose = s == SSpecial1 ? Pose.Peek : s == SDormant ? Pose.Hide : Pose.Stand;
                break;
            case CharacterId.YellowBear:
                pose = Pose.Slumped;
                break;
            case CharacterId.Springtrap:
                pose = s == SDormant ? Pose.Crouch : Pose.Stand;
                break;
            default:
                pose = s == SDormant && onStage ? Pose.LeanCorner
                     : s == SSpecial1 && character == CharacterId.Chica ? Pose.LeanCorner
                     : Pose.Stand;
                break;
        }
        if (s == SOffline) pose = Pose.Offline;
        if (scaring) pose = Pose.Lunge;
        rig.pose = pose;
        if (!scaring) rig.jawTarget = 0f;

        // Stage characters other than Foxy and the YellowBear sing while dormant.
        rig.singing = s == SDormant && onStage && character != CharacterId.Foxy && character != CharacterId.YellowBear;
        // Freddy's rig freezes only in his roaming states and only once he has really stood still.
        rig.frozen = character == CharacterId.Freddy && (s == SRoam || s == SSpecial1) && !scaring &&
                     FreddyLooksStopped();
        rig.lookAt = LookTarget();

        var eyes = EyeMode.Normal;
        switch (character) {
            case CharacterId.Bonnie:
            case CharacterId.Chica: eyes = s == SDormant ? EyeMode.Off : EyeMode.Normal; break;
            case CharacterId.Freddy: eyes = s == SSpecial1 || s == SSpecial2 ? EyeMode.Bloody : EyeMode.Off; break;
            case CharacterId.Foxy: eyes = s == SChase ? EyeMode.Bloody : s == SDormant ? EyeMode.Off : EyeMode.Bloody; break;
            case CharacterId.YellowBear: eyes = EyeMode.Hollow; break;
            case CharacterId.Springtrap: eyes = s == SDormant ? EyeMode.Normal : EyeMode.Bloody; break;
        }
        // Offline turns the eyes off for every character.
        if (s == SOffline) eyes = EyeMode.Off;
        rig.SetEyes(eyes);
        if (character == CharacterId.Bonnie) rig.ShowProp(s == SDormant);

        Animate(s, scaring);
        UpdateLoopAudio(s);
        if (character == CharacterId.YellowBear) {
            // The YellowBear shows only while dormant, appearing or scaring; Springtrap hides
            // while in the vents.
            ApplyVisibility((s == SDormant || s == SAppear || scaring) && Time.time >= localHideUntil);
            YellowBearLocal(s);
        } else {
            ApplyVisibility(Time.time >= localHideUntil && !(character == CharacterId.Springtrap && s == SHidden));
        }
        LocalFear(s);
    }

    // ---------- character animations ----------
    void Animate(int s, bool scaring) {
        // Chooses an animator clip from state and smoothed ground speed each frame.
        var anim = rig.animator;
        if (anim == null) return;

        // local ground speed
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Horizontal speed from this frame's movement; anything above 25 m/s is a warp and counts
        // as 0.
        var d = transform.position - lastAnimPos; d.y = 0f; lastAnimPos = transform.position;
        float rawSpeed = d.magnitude / dt;
        if (rawSpeed > 25f) rawSpeed = 0f; // teleports/warps are not a jog
        // Exponential smoothing: at 60 fps each frame moves about 10% of the way to the raw speed.
        animSpeed = Mathf.Lerp(animSpeed, rawSpeed, 1f - Mathf.Exp(-dt * 6f));

        if (s != prevAnimState) {
            if (s == SOffline) offlineAnimStart = Time.time;
            if (prevAnimState == SOffline) bootAnimUntil = Time.time + 1.2f;
            prevAnimState = s;
        }

        // A set devClip overrides every other choice.
        if (!string.IsNullOrEmpty(anim.devClip)) {
            anim.Play(anim.devClip);
            return;
        }

        if (scaring) {
            // The jumpscare clip starts once, on the first scaring frame; without one the animator
            // stops.
            if (!lastScaring && !anim.PlayJumpscare(character)) anim.Stop();
            lastScaring = true;
            return;
        }
        lastScaring = false;

        anim.frozen = rig.frozen;
        string clip; bool loop = true; float mul = 1f; bool endOnStart = false;
        if (character == CharacterId.YellowBear) {
            // Sitting is one-shot and is jumped to its end when first chosen.
            clip = "gsit"; loop = false; endOnStart = anim.Current != "gsit";
        } else if (s == SOffline) {
            // Burnout plays for 1.65 s, then burnoutidle when the animator has it.
            clip = Time.time - offlineAnimStart < 1.65f || !anim.Has("burnoutidle") ? "burnout" : "burnoutidle";
            loop = false;
        } else if (Time.time < bootAnimUntil && anim.Has("startingup")) {
            clip = "startingup"; loop = false;
        } else if (character == CharacterId.Foxy) {
            if (s == SDormant) clip = "idlef2";
            else if (s == SSpecial1 || s == SSpecial2) clip = s == SSpecial1 ? "idlef1" : "idlef2";
            else clip = animSpeed < 0.3f ? "idlef1" : animSpeed < 4f ? "walkf1" : "runf1";
            if (clip == "walkf1") mul = Mathf.Clamp(animSpeed / 1.5f, 0.6f, 2.2f);
            if (clip == "runf1") mul = Mathf.Clamp(animSpeed / 6.0f, 0.8f, 2.4f);
        } else if (s == SDormant) {
            // Dormant Springtrap has no animation.
            if (character == CharacterId.Springtrap) { anim.Stop(); return; }
            clip = onStage ? "idle" : "burnoutidle";
            loop = onStage;
        } else if (character == CharacterId.Chica && s == SSpecial1) {
            clip = "knockingf2";
        } else if (character == CharacterId.Springtrap && anim.Has("stalk") && !rig.frozen) {
            clip = animSpeed < 0.25f ? "idle" : "stalk";
            if (clip == "stalk") mul = Mathf.Clamp(animSpeed / 1.6f, 0.65f, 1.6f);
        } else if (rig.frozen && anim.Current != null) {
            clip = anim.Current; // Freddy does not move his legs while "watched"
        } else {
            clip = animSpeed < 0.25f ? "idle" : animSpeed < 3.4f ? "walk" : "run";
            if (clip == "walk") mul = Mathf.Clamp(animSpeed / 1.4f, 0.6f, 2.2f);
            if (clip == "run") mul = Mathf.Clamp(animSpeed / 4.0f, 0.8f, 2.2f);
        }

        // Missing clips fall back to idle, then idlef1, and otherwise the animator stops.
        if (!anim.Has(clip)) clip = anim.Has("idle") ? "idle"
            : anim.Has("idlef1") ? "idlef1" : null;
        if (clip == null) { anim.Stop(); return; }

        bool changed = anim.Current != clip;
        anim.Play(clip, loop, mul);
        if (changed && endOnStart) anim.SeekEnd();   // sitting reads better than floating mid-sit
    }

    /// <summary>
    /// Per-frame movement under 0.004 m for more than 0.08 s counts as stopped.
    /// </summary>
    bool FreddyLooksStopped() {
        float moved = (transform.position - lastFreddyPos).magnitude;
        lastFreddyPos = transform.position;
        freddyStillTime = moved < 0.004f ? freddyStillTime + Time.deltaTime : 0f;
        return freddyStillTime > 0.08f;   // a walking step is way above this
    }

    // ---------- eyes turn towards something ----------
    Vector3? LookTarget() {
        // Eyes follow a living target, otherwise the nearest living player within 16 m, else
        // nothing.
        if (targetPlayer != null && Alive(targetPlayer)) return targetPlayer.gameplayCamera.transform.position;
        float best = 16f;
        Vector3? pos = null;
        foreach (var p in Players) {
            if (!Alive(p)) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d < best) { best = d; pos = p.gameplayCamera.transform.position; }
        }
        return pos;
    }

    /// <summary>
    /// Picks at most one looping clip per character and state, and stops the loop when none
    /// applies.
    /// </summary>
    void UpdateLoopAudio(int s) {
        if (loopSource == null) return;
        AudioClip want = null;
        float vol = Plugin.Volume.Value;
        var musicBox = FnafAudio.Get("musicbox") ?? Sfx.MusicBox();

        // Freddy's music box plays at full volume during the music state and at 18% on stage while
        // dormant.
        if (character == CharacterId.Freddy && s == SSpecial1) { want = musicBox; vol *= 1.0f; }
        else if (character == CharacterId.Freddy && s == SDormant && onStage) { want = musicBox; vol *= 0.18f; }
        else if (character == CharacterId.Chica && s == SSpecial1) {
            // no pots loop in the bank: bang single clangs at random; otherwise loop the pots
            var potsLoop = loopPick ?? (loopPick = FnafAudio.Get("pots"));
            // Without a pots loop but with a clang clip, single clangs play every 0.25-0.9 s.
            if (potsLoop == null && FnafAudio.Get("clang") != null) {
                if (Time.time > nextClang) {
                    nextClang = Time.time + Random.Range(0.25f, 0.9f);
                    creatureSFX?.PlayOneShot(FnafAudio.Get("clang"), Plugin.Volume.Value * Random.Range(0.6f, 1f));
                }
            } else { want = potsLoop ?? Sfx.PotsAndPans(); vol *= 0.9f; }
        }
        else if (character == CharacterId.YellowBear && s == SAppear) { want = FnafAudio.Get("whisper") ?? Sfx.Drone(); vol *= 0.7f; }
        else if (character == CharacterId.Foxy && (s == SSpecial1 || s == SSpecial2)) {
            if (FnafAudio.Get("foxysong") != null) { want = FnafAudio.Get("foxysong"); vol *= 0.45f; }
        }
        // The cached pots clip is dropped when nothing should loop or the state changed.
        if (want == null || s != lastLoopState) loopPick = null;

        if (want == null) {
            if (loopSource.isPlaying) loopSource.Stop();
            lastLoopState = s;
            return;
        }
        loopSource.volume = vol;
        // Restarts only when the clip differs or has stopped, so a state change that keeps the
        // same clip does not restart it.
        if (loopSource.clip != want || !loopSource.isPlaying || lastLoopState != s) {
            if (loopSource.clip != want || !loopSource.isPlaying) {
                loopSource.clip = want;
                loopSource.loop = true;
                loopSource.Play();
            }
        }
        lastLoopState = s;
    }

    /// <summary>
    /// Toggles renderers and both colliders only when visibility actually changes.
    /// </summary>
    void ApplyVisibility(bool visible) {
        if (visible == visibleState) return;
        visibleState = visible;
        foreach (var r in rig.visuals) if (r != null) r.enabled = visible;
        if (touchCollider != null) touchCollider.enabled = visible;
        if (scanCollider != null) scanCollider.enabled = visible;
    }

    // ---------- golden phantom: reacts to the local player's stare ----------
    void YellowBearLocal(int s) {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (!Alive(me) || Jumpscare.Active) return;
        if (rig.animator != null && !string.IsNullOrEmpty(rig.animator.devClip)) return;

        // Outside SAppear and SDormant the stare state resets and the ItsMe overlay hides.
        if (s != SAppear && s != SDormant) { stareTime = 0f; lookAwayTime = 0f; ItsMe.Hide(this); return; }

        // Looking at 0.9 m above its feet, width 22 and range 16, builds stare time; past 0.35 s
        // ItsMe shows with strength ramping over 1.5 s, so 1.1 s of staring gives 0.5.
        if (me.HasLineOfSightToPosition(transform.position + Vector3.up * 0.9f, 22f, 16)) {
            stareTime += Time.deltaTime; lookAwayTime = 0f;
            if (stareTime > 0.35f) ItsMe.Show(this, Mathf.Clamp01((stareTime - 0.35f) / 1.5f));
        } else if (stareTime > 0f) {
            lookAwayTime += Time.deltaTime;
            ItsMe.Hide(this);
            // Looking away for over 0.25 s after more than 0.2 s of staring dismisses it once,
            // with fear 0.7.
            if (lookAwayTime > 0.25f && stareTime > 0.2f && !sentDismiss) {
                sentDismiss = true;
                me.JumpToFearLevel(0.7f);
                FazNet.Send(new NetEvent { kind = NetKind.GoldenDismiss, enemy = NetworkObjectId, player = (int)me.playerClientId });
            }
            if (lookAwayTime > 0.25f) stareTime = 0f;
        }
        // Staring at the dormant one for over 1.3 s dismisses it with fear 0.9; staring at an
        // appearance for over 2 s starts a jumpscare on this player.
        if (s == SDormant && stareTime > 1.3f && !sentDismiss) {
            sentDismiss = true;
            ItsMe.Hide(this);
            me.JumpToFearLevel(0.9f);
            FazNet.Send(new NetEvent { kind = NetKind.GoldenDismiss, enemy = NetworkObjectId, player = (int)me.playerClientId });
        } else if (s == SAppear && stareTime > 2f) {
            ItsMe.Hide(this);
            Jumpscare.Begin(this, me);
        }
    }

    // ---------------- local fear: seeing a threat up close ----------------
    void LocalFear(int s) {
        // Every 0.5 s, a chasing character or a sprinting Freddy raises fear to 0.55 when it is
        // within 15 m and its head is in sight.
        fearTick -= Time.deltaTime;
        if (fearTick > 0f) return;
        fearTick = 0.5f;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (!Alive(me)) return;
        bool threatening = s == SChase || (character == CharacterId.Freddy && s == SSpecial2);
        if (threatening && Vector3.Distance(me.transform.position, transform.position) < 15f &&
            me.HasLineOfSightToPosition(HeadPos, 60f, 20))
            me.JumpToFearLevel(0.55f);
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f,
        PlayerControllerB setStunnedByPlayer = null) {
        // Only forwards to the base class.
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
    }

    // Hearing: loud noises near him while he is prowling pull him in
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0,
        int noiseID = 0) {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        // Owner only and only when active: a noise of 0.4 or louder within 25 m sends a roaming
        // Bonnie, Chica or Springtrap to it.
        if (!IsOwner || noiseLoudness < 0.4f || !NightActive) return;
        if (character == CharacterId.Bonnie || character == CharacterId.Chica ||
            character == CharacterId.Springtrap) {
            if (currentBehaviourStateIndex == SRoam &&
                Vector3.Distance(noisePosition, transform.position) < 25f) {
                roamDest = noisePosition; roamToKitchen = false; hasRoamDest = SetDestinationToPosition(noisePosition, true);
            }
        }
    }
}
}
