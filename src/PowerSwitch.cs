/*
 * Resolves a power grid once at start, then turns a player's pull into a request to that grid
 * according to its mode. The lever never moves or sounds on the pull itself: the animator pose and
 * pull sound follow the grid's power events, so every lever listening to the same grid moves when
 * any one is used. The interact trigger's usability tracks CanSwitch, refreshed on lock changes
 * and every frame.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace JPOGGenesis
{
    /// <summary>
    /// A power lever: pull it to flip the grid named by its Zone (or the first grid in the
    /// scene). While the grid is locked, or a sub-circuit's grid has no power, it can't be used.
    /// </summary>
    public class PowerSwitch : MonoBehaviour
    {
        public enum SwitchMode
        {
            Toggle,
            TurnOn,
            TurnOff,
        }

        [Tooltip("Leave empty to use the grid named by Zone, or else the first grid in the scene.")]
        public PowerGrid grid;
        public string zone = "";
        public SwitchMode mode;

        [Header("Lever")]
        public Animator leverAnimator;
        public string leverBool = "leverUp";
        public InteractTrigger trigger;

        [Tooltip("Hover text while the lever can't be used (the apparatus has cut the power, or a sub-circuit's grid is off).")]
        public string lockedTip = "No power";

        [Header("Audio")]
        public AudioSource audioSource;
        public AudioClip[] pullClips = new AudioClip[0];

        PowerGrid listening;

        void Start()
        {
            // An assigned grid wins; otherwise Find tries the zone name, then the park's main
            // grid, then the first grid.
            listening = grid != null ? grid : PowerGrid.Find(zone);
            if (listening == null)
            {
                Plugin.Logger.LogWarning($"Power lever '{name}' found no power grid in the scene.");
                return;
            }
            // When the grid is already spawned, Listen calls both listeners at once with instant
            // true, so the lever takes its pose silently.
            listening.Listen(OnPower, OnLocked);
        }

        void OnDestroy()
        {
            if (listening != null)
            {
                listening.Unlisten(OnPower, OnLocked);
            }
        }

        public void Pull(PlayerControllerB player)
        {
            // The server checks again and drops locked, unchanged or unfed requests, so this only
            // avoids needless RPCs.
            if (listening == null || !listening.CanSwitch)
            {
                return;
            }
            switch (mode)
            {
                case SwitchMode.Toggle:
                    // Toggle inverts the power as this client last saw it, so two quick pulls from
                    // different players can both ask for the same state.
                    listening.RequestToggle();
                    break;
                case SwitchMode.TurnOn:
                    listening.RequestSetPowered(true);
                    break;
                case SwitchMode.TurnOff:
                    listening.RequestSetPowered(false);
                    break;
            }
        }

        void OnPower(bool powered, bool instant)
        {
            if (leverAnimator != null && !string.IsNullOrEmpty(leverBool))
            {
                leverAnimator.SetBool(leverBool, powered);
            }
            if (!instant && audioSource != null && pullClips.Length > 0)
            {
                // The integer Random.Range excludes its upper bound, giving an index from 0 to
                // Length minus 1.
                var clip = pullClips[Random.Range(0, pullClips.Length)];
                if (clip != null)
                {
                    audioSource.PlayOneShot(clip);
                    WalkieTalkie.TransmitOneShotAudio(audioSource, clip);
                }
            }
        }

        void OnLocked(bool locked)
        {
            UpdateTrigger();
        }

        void Update()
        {
            // The sub-circuit check runs on its own with no lever event, so keep following it.
            UpdateTrigger();
        }

        void UpdateTrigger()
        {
            if (trigger == null || listening == null)
            {
                return;
            }
            var usable = listening.CanSwitch;
            // Writes only on a change, so the per-frame call costs a comparison.
            if (trigger.interactable != usable)
            {
                trigger.interactable = usable;
                trigger.disabledHoverTip = lockedTip;
            }
        }
    }
}
