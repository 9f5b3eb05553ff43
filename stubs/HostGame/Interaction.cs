// Stand-in for the host game's interactive parts: InteractTrigger (what a player uses, ladders
// among them), AnimatedObjectTrigger (a switch that flips a bool), GrabbableObject (an item with
// its scrap value, use and save data), the walkie-talkie's relay of sounds, and the terminal's
// pages.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class BooleanEvent : UnityEvent<bool>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Use : [E]";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public InteractEvent onInteract = new();

    [Header("Ladder")]
    public bool isLadder;
    public bool usingLadder;
    public Transform ladderPlayerPositionNode;
    public Transform ladderHorizontalPosition;
    public Transform bottomOfLadderPosition;
    public Transform topOfLadderPosition;

    private PlayerControllerB playerInAnimation;

    /// <summary>A player uses the trigger: a ladder starts their climb, anything else raises onInteract.</summary>
    public void Interact(Transform playerTransform)
    {
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if (!interactable || player == null || player.isPlayerDead)
        {
            return;
        }
        if (isLadder)
        {
            usingLadder = true;
            playerInAnimation = player;
            player.currentTriggerInAnimationWith = this;
            player.inSpecialInteractAnimation = true;
            player.transform.position = bottomOfLadderPosition != null ? bottomOfLadderPosition.position : player.transform.position;
        }
        onInteract.Invoke(player);
    }

    /// <summary>Stops the animation the player is in with this trigger, a climb included.</summary>
    public void CancelAnimationExternally()
    {
        usingLadder = false;
        if (playerInAnimation != null)
        {
            playerInAnimation.inSpecialInteractAnimation = false;
            playerInAnimation.currentTriggerInAnimationWith = null;
            playerInAnimation = null;
        }
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public string animationString = "";
    public bool boolValue;
    public bool setInitialState = true;
    public BooleanEvent onTriggerBool = new();

    private void Start()
    {
        if (setInitialState && triggerAnimator != null)
        {
            triggerAnimator.SetBool(animationString, boolValue);
        }
    }

    /// <summary>A player's use: the bool flips, the animator follows and onTriggerBool is raised.</summary>
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        if (triggerAnimator != null)
        {
            triggerAnimator.SetBool(animationString, boolValue);
        }
        onTriggerBool.Invoke(boolValue);
    }
}

public abstract class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public int scrapValue;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    /// <summary>The holder uses the item.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (playerHeldBy != null)
        {
            ItemActivate(true, buttonDown);
        }
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    /// <summary>Called once the item has been placed where it spawned.</summary>
    public virtual void InitializeAfterPositioning()
    {
    }

    public virtual void Update()
    {
    }

    /// <summary>What the save file keeps for this item besides its value.</summary>
    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData)
    {
    }
}

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
    public AudioSource thisAudio;

    /// <summary>Plays a sound again on every walkie-talkie that is on, as the game's radio does.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null)
        {
            return;
        }
        foreach (var walkie in FindObjectsOfType<WalkieTalkie>())
        {
            if (walkie.isBeingUsed && walkie.thisAudio != null && walkie.thisAudio != audioSource)
            {
                walkie.thisAudio.PlayOneShot(clip, vol);
            }
        }
    }
}

public class TerminalNode : ScriptableObject
{
    public VideoClip displayVideo;
    public int creatureFileID = -1;
    public string creatureName = "";
}

public class Terminal : NetworkBehaviour
{
    public TerminalNode currentNode;
    public VideoClip playingVideo;

    /// <summary>Shows a page, and plays its video when it has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        playingVideo = node.displayVideo;
    }
}
