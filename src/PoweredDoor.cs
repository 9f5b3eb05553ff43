/*
 * Opens and closes a door's animator as its power grid reports changes, with sounds and an enemy
 * NavMeshLink. OnPower turns each report into a target state, and SetOpen sets the animator bool,
 * jumps straight to the end state on instant changes, and plays open or close sounds on the
 * others. Update enables the link only while the door is fully open and plays the slam once a
 * non-instant close reaches the closed state. Start finds the grid by reference or by zone.
 */
using Unity.AI.Navigation;
using UnityEngine;

namespace JPOGGenesis;

public class PoweredDoor : MonoBehaviour
{
    public enum PowerLossBehaviour
    {
        UseConfig,
        Close,
        StayOpen
    }

    [Tooltip("Leave empty to use the grid named by Zone, or else the first grid in the scene.")]
    public PowerGrid grid;
    public string zone = "";
    public bool openWhenPowered = true;

    [Tooltip("UseConfig follows Doors/CloseOnPowerLoss in the BepInEx config.")]
    public PowerLossBehaviour whenPowerLost = PowerLossBehaviour.UseConfig;

    [Header("Animator")]
    public Animator animator;
    public string openBool = "isOpen";
    public string openState = "Open";
    public string closedState = "Closed";

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip openClip;
    public AudioClip closeClip;
    [Tooltip("Played with the open or close sound, one picked at random. Leave empty for none.")]
    public AudioClip[] moveClips = new AudioClip[0];
    [Tooltip("Played when the door finishes closing (the Safari gates' JPOG slam). Leave empty for none.")]
    public AudioClip closedClip;

    private PowerGrid listening;
    private bool isOpen;
    /// <summary>
    /// Set by a non-instant close, and cleared once the animator settles in the closed state.
    /// </summary>
    private bool slamPending;

    [Header("Enemies")]
    [Tooltip("A NavMeshLink through the doorway, on only while the door is fully open. The Safari gates "
        + "and the bunker are baked into the NavMesh closed, so this is how enemies get through them "
        + "(JPOG > Genesis > Fences > Let enemies through open gates and doors). Leave empty for doors "
        + "without one.")]
    public NavMeshLink enemyLink;

    public bool IsOpen => isOpen;

    /// <summary>
    /// Without an animator, the door counts as fully open or closed as soon as isOpen changes.
    /// </summary>
    public bool FullyOpen => isOpen &&
        (animator == null || (!animator.IsInTransition(0) && animator.GetCurrentAnimatorStateInfo(0).IsName(openState)));

    public bool FullyClosed => !isOpen &&
        (animator == null || (!animator.IsInTransition(0) && animator.GetCurrentAnimatorStateInfo(0).IsName(closedState)));

    private void Awake()
    {
        // Off until Update sees the door fully open.
        if (enemyLink != null)
            enemyLink.enabled = false;
    }

    private void Update()
    {
        if (enemyLink != null)
        {
            var open = FullyOpen;
            if (enemyLink.enabled != open)
                enemyLink.enabled = open;
        }

        if (slamPending && FullyClosed)
        {
            slamPending = false;
            if (audioSource != null && closedClip != null)
            {
                audioSource.PlayOneShot(closedClip);
                WalkieTalkie.TransmitOneShotAudio(audioSource, closedClip);
            }
        }
    }

    private void Start()
    {
        listening = grid != null ? grid : PowerGrid.Find(zone);
        if (listening == null)
        {
            Plugin.Logger.LogWarning($"Powered door '{name}' found no power grid in the scene.");
            return;
        }
        listening.Listen(OnPower);
    }

    private void OnDestroy()
    {
        if (listening != null)
            listening.Unlisten(OnPower);
    }

    private void OnPower(bool powered, bool instant)
    {
        var open = isOpen;
        if (powered && openWhenPowered)
            open = true;
        else if (!powered && instant)
            open = openWhenPowered && !ClosesOnPowerLoss() && listening != null && listening.EverPowered;
        else if (!powered && ClosesOnPowerLoss())
            open = false;

        SetOpen(open, instant);
    }

    private bool ClosesOnPowerLoss()
    {
        switch (whenPowerLost)
        {
            case PowerLossBehaviour.Close:
                return true;
            case PowerLossBehaviour.StayOpen:
                return false;
            default:
                // UseConfig takes the grid's DoorsCloseOnPowerLoss setting.
                return listening != null && listening.DoorsCloseOnPowerLoss;
        }
    }

    private void SetOpen(bool open, bool instant)
    {
        var changed = open != isOpen;
        isOpen = open;
        // Only a real change resets the slam, so repeated reports do not cancel a pending one.
        if (changed)
            slamPending = !open && !instant;

        if (animator != null)
        {
            animator.SetBool(openBool, open);
            if (instant)
                animator.Play(open ? openState : closedState, 0, 0f);
        }

        if (changed && !instant && audioSource != null)
        {
            var clip = open ? openClip : closeClip;
            if (clip != null)
            {
                audioSource.PlayOneShot(clip);
                WalkieTalkie.TransmitOneShotAudio(audioSource, clip);
            }
            // The move sound is not sent over walkie-talkies.
            var move = moveClips.Length == 0 ? null : moveClips[UnityEngine.Random.Range(0, moveClips.Length)];
            if (move != null)
                audioSource.PlayOneShot(move);
        }
    }
}
