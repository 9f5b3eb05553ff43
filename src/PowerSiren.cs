using System.Collections;
using UnityEngine;

namespace JPOGGenesis
{
    /// <summary>
    /// Sounds a siren when its grid's power comes back on, repeating while the fences arm, and
    /// an optional spoken announcement the first time the park's power comes on. By default it
    /// listens to the park's main grid.
    /// </summary>
    public class PowerSiren : MonoBehaviour
    {
        [Tooltip("Leave empty to use the grid named by Zone, or else the park's main grid.")]
        public PowerGrid grid;
        public string zone = "";

        [Header("Audio")]
        public AudioSource audioSource;
        public AudioClip sirenClip;
        [Tooltip("Spoken once per round, the first time the power comes on. Leave empty for none.")]
        public AudioClip announcementClip;
        [Tooltip("Seconds of silence between two sounds of the siren.")]
        public float gap = 1f;
        [Tooltip("The most times it sounds for one power-up.")]
        public int maxRepeats = 5;

        PowerGrid listening;
        PowerGrid park;
        Coroutine sounding;
        Coroutine announcing;
        bool announced;

        void Start()
        {
            // The grid is resolved once, at Start.
            listening = grid != null ? grid : PowerGrid.Find(zone);
            if (listening == null)
            {
                Plugin.Logger.LogWarning($"Power siren '{name}' found no power grid in the scene.");
                return;
            }
            listening.Listen(OnPower);
            // The announcement follows the top grid that this one sits in.
            park = listening;
            // The cap stops after eight steps when parent zones form a loop. A siren on a main
            // grid ends with park equal to listening, which then holds both listeners.
            for (var up = 0; up < 8 && park.Parent != null; up++)
            {
                park = park.Parent;
            }
            park.Listen(OnParkPower);
        }

        void OnDestroy()
        {
            if (listening != null)
            {
                listening.Unlisten(OnPower);
            }
            if (park != null)
            {
                park.Unlisten(OnParkPower);
            }
        }

        void OnParkPower(bool powered, bool instant)
        {
            // Power lost during the delay cancels the announcement. Since announced is only set
            // when it plays, the next power-up tries again.
            if (!powered)
            {
                if (announcing != null)
                {
                    StopCoroutine(announcing);
                    announcing = null;
                }
                return;
            }
            // Instant calls carry the state at spawn or subscription, not a change, so a player
            // joining a powered park hears nothing.
            if (!instant && !announced && announcing == null
                && audioSource != null && announcementClip != null
                && GenesisConfig.PowerUpAnnouncement.Value)
            {
                announcing = StartCoroutine(Announce());
            }
        }

        IEnumerator Announce()
        {
            // Let the scene turn the lights and the doors on first.
            yield return new WaitForSeconds(0.25f);
            // Wait for the first sound of the siren when it plays.
            if (listening != null && listening.Powered && GenesisConfig.PowerUpSiren.Value && sirenClip != null)
            {
                yield return new WaitForSeconds(sirenClip.length + gap);
            }
            announced = true;
            announcing = null;
            Play(announcementClip);
        }

        void OnPower(bool powered, bool instant)
        {
            // Each change restarts the siren from its first sound, and power going off stops
            // further repeats.
            if (sounding != null)
            {
                StopCoroutine(sounding);
                sounding = null;
            }

            if (powered && !instant && audioSource != null && GenesisConfig.PowerUpSiren.Value && sirenClip != null)
            {
                sounding = StartCoroutine(Sound());
            }
        }

        IEnumerator Sound()
        {
            // It sounds at least once even when maxRepeats is 0 or less. Example: a 2 s clip, gap
            // 1 and 10 s of arming give sounds at 0, 3, 6 and 9. At 12 Arming is false, so it
            // stops after four sounds.
            for (var played = 0; played < Mathf.Max(1, maxRepeats); played++)
            {
                yield return Play(sirenClip);
                // While an announcement is still pending, the second sound waits out its length.
                if (played == 0 && announcing != null && announcementClip != null)
                {
                    yield return new WaitForSeconds(announcementClip.length + gap);
                }
                // Stop early when the power goes off again or the fences are live.
                if (listening == null || !listening.Arming)
                {
                    break;
                }
            }
            sounding = null;
        }

        /// <summary>Plays a one-shot and returns how long it takes before the next one can follow.</summary>
        WaitForSeconds Play(AudioClip clip)
        {
            audioSource.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(audioSource, clip);
            return new WaitForSeconds(clip.length + gap);
        }
    }
}
