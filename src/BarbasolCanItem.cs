using System;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace JPOGGenesis;

/// <summary>
/// A scrap can that holds either shaving foam or embryos. The host rolls the contents, and
/// network variables carry whether the can is open and what it was found to hold.
///
/// <para>The cartridge slide is a legacy Animation clip that is sampled by hand each frame, so a
/// late joiner takes the can's state from the variables rather than from a replayed
/// animation.</para>
/// </summary>
public class BarbasolCanItem : GrabbableObject
{
    /// <summary>The legacy Animation that holds the cartridge slide (the BarbasolCan FBX instance).</summary>
    [Header("Model")]
    [Tooltip("The legacy Animation that holds the cartridge slide (the BarbasolCan FBX instance).")]
    public Animation slideAnimation;
    public string slideClip = "CartridgeSlide";

    /// <summary>Shown only in a can that holds embryos. Found by name under the model when left empty.</summary>
    [Tooltip("Shown only in a can that holds embryos. Found by name under the model when left empty.")]
    public GameObject embryoVials;
    public string embryoVialsName = "AmberVials";

    [Header("Effects")]
    public AudioSource canAudio;
    public AudioClip openClip;
    public AudioClip closeClip;

    /// <summary>Played each time an empty can is used, with the foam from the nozzle.</summary>
    [Tooltip("Played each time an empty can is used, with the foam from the nozzle.")]
    public AudioClip fizzClip;

    /// <summary>Played the first time a full can opens: the cold cartridge venting.</summary>
    [Tooltip("Played the first time a full can opens: the cold cartridge venting.")]
    public AudioClip embryoRevealClip;
    public ParticleSystem foamParticles;

    [Header("Contents")]
    [Range(0f, 1f)]
    public float embryoChance = 0.35f;

    /// <summary>A full can's value range, before the round's scrap value multiplier (like the Item's min/max value).</summary>
    [Tooltip("A full can's value range, before the round's scrap value multiplier (like the Item's min/max value).")]
    public int embryoMinValue = 180;
    public int embryoMaxValue = 320;

    private enum Contents : byte
    {
        Unknown = 0,
        Empty = 1,
        Embryos = 2,
    }

    // The roll is seeded from the object's network id and the map seed.
    private const int SeedOffset = 6131;
    /// <summary>
    /// Save data layout: bit 0 rolled, bit 1 embryos, bit 2 revealed, bit 3 open, and the value
    /// from bit 4 up. Example: a rolled, revealed, open full can worth 200 saves 200 &lt;&lt; 4 |
    /// 15 = 3215.
    /// </summary>
    private const int RolledBit = 1;
    private const int EmbryosBit = 2;
    private const int RevealedBit = 4;
    private const int OpenBit = 8;
    private const int ValueShift = 4;

    private readonly NetworkVariable<bool> isOpen = new NetworkVariable<bool>(
        false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<byte> revealedContents = new NetworkVariable<byte>(
        (byte)Contents.Unknown, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private bool rolled;
    private bool hasEmbryos;
    private int embryoValue;

    // What the save data carried, waiting for the network variables to be spawned.
    private bool loadedOpen;
    private bool loadedRevealed;

    private AnimationState slideState;
    private float slideTime;

    /// <summary>
    /// 0.6 s is used when the clip is missing. slideTime still moves, but nothing is sampled.
    /// </summary>
    private float SlideLength => slideState != null ? slideState.length : 0.6f;

    private void Awake()
    {
        if (slideAnimation == null)
        {
            slideAnimation = GetComponentInChildren<Animation>();
        }

        if (slideAnimation != null)
        {
            // Evaluated from our own Update, never by the legacy clock.
            slideAnimation.playAutomatically = false;
            slideState = slideAnimation[slideClip];
            if (slideState == null)
            {
                Plugin.Logger.LogWarning(
                    $"Barbasol can: no '{slideClip}' clip on {slideAnimation.name}.");
            }
        }

        if (embryoVials == null && !string.IsNullOrEmpty(embryoVialsName))
        {
            Transform vials = FindChild(transform, embryoVialsName);
            if (vials != null)
            {
                embryoVials = vials.gameObject;
            }
        }

        // Before spawn the contents read Unknown, so the vials start hidden.
        ShowContents();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // The host restores the state that was loaded from the save data.
        if (IsServer && loadedRevealed)
        {
            revealedContents.Value = hasEmbryos ? (byte)Contents.Embryos : (byte)Contents.Empty;
            // An empty can never stays open, as in ToggleServerRpc, so an open bit saved with an
            // empty can is dropped.
            isOpen.Value = loadedOpen && hasEmbryos;
        }

        isOpen.OnValueChanged += OnStateChanged;
        revealedContents.OnValueChanged += OnStateChanged;

        // Jumps straight to the end pose, so a late joiner or a can loaded open doesn't replay the
        // slide.
        slideTime = isOpen.Value ? SlideLength : 0f;
        SampleSlide();
        ShowContents();
    }

    public override void OnNetworkDespawn()
    {
        isOpen.OnValueChanged -= OnStateChanged;
        revealedContents.OnValueChanged -= OnStateChanged;
        base.OnNetworkDespawn();
    }

    public override void InitializeAfterPositioning()
    {
        base.InitializeAfterPositioning();

        if (IsServer)
        {
            Roll();
        }
    }

    private void Roll()
    {
        // Called from both InitializeAfterPositioning and the first use. A can restored from a
        // save has rolled set, so it keeps its saved contents and value.
        if (rolled)
        {
            return;
        }

        rolled = true;
        // The product wraps on overflow in C#'s default unchecked context. Example: id 3 gives
        // 6131 + 23757 = 29888 before the map seed.
        int seed = SeedOffset + (int)NetworkObjectId * 7919;
        if (StartOfRound.Instance != null)
        {
            seed += StartOfRound.Instance.randomMapSeed;
        }

        var random = new System.Random(seed);
        // NextDouble is below 1, so a chance of 1 always gives embryos and 0 never does.
        hasEmbryos = random.NextDouble() < embryoChance;
        float multiplier = RoundManager.Instance != null ? RoundManager.Instance.scrapValueMultiplier : 1f;
        // Next excludes its upper bound, hence max + 1. Example: 180 to 320 with multiplier 0.4
        // gives 72 to 128. With min above max both ends become min, and the result is never below
        // 1.
        int max = Mathf.Max(embryoMinValue, embryoMaxValue);
        embryoValue = Mathf.Max(1, (int)(random.Next(embryoMinValue, max + 1) * multiplier));
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);

        // Only on press, so the button release doesn't toggle a second time.
        if (buttonDown && playerHeldBy != null)
        {
            ToggleServerRpc();
        }
    }

    /// <summary>
    /// Any client may call this, not only the object's owner.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ToggleServerRpc()
    {
        // -1 tells clients the value is unchanged. Only the first reveal of a full can sends a
        // value, so the scrap value and the level total change once.
        int revealValue = -1;

        if (revealedContents.Value == (byte)Contents.Unknown)
        {
            Roll();
            revealedContents.Value = hasEmbryos ? (byte)Contents.Embryos : (byte)Contents.Empty;
            if (hasEmbryos)
            {
                revealValue = embryoValue;
            }
        }

        // An empty can only sprays and is forced shut. It never toggles open.
        if (revealedContents.Value == (byte)Contents.Empty)
        {
            isOpen.Value = false;
            SprayClientRpc();
            return;
        }

        bool opening = !isOpen.Value;
        isOpen.Value = opening;
        PlayToggleClientRpc(opening, revealValue);
    }

    [ClientRpc]
    private void SprayClientRpc()
    {
        PlayOneShot(fizzClip);
        if (foamParticles != null)
        {
            foamParticles.Play();
        }
    }

    [ClientRpc]
    private void PlayToggleClientRpc(bool opening, int newValue)
    {
        if (newValue >= 0)
        {
            if (RoundManager.Instance != null)
            {
                // Applied before SetScrapValue, while scrapValue still holds the old value, so the
                // total moves by the difference. Example: 40 to 250 adds 210.
                RoundManager.Instance.totalScrapValueInLevel += newValue - scrapValue;
            }
            SetScrapValue(newValue);
        }

        PlayOneShot(opening ? openClip : closeClip);
        if (newValue >= 0)
        {
            PlayOneShot(embryoRevealClip);
        }
    }

    /// <summary>
    /// Plays a clip from the can, passes it on to walkie-talkies and makes it audible to enemies.
    /// </summary>
    private void PlayOneShot(AudioClip clip)
    {
        if (canAudio == null || clip == null)
        {
            return;
        }

        canAudio.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(canAudio, clip);

        if (RoundManager.Instance != null)
        {
            // Range 6 and loudness 0.4. The last argument is whether the can is in the ship room
            // with the hangar doors shut.
            RoundManager.Instance.PlayAudibleNoise(
                canAudio.transform.position, 6f, 0.4f, 0,
                isInShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed);
        }
    }

    private void OnStateChanged<T>(T previous, T current)
    {
        ShowContents();
    }

    public override void Update()
    {
        base.Update();

        // Moves one second of clip time per real second toward either end, so closing mid-slide
        // reverses from the current pose.
        float target = isOpen.Value ? SlideLength : 0f;
        if (!Mathf.Approximately(slideTime, target))
        {
            slideTime = Mathf.MoveTowards(slideTime, target, Time.deltaTime);
            SampleSlide();
        }
    }

    private void SampleSlide()
    {
        if (slideAnimation == null || slideState == null)
        {
            return;
        }

        slideState.enabled = true;
        slideState.weight = 1f;
        // Speed 0 keeps the legacy clock from advancing the state. Sample then applies the pose at
        // slideTime.
        slideState.speed = 0f;
        slideState.time = slideTime;
        slideAnimation.Sample();
    }

    private void ShowContents()
    {
        if (embryoVials != null)
        {
            embryoVials.SetActive(revealedContents.Value == (byte)Contents.Embryos);
        }
    }

    public override int GetItemDataToSave()
    {
        base.GetItemDataToSave();

        int data = 0;
        if (rolled)
        {
            data |= RolledBit;
            if (hasEmbryos)
            {
                data |= EmbryosBit;
            }

            // 2^27 - 1 shifted left by 4 fits in 31 bits, so the saved int never turns negative
            // and the value reads back unchanged.
            data |= Mathf.Clamp(embryoValue, 0, 134217727) << ValueShift;
        }

        if (revealedContents.Value != (byte)Contents.Unknown)
        {
            data |= RevealedBit;
        }

        if (isOpen.Value)
        {
            data |= OpenBit;
        }

        return data;
    }

    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);

        // Only the host restores the contents. Clients get them through the network variables.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        rolled = (saveData & RolledBit) != 0;
        if (!rolled)
        {
            return;
        }

        hasEmbryos = (saveData & EmbryosBit) != 0;
        embryoValue = saveData >> ValueShift;
        loadedRevealed = (saveData & RevealedBit) != 0;
        loadedOpen = (saveData & OpenBit) != 0;
    }

    private static Transform FindChild(Transform parent, string childName)
    {
        // Depth-first, so a match deep under an earlier child wins over a shallower one under a
        // later child.
        foreach (Transform child in parent)
        {
            if (child.name == childName)
            {
                return child;
            }

            Transform match = FindChild(child, childName);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }
}
