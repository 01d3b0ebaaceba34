// Stand-in for the game's player controller GameNetcodeStuff.PlayerControllerB (Assembly-CSharp) and CauseOfDeath:
// the fields the plug-in reads (the ship-room flag kept current), teleporting, crouching, fear, line of sight, damage
// and death with plain bodies.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Damage and death in PlayerControllerB run only on the owning client outside the ship phase, and
/// KillPlayer reports each death to StartOfRound.UpdatePlayerDeaths.
/// </summary>
public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public Camera gameplayCamera;
        public Transform playerEye;
        public CharacterController thisController;
        public int health = 100;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isCrouching;
        public bool criticallyInjured;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool inSpecialInteractAnimation;
        public CauseOfDeath causeOfDeath = CauseOfDeath.Unknown;
        public Vector3 velocityLastFrame;
        public float sinkingValue;
        public bool takingFallDamage;
        private float cameraUp;
        private int interactableObjectsMask = 832;

        // The game keeps the ship-room flag current from where the player stands.
        private void Update()
        {
            Collider room = StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;
            isInHangarShipRoom = room != null && room.bounds.Contains(transform.position);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            if (thisController != null) thisController.enabled = false;
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            if (thisController != null && enableController) thisController.enabled = true;
        }

        public void Crouch(bool crouch)
        {
            // Only sets the flag; the game also plays its crouch animation.
            isCrouching = crouch;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            if (!onlyGoUp || targetFearLevel - sor.fearLevel >= 0.05f)
            {
                sor.fearLevel = targetFearLevel;
                sor.fearLevelIncreasing = true;
            }
        }

        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : playerEye != null ? playerEye : transform;
            float distance = Vector3.Distance(transform.position, pos);
            if (distance >= range) return false;
            if (Vector3.Angle(eye.forward, pos - eye.position) >= width && distance >= proximityAwareness) return false;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomDefaultAndFoliage : 3329;
            return !Physics.Linecast(eye.position, pos, mask, QueryTriggerInteraction.Ignore);
        }

        public bool AllowPlayerDeath()
        {
            return StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            criticallyInjured = health < 10;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            // Only marks the player dead and logs it: spawnBody, deathAnimation, positionOffset
            // and setOverrideDropItems are ignored, where the game spawns a body and drops the
            // player's held items.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            velocityLastFrame = bodyVelocity;
            Debug.Log($"[Player] {playerUsername} died ({causeOfDeath})");
            if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerDeaths();
        }
    }
}
