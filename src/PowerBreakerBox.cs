/*
 * Keeps a set of breaker switches and a PowerGrid in step, in both directions. Awake subscribes to
 * switch flips. Start finds the grid and registers OnPower and OnLocked with it, and OnDestroy
 * removes both. On the server, a flip compares "every switch on" with the grid's state and asks
 * the grid to change when they differ. The grid's callbacks then move the switches, hum and sound
 * to match. The first callback sets the opening layout instead.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace JPOGGenesis {
    /// <summary>
    /// The breaker box: its switches turn the park's power on and off, and it follows the
    /// power's state with its switches, hum and sound.
    /// </summary>
    public class PowerBreakerBox : MonoBehaviour {
        [Tooltip("Leave empty to use the grid named by Zone, or else the park's main grid.")]
        public PowerGrid grid = null!;
        public string zone = "";

        [Header("Audio")]
        [Tooltip("Plays while the park has power (the vanilla breaker box hum).")]
        public AudioSource? hum;
        public AudioSource? audioSource;

        [Tooltip("Played when the power comes on or goes (the vanilla breaker box sound).")]
        public AudioClip? powerClip;

        [Tooltip("The switches (vanilla AnimatedObjectTriggers): a switch is on while its bool is true.")]
        public AnimatedObjectTrigger[] switches = [];

        [Tooltip("Hover text on the switches after a permanent apparatus cut.")]
        public string lockedTip = "No power";

        /// <summary>
        /// Added to the map seed, so one map seed always draws the same switches off.
        /// </summary>
        private const int SeedOffset = 4747;

        private InteractTrigger[] triggers = [];
        private PowerGrid? listening;
        /// <summary>
        /// The first OnPower call counts as the spawn and picks the opening switch layout.
        /// </summary>
        private bool initialised;

        /// <summary>
        /// Null entries count as on, and an empty array gives true.
        /// </summary>
        private bool AllOn => switches.All(s => s == null || s.boolValue);

        private void Awake() {
            foreach (AnimatedObjectTrigger breakerSwitch in switches) {
                if (breakerSwitch == null)
                    continue;

                // The box places the switches itself in OnPower, instead of letting each trigger
                // set its own starting state.
                breakerSwitch.setInitialState = false;
                breakerSwitch.onTriggerBool.AddListener(OnSwitchFlipped);
            }
            // Collected once for OnLocked. Switches without an InteractTrigger are skipped.
            triggers = [.. switches.Where(s => s != null).Select(s => s.GetComponent<InteractTrigger>()).Where(t => t != null)];
        }

        private void Start() {
            // An assigned grid wins; otherwise the zone name is used for the lookup.
            listening = grid != null ? grid : PowerGrid.Find(zone);
            if (listening == null) {
                Plugin.Logger.LogWarning($"Breaker box '{name}' found no power grid in the scene.");
                return;
            }

            listening.Listen(OnPower, OnLocked);
        }

        private void OnDestroy() {
            foreach (AnimatedObjectTrigger breakerSwitch in switches) {
                if (breakerSwitch != null)
                    breakerSwitch.onTriggerBool.RemoveListener(OnSwitchFlipped);
            }
            if (listening != null)
                listening.Unlisten(OnPower, OnLocked);
        }

        /// <summary>
        /// Only the server acts, and only when the grid allows switching. For example, with three
        /// switches and one down, all is false; if the grid is powered, the server requests power
        /// off.
        /// </summary>
        private void OnSwitchFlipped(bool _) {
            if (listening == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                return;

            bool all = AllOn;
            if (all != listening.Powered && listening.CanSwitch)
                listening.RequestSetPowered(all);
        }

        /// <summary>
        /// The instant flag suppresses the one-shot sound; the switches and hum still follow.
        /// </summary>
        private void OnPower(bool powered, bool instant) {
            if (!initialised) {
                initialised = true;
                if (powered)
                    SetAll(true);
                else
                    TurnSomeOff();
            } else if (!powered && AllOn && switches.Length > 0 && switches[0] != null) {
                Set(switches[0], false);
            } else if (powered && !AllOn) {
                SetAll(true);
            }
            if (hum != null) {
                // The hum starts only if it isn't already playing, so repeated powered callbacks
                // don't restart it.
                if (powered && !hum.isPlaying)
                    hum.Play();
                else if (!powered)
                    hum.Stop();
            }
            if (!instant && audioSource != null && powerClip != null) {
                audioSource.PlayOneShot(powerClip);
                WalkieTalkie.TransmitOneShotAudio(audioSource, powerClip); // so walkie-talkies carry it too
            }
        }

        private void OnLocked(bool locked) {
            foreach (InteractTrigger trigger in triggers) {
                // Locking disables every switch and shows lockedTip on hover.
                trigger.interactable = !locked;
                trigger.disabledHoverTip = lockedTip;
            }
        }

        /// <summary>
        /// The first spawn: the park opens with two or three switches off, picked at random
        /// from the map seed.
        /// </summary>
        private void TurnSomeOff() {
            int count = switches.Length;
            if (count == 0)
                return;

            // Without a StartOfRound, the seed is just the offset.
            int seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + SeedOffset;
            System.Random draw = new(seed);

            // Next(2, 4) gives 2 or 3, capped at the switch count, so a single switch gets 1 off.
            // For example, with count 5, off 2 and order [3, 0, 4, 1, 2], switches 3 and 0 sit at
            // positions 0 and 1 (below 2) and go off; the rest stay on.
            int off = Mathf.Clamp(draw.Next(2, 4), 1, count);
            List<int> order = [.. Enumerable.Range(0, count).OrderBy(_ => draw.Next())];
            for (int i = 0; i < count; i++) {
                if (switches[i] != null)
                    Set(switches[i], order.IndexOf(i) >= off);
            }
        }

        private void SetAll(bool on) {
            foreach (AnimatedObjectTrigger breakerSwitch in switches) {
                if (breakerSwitch != null)
                    Set(breakerSwitch, on);
            }
        }

        private static void Set(AnimatedObjectTrigger breakerSwitch, bool on) {
            breakerSwitch.boolValue = on;
            if (breakerSwitch.triggerAnimator != null)
                breakerSwitch.triggerAnimator.SetBool(breakerSwitch.animationString, on);
        }
    }
}
