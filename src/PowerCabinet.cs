/*
 * Runs a breaker cabinet: one button per sector and a hand crank that primes the park's main grid.
 * A button press asks that sector's grid to flip its switch, and LateUpdate redraws every sector's
 * lens, pilot lamps, label colour, hover text and button travel from the grids' state each frame.
 * The crank goes through a server RPC that raises a networked stroke count; once the count reaches
 * strokesNeeded, the server asks the main grid for power halfway through the crank animation. The
 * grid's power and lock callbacks push the count back to full or zero, and the primer lamps follow
 * that count on every client.
 */
using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace JPOGGenesis;

public class PowerCabinet : NetworkBehaviour
{
    /// <summary>
    /// The public fields are set up in the inspector; the internal ones remember what was last
    /// drawn, so changes can be detected frame to frame.
    /// </summary>
    [Serializable]
    public class Sector
    {
        [Tooltip("The section this button switches: a grid that follows the park's grid.")]
        public PowerGrid grid;
        public InteractTrigger trigger;
        public Renderer button;
        public Renderer amberLamp;
        public Renderer greenLamp;
        public TMP_Text label;

        /// <summary>
        /// Captured in Awake, so the press animation always returns the button to where it was
        /// placed.
        /// </summary>
        internal Vector3 restPosition;
        internal bool shownSwitch;
        /// <summary>
        /// Negative infinity means no press animation is running.
        /// </summary>
        internal float pressedAt = float.NegativeInfinity;
        /// <summary>
        /// -1 means nothing has been drawn yet, so the first frame draws the look without playing a
        /// click.
        /// </summary>
        internal int shown = -1;
    }

    private enum Look
    {
        Off,
        Waiting,
        Powered
    }

    public Sector[] sectors = new Sector[0];
    [Tooltip("One per stroke: amber, amber, then green on the last.")]
    public Renderer[] primerLamps = new Renderer[0];
    /// <summary>
    /// Stored in a byte network variable, so values above 255 would not fit.
    /// </summary>
    public int strokesNeeded = 3;

    [Tooltip("The park's main grid, which the primer powers up.")]
    public PowerGrid grid;

    [Header("Materials")]
    [Tooltip("The lens is this material slot of the button renderer.")]
    public int lensSlot = 1;
    public Material blackLens;
    public Material redLens;
    public Material warmWhiteLens;
    public Material amberPilot;
    public Material amberPilotOff;
    public Material greenPilot;
    public Material greenPilotOff;

    [Header("Primer")]
    public InteractTrigger crankTrigger;
    [Tooltip("The object the crank animation is sampled on (the model root that holds Primer_Lever).")]
    public GameObject model;
    public AnimationClip crankAnimation;

    [Header("Audio")]
    public AudioSource audioSource;
    [Tooltip("Played when the park's power comes on.")]
    public AudioClip powerOnClip;
    public AudioClip[] buttonClips = new AudioClip[0];
    public AudioClip[] crankClips = new AudioClip[0];
    [Tooltip("Plays while the park has power.")]
    public AudioSource hum;

    [Header("Text")]
    public string lockedTip = "No power";

    private const int SeedOffset = 4747;
    private const float ButtonStroke = 0.017f;
    private const float ButtonPressTime = 0.21f;

    /// <summary>
    /// Only the server writes this, which is Netcode's default write permission; clients react
    /// through OnStroked.
    /// </summary>
    private readonly NetworkVariable<byte> strokes = new(0, NetworkVariableReadPermission.Everyone);
    private PowerGrid listening;
    private float crankStarted = float.NegativeInfinity;
    /// <summary>
    /// -1 forces the lamps to be drawn on the first UpdatePrimer.
    /// </summary>
    private int shownStrokes = -1;

    /// <summary>
    /// Falls back to 0.7 s without a clip, which also sets the stroke throttle and the power-up
    /// delay.
    /// </summary>
    private float CrankLength => crankAnimation != null ? crankAnimation.length : 0.7f;

    /// <summary>
    /// Without a grid the cabinet never counts as locked.
    /// </summary>
    private bool Locked => listening != null && listening.Locked;

    private void Awake()
    {
        for (var i = 0; i < sectors.Length; i++)
        {
            var sector = sectors[i];
            if (sector.button != null)
                sector.restPosition = sector.button.transform.localPosition;
            // The for loop's i is one variable shared across iterations, so each listener captures
            // its own copy instead.
            var index = i;
            sector.trigger?.onInteract.AddListener(_ => Press(index));
        }
        crankTrigger?.onInteract.AddListener(_ => Crank());

        // Only the server picks starting switches; clients get grid state over the network.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            PickStartingSwitches();
    }

    private void PickStartingSwitches()
    {
        // Every sector's grid starts switched on; below, some are turned off when the config asks
        // for sections to start off and the park is not set to start powered.
        var grids = sectors.Select(s => s.grid).ToArray();
        foreach (var g in grids)
        {
            if (g != null)
                g.initialSwitch = true;
        }

        if (!GenesisConfig.SectionsStartOff.Value || GenesisConfig.StartPowered.Value || grids.Length == 0)
            return;

        // Offset from the round's map seed, so the same seed switches off the same sectors.
        var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + SeedOffset : SeedOffset;
        var random = new System.Random(seed);
        // Next(2, 4) yields 2 or 3, clamped to the grid count: with one grid, one is switched off.
        var count = Math.Clamp(random.Next(2, 4), 1, grids.Length);
        // Shuffles the indices by random keys and takes the first count; a null grid picked here
        // still uses up a slot.
        foreach (var i in Enumerable.Range(0, grids.Length).OrderBy(_ => random.Next()).Take(count))
        {
            if (grids[i] != null)
                grids[i].initialSwitch = false;
        }
    }

    private void Start()
    {
        listening = grid != null ? grid : PowerGrid.Find(null);
        if (listening == null)
        {
            Plugin.Logger.LogWarning($"Breaker cabinet '{name}' found no power grid in the scene.");
            return;
        }
        listening.Listen(OnPower, OnLocked);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        strokes.OnValueChanged += OnStroked;
        // Starts the count full when the grid is already powered, so the primer lamps show a
        // finished prime.
        if (IsServer && listening != null && listening.IsSpawned)
            strokes.Value = listening.Powered ? (byte)strokesNeeded : (byte)0;
    }

    public override void OnNetworkDespawn()
    {
        strokes.OnValueChanged -= OnStroked;
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        if (listening != null)
            listening.Unlisten(OnPower, OnLocked);
        base.OnDestroy();
    }

    private void OnPower(bool powered, bool instant)
    {
        if (IsServer && IsSpawned)
        {
            // Powering up only raises the count, and power loss resets it to zero.
            var wanted = powered ? (byte)strokesNeeded : (byte)0;
            if (!powered || strokes.Value < wanted)
                strokes.Value = wanted;
        }

        if (hum != null)
        {
            if (powered && !hum.isPlaying)
                hum.Play();
            else if (!powered)
                hum.Stop();
        }

        // Instant changes stay silent; the power-on sound also goes out over walkie-talkies.
        if (powered && !instant)
            PlayOneShot(powerOnClip, walkie: true);
    }

    private void OnLocked(bool locked)
    {
        if (locked && IsServer && IsSpawned && strokes.Value != 0)
            strokes.Value = 0;
    }

    /// <summary>
    /// Runs on the interacting client; the grid's RequestSwitch gets the opposite of the current
    /// switch state.
    /// </summary>
    private void Press(int index)
    {
        var sector = sectors[index];
        var g = sector.grid;
        if (!IsSpawned || Locked || g == null)
            return;
        g.RequestSwitch(!g.SwitchedOn);
    }

    private void UpdateSector(Sector sector, float now)
    {
        var g = sector.grid;
        // A grid that exists but is not spawned yet is left untouched; a missing grid draws as
        // Off.
        if (g != null && !g.IsSpawned)
            return;

        var on = g != null && g.SwitchedOn;
        var powered = on && g.Powered;
        // Switched on with power is Powered, switched on without power is Waiting, and switched
        // off is Off.
        var look = !on ? Look.Off : powered ? Look.Powered : Look.Waiting;

        // Any observed switch change starts the press animation and click, including one made by
        // another player.
        if (sector.shown >= 0 && on != sector.shownSwitch)
        {
            sector.pressedAt = now;
            PlayOneShot(Pick(buttonClips), walkie: false);
        }
        if ((int)look != sector.shown)
        {
            sector.shown = (int)look;
            Show(sector, look);
        }
        sector.shownSwitch = on;

        if (sector.trigger != null)
        {
            var name = sector.label != null && !string.IsNullOrWhiteSpace(sector.label.text)
                ? sector.label.text.Trim()
                : "breaker";
            sector.trigger.hoverTip = (on ? "Switch off " : "Switch on ") + name + " : [LMB]";
            // The trigger's disabledHoverTip shows lockedTip whenever the button cannot be used.
            sector.trigger.interactable = IsSpawned && !Locked && g != null;
            sector.trigger.disabledHoverTip = lockedTip;
        }

        if (sector.button != null && !float.IsNegativeInfinity(sector.pressedAt))
        {
            var t = now - sector.pressedAt;
            if (t < ButtonPressTime)
            {
                // A half sine over the press time: depth is 0 at t = 0, peaks at 0.017 at t =
                // 0.105 s, and is back to 0 at 0.21 s.
                var depth = ButtonStroke * Mathf.Sin(Mathf.PI * t / ButtonPressTime);
                sector.button.transform.localPosition = sector.restPosition + Vector3.forward * depth;
            }
            else
            {
                sector.button.transform.localPosition = sector.restPosition;
                sector.pressedAt = float.NegativeInfinity;
            }
        }
    }

    private static readonly Color32 OffText = new(178, 180, 177, 255);
    private static readonly Color32 WaitingText = new(255, 239, 218, 255);
    private static readonly Color32 PoweredText = new(41, 30, 16, 255);

    private void Show(Sector sector, Look look)
    {
        if (sector.button != null)
        {
            // Unity returns a copy of the array, so it must be assigned back for the lens change
            // to apply.
            var materials = sector.button.sharedMaterials;
            if (lensSlot >= 0 && lensSlot < materials.Length)
            {
                var lens = look == Look.Powered ? warmWhiteLens : look == Look.Waiting ? redLens : blackLens;
                // A missing lens material leaves the slot as it was.
                if (lens != null)
                {
                    materials[lensSlot] = lens;
                    sector.button.sharedMaterials = materials;
                }
            }
        }
        SetMaterial(sector.amberLamp, look == Look.Waiting ? amberPilot : amberPilotOff);
        SetMaterial(sector.greenLamp, look == Look.Powered ? greenPilot : greenPilotOff);
        if (sector.label != null)
            sector.label.color = look == Look.Powered ? PoweredText : look == Look.Waiting ? WaitingText : OffText;
    }

    private void Crank()
    {
        // Any client can crank, because the RPC does not require ownership.
        if (IsSpawned)
            CrankServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void CrankServerRpc()
    {
        // Rejects strokes while powered, locked, already full, or before the previous stroke's
        // animation has finished.
        if (listening == null || listening.Powered || Locked || strokes.Value >= strokesNeeded || Time.time < nextStroke)
            return;

        // With the 0.7 s default, the next stroke is accepted 0.75 s later.
        nextStroke = Time.time + CrankLength + 0.05f;
        strokes.Value++;
        if (strokes.Value >= strokesNeeded)
            StartCoroutine(PowerUpAfterStroke());
    }
    /// <summary>
    /// Only used on the server; it starts at zero, so the first stroke is never throttled.
    /// </summary>
    private float nextStroke;

    private IEnumerator PowerUpAfterStroke()
    {
        yield return new WaitForSeconds(CrankLength * 0.5f);
        // Checked again after the wait, since power, lock or count may have changed during it.
        if (listening != null && !listening.Powered && !Locked && strokes.Value >= strokesNeeded)
            listening.RequestSetPowered(true);
    }

    private void OnStroked(byte previous, byte current)
    {
        // A single-step rise is a crank stroke; it animates the lever, and UpdatePrimer lights the
        // lamp at half the animation.
        if (current > previous && current - previous == 1)
        {
            crankStarted = Time.time;
            PlayOneShot(Pick(crankClips), walkie: false);
            return;
        }

        // Any other change, such as 3 to 0 on power loss, snaps the lever to rest and shows the
        // count at once.
        crankStarted = float.NegativeInfinity;
        SampleCrank(0f);
        ShowStrokes(current);
    }

    private void UpdatePrimer(float now)
    {
        if (!float.IsNegativeInfinity(crankStarted))
        {
            var t = now - crankStarted;
            SampleCrank(Mathf.Min(t, CrankLength));
            // The new lamp lights halfway through the stroke, when the lever reaches it.
            if (t >= CrankLength * 0.5f && shownStrokes != strokes.Value)
                ShowStrokes(strokes.Value);
            if (t >= CrankLength)
                crankStarted = float.NegativeInfinity;
        }
        else if (shownStrokes != strokes.Value)
        {
            ShowStrokes(strokes.Value);
        }

        if (crankTrigger != null)
        {
            var powered = listening != null && listening.Powered;
            // Also blocked while a stroke animation plays, so strokes cannot overlap.
            crankTrigger.interactable = IsSpawned && listening != null && !powered
                && !Locked && strokes.Value < strokesNeeded && float.IsNegativeInfinity(crankStarted);
            crankTrigger.disabledHoverTip = Locked ? lockedTip : powered ? "Power is on" : "";
        }
    }

    private void SampleCrank(float time)
    {
        if (model != null && crankAnimation != null)
            crankAnimation.SampleAnimation(model, time);
    }

    private void ShowStrokes(int count)
    {
        shownStrokes = count;
        for (var i = 0; i < primerLamps.Length; i++)
        {
            var green = i == primerLamps.Length - 1;
            // Lamps below the count are lit, and the last lamp lights green; with three lamps and
            // a count of 2, that gives amber, amber, black.
            SetMaterial(primerLamps[i], i < count ? (green ? greenPilot : amberPilot) : blackLens);
        }
    }

    private void LateUpdate()
    {
        // Everything visual is derived from grid and stroke state here on every client, instead of
        // being pushed by events.
        var now = Time.time;
        foreach (var sector in sectors)
            UpdateSector(sector, now);
        UpdatePrimer(now);
    }

    private static void SetMaterial(Renderer renderer, Material material)
    {
        // Skips a missing material and does not reassign a material that is already set.
        if (renderer != null && material != null && renderer.sharedMaterial != material)
            renderer.sharedMaterial = material;
    }

    private static AudioClip Pick(AudioClip[] clips)
    {
        if (clips.Length == 0)
            return null;
        // The integer Range excludes its maximum, so any index from 0 to Length - 1 can be picked.
        return clips[UnityEngine.Random.Range(0, clips.Length)];
    }

    private void PlayOneShot(AudioClip clip, bool walkie)
    {
        if (audioSource != null && clip != null)
        {
            audioSource.PlayOneShot(clip);
            if (walkie)
                WalkieTalkie.TransmitOneShotAudio(audioSource, clip);
        }
    }
}
