// Stand-in for the host game's player (GameNetcodeStuff.PlayerControllerB): the fields the
// plug-in reads, damage that kills at 0 health with a cause of death, and the push that fades out.
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : Unity.Netcode.NetworkBehaviour
    {
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool inSpecialInteractAnimation;
        public bool isFallingFromJump;
        public bool isFallingNoJump;
        public float fallValue;
        public Camera gameplayCamera;
        public CauseOfDeath causeOfDeath;

        /// <summary>A push that fades out over the next moments; the game moves the player by it.</summary>
        public Vector3 externalForceAutoFade;

        /// <summary>The trigger whose animation (a ladder climb, say) the player is in.</summary>
        public InteractTrigger currentTriggerInAnimationWith;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0)
            {
                KillPlayer(force, causeOfDeath);
            }
        }

        private void KillPlayer(Vector3 bodyVelocity, CauseOfDeath causeOfDeath)
        {
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            if (currentTriggerInAnimationWith != null)
            {
                currentTriggerInAnimationWith.CancelAnimationExternally();
            }
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.allPlayersDead = System.Array.TrueForAll(
                    StartOfRound.Instance.allPlayerScripts, p => p == null || !p.isPlayerControlled);
            }
        }

        private void Update()
        {
            // The push fades out over about a second.
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * Time.deltaTime);
        }
    }
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
}
