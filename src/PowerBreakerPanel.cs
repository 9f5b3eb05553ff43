/*
 * Shows the breaker box's switches as lit buttons, one sector per switch by index, and runs a
 * three-stage primer crank. Awake hooks each switch so a flip starts a press dip, then paints each
 * sector. LateUpdate repaints a sector when its switch changes and animates the dips and the
 * crank. SetButtonState pins a sector's look, and FollowCircuitState hands it back to the switch.
 * The crank count is a network variable that only CrankServerRpc raises, after its checks; clients
 * play the crank on an increase and light the primer lamps partway through.
 */
using System;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace JPOGGenesis {
    /// <summary>The breaker panel: a lit button per sector and a primer crank.</summary>
    public sealed class PowerBreakerPanel : NetworkBehaviour {
        public enum ButtonState { Black, Red, WarmWhite }

        [Serializable]
        public sealed class Sector {
            public Renderer button = null!, amberIndicator = null!, greenIndicator = null!;
            public TMP_Text label = null!;
            public bool redUsesAmber;
            /// <summary>
            /// Null means the button follows its switch; a value pins the shown state.
            /// </summary>
            internal ButtonState? displayOverride;
            /// <summary>
            /// The switch state last painted. LateUpdate compares it to the switch to catch
            /// changes.
            /// </summary>
            internal bool? wasOn;
            internal Vector3 restPosition;
            internal UnityEngine.Events.UnityAction<bool> pressListener = null!;
            /// <summary>
            /// Negative infinity means no press dip is running.
            /// </summary>
            internal float pressedAt = float.NegativeInfinity;
        }

        public Sector[] sectors = [];
        public PowerBreakerBox box = null!;
        public Material blackLens = null!, redLens = null!, warmWhiteLens = null!,
            amberPilot = null!, greenPilot = null!, amberPilotOff = null!, greenPilotOff = null!;
        public GameObject model = null!;
        public AnimationClip crankClip = null!;
        public InteractTrigger crankTrigger = null!;
        public Renderer[] primerLamps = [];

        private const byte MaxCranks = 3;
        private const float ButtonStroke = 0.017f;
        private const float ButtonPressTime = 0.21f;
        private static readonly Color32 BlackText = new(0xB2, 0xB4, 0xB1, 255),
            RedText = new(255, 239, 218, 255),
            WarmWhiteText = new(41, 30, 16, 255);

        /// <summary>
        /// Starts from zero: the server writes 0 on spawn, and only the server changes it
        /// afterwards.
        /// </summary>
        private readonly NetworkVariable<byte> cranks = new();
        private byte shownCranks;
        /// <summary>
        /// crankStarted is negative infinity when no crank is animating. nextCrank is the server's
        /// cooldown deadline.
        /// </summary>
        private float crankStarted = float.NegativeInfinity, nextCrank;
        private PowerGrid? grid;

        private void Awake() {
            // Sector i reads box.switches[i], so the box needs at least as many switches as there
            // are sectors.
            for (int index = 0; index < sectors.Length; index++) {
                Sector sector = sectors[index];
                sector.restPosition = sector.button.transform.localPosition;
                // sector is declared inside the loop, so each lambda captures its own sector.
                sector.pressListener = _ => sector.pressedAt = Time.unscaledTime;
                box.switches[index].onTriggerBool.AddListener(sector.pressListener);
                RefreshSector(index);
            }
            ShowCranks(0);
        }

        private void Start() {
            grid = box.grid != null ? box.grid : PowerGrid.Find(box.zone);
        }

        public override void OnNetworkSpawn() {
            base.OnNetworkSpawn();
            crankStarted = float.NegativeInfinity;
            nextCrank = 0;
            if (IsServer)
                cranks.Value = 0;
            cranks.OnValueChanged += OnCranked;
            // Paints the current count on spawn, so clients that join after cranks were made see
            // the right lamps.
            ShowCranks(cranks.Value);
        }

        public override void OnNetworkDespawn() {
            cranks.OnValueChanged -= OnCranked;
            base.OnNetworkDespawn();
        }

        public override void OnDestroy() {
            for (int sector = 0; sector < sectors.Length; sector++) {
                if (sectors[sector].pressListener != null && box != null && box.switches[sector] != null)
                    box.switches[sector].onTriggerBool.RemoveListener(sectors[sector].pressListener);
            }
            base.OnDestroy();
        }

        public void SetButtonText(int index, string text) {
            sectors[index].label.text = text ?? string.Empty;
            // A null or blank text gives the hover tip "Press breaker".
            box.switches[index].GetComponent<InteractTrigger>().hoverTip = string.IsNullOrWhiteSpace(text) ? "Press breaker" : "Press " + text;
        }

        public void SetButtonState(int index, ButtonState state) {
            sectors[index].displayOverride = state;
            RefreshSector(index);
        }

        public void FollowCircuitState(int index) {
            sectors[index].displayOverride = null;
            RefreshSector(index);
        }

        private void RefreshSector(int index) {
            Sector sector = sectors[index];
            bool poweredOn = box.switches[index].boolValue;
            sector.wasOn = poweredOn;
            // Without an override, a switch that is on shows WarmWhite and one that is off shows
            // Black.
            ButtonState state = sector.displayOverride ?? (poweredOn ? ButtonState.WarmWhite : ButtonState.Black);
            // Slot 1 is the lens, so the button needs at least two materials. The edited array is
            // assigned back at the end of the method.
            Material[] materials = sector.button.sharedMaterials;
            switch (state) {
                case ButtonState.Black:
                    materials[1] = blackLens;
                    sector.label.color = BlackText;
                    break;
                case ButtonState.WarmWhite:
                    materials[1] = warmWhiteLens;
                    sector.label.color = WarmWhiteText;
                    break;
                default:
                    materials[1] = redLens;
                    sector.label.color = RedText;
                    break;
            }
            // Amber shows for Black, and for Red when redUsesAmber is set. Green shows otherwise.
            bool useAmber = state == ButtonState.Black || (state == ButtonState.Red && sector.redUsesAmber);
            sector.amberIndicator.sharedMaterial = useAmber ? amberPilot : amberPilotOff;
            sector.greenIndicator.sharedMaterial = useAmber ? greenPilotOff : greenPilot;
            sector.button.sharedMaterials = materials;
        }

        public void RequestCrank(PlayerControllerB player) {
            if (IsSpawned && crankTrigger.interactable)
                CrankServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void CrankServerRpc(ServerRpcParams rpc = default) {
            // Refuses a crank past three, a crank while the grid can't switch, or one before the
            // previous crank's cooldown ends.
            if (cranks.Value >= MaxCranks || grid == null || !grid.CanSwitch || Time.unscaledTime < nextCrank)
                return;
            // Maps the sender's client ID to a seat, to find the player who cranked.
            if (StartOfRound.Instance == null || !StartOfRound.Instance.ClientPlayerList.TryGetValue(rpc.Receive.SenderClientId, out int seat))
                return;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[seat];
            // 25 is the squared distance, so the player must be within 5 units of the crank.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || (player.transform.position - crankTrigger.transform.position).sqrMagnitude > 25f)
                return;
            // Cooldown is the crank clip's length plus 0.05 s.
            nextCrank = Time.unscaledTime + crankClip.length + 0.05f;
            cranks.Value++;
        }

        private void OnCranked(byte previous, byte current) {
            // An increase starts the animation, and LateUpdate lights the lamps partway through. A
            // decrease, such as the reset on spawn, snaps the model to the clip's first frame and
            // repaints the lamps at once.
            if (current > previous) {
                crankStarted = Time.unscaledTime;
            } else {
                crankStarted = float.NegativeInfinity;
                crankClip.SampleAnimation(model, 0f);
                ShowCranks(current);
            }
        }

        private void LateUpdate() {
            float now = Time.unscaledTime;
            for (int index = 0; index < sectors.Length; index++) {
                Sector sector = sectors[index];
                if (sector.wasOn != box.switches[index].boolValue)
                    RefreshSector(index);
                float pressed = now - sector.pressedAt;
                if (pressed < ButtonPressTime) {
                    // A half sine: the dip reaches the full 0.017 at 0.105 s and is back to zero
                    // at 0.21 s.
                    float dip = ButtonStroke * Mathf.Sin(Mathf.PI * pressed / ButtonPressTime);
                    sector.button.transform.localPosition = sector.restPosition + Vector3.forward * dip;
                } else if (!float.IsNegativeInfinity(sector.pressedAt)) {
                    sector.button.transform.localPosition = sector.restPosition;
                    sector.pressedAt = float.NegativeInfinity;
                }
            }
            float elapsed = now - crankStarted;
            if (!float.IsNegativeInfinity(crankStarted)) {
                crankClip.SampleAnimation(model, Mathf.Min(elapsed, crankClip.length));
                // Lamps catch up 20/42 of the way into the clip; for a 2.1 s clip, that is at 1.0
                // s.
                if (elapsed >= crankClip.length * 20f / 42f && shownCranks != cranks.Value)
                    ShowCranks(cranks.Value);
                if (elapsed >= crankClip.length)
                    crankStarted = float.NegativeInfinity;
            }
            // The crank can't be used while its animation plays, even after the server has
            // accepted the crank.
            crankTrigger.interactable = IsSpawned && grid != null && grid.CanSwitch && cranks.Value < MaxCranks && float.IsNegativeInfinity(crankStarted);
            crankTrigger.disabledHoverTip = cranks.Value >= MaxCranks ? "Primer charged" : "Cannot crank";
        }

        private void ShowCranks(byte count) {
            shownCranks = count;
            for (int index = 0; index < primerLamps.Length; index++)
                primerLamps[index].sharedMaterial = index < count ? (index == 2 ? greenPilot : amberPilot) : blackLens;
        }
    }
}
