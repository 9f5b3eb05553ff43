using UnityEngine;

namespace JPOGGenesis;

/// <summary>
/// Fades its AudioSource between full and no volume by time of day, rain and the listener's
/// distance. The volume set on the AudioSource at wake counts as full volume.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class AmbientSound : MonoBehaviour
{
    [Tooltip("Random one-shots from this list instead of the AudioSource's looping clip. Leave empty for a loop.")]
    public AudioClip[] oneShots = [];

    [Tooltip("Seconds between two one-shots, picked at random in this range.")]
    public Vector2 oneShotInterval = new(8f, 25f);

    public enum RainFilter
    {
        /// <summary>Whatever the weather.</summary>
        Any,
        /// <summary>Only if it isn't raining.</summary>
        NotInRain,
        /// <summary>Only when it's raining.</summary>
        OnlyInRain,
    }

    [Header("Time of day")]
    [Tooltip("When it plays, as a fraction of the day (0: the morning landing, 1: midnight). 0 to 1: all day. "
        + "Night sounds (frogs, crickets) start around 0.65, when the sun goes down.")]
    [Range(0, 1)]
    public float activeFrom = 0f;

    [Range(0, 1)]
    public float activeUntil = 1f;

    [Header("Weather")]
    [Tooltip("Rain means the Rainy, Stormy and Flooded weathers.")]
    public RainFilter rain = RainFilter.Any;

    [Tooltip("Seconds to fade in or out.")]
    public float fadeSeconds = 6f;

    private const float SleepCheck = 0.5f;

    private AudioSource audioSource;
    private float fullVolume;
    private float level;
    private bool inReach = true;
    private float nextOneShot;
    private float nextSleepCheck;

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        // Read only once. Apply always writes fullVolume * level, so any later change to
        // audioSource.volume is overwritten.
        fullVolume = audioSource.volume;
        audioSource.playOnAwake = false;
        audioSource.Stop();

        // Without one-shots the clip loops, starting at a random point.
        if (oneShots.Length == 0 && audioSource.clip != null)
        {
            audioSource.loop = true;
            audioSource.time = Random.Range(0f, audioSource.clip.length);
        }

        // The first one-shot can come early: with 8 to 25, it falls 2 to 25 seconds after wake.
        nextOneShot = Time.time + Random.Range(oneShotInterval.x * 0.25f, oneShotInterval.y);

        // Start at full or no volume rather than fading in.
        inReach = InReach();
        level = inReach && Active() ? 1f : 0f;
        Apply();
    }

    private void Update()
    {
        if (Time.time >= nextSleepCheck)
        {
            // Distance is only checked every half second. Fading and the time checks still run
            // every frame.
            nextSleepCheck = Time.time + SleepCheck;
            inReach = InReach();
        }

        var target = inReach && Active() ? 1f : 0f;
        if (!Mathf.Approximately(level, target))
        {
            // The level moves 1/fadeSeconds per second. With 6, a full fade takes 6 seconds. Zero
            // or less jumps straight to the target.
            level = Mathf.MoveTowards(level, target, fadeSeconds > 0f ? Time.deltaTime / fadeSeconds : 1f);
            Apply();
        }

        if (oneShots.Length > 0 && level > 0f && Time.time >= nextOneShot)
        {
            // Max keeps the range valid when y is below x. Then every interval is x.
            nextOneShot = Time.time + Random.Range(oneShotInterval.x, Mathf.Max(oneShotInterval.x, oneShotInterval.y));
            var clip = oneShots[Random.Range(0, oneShots.Length)];
            if (clip != null)
            {
                audioSource.pitch = Random.Range(0.92f, 1.08f);
                audioSource.PlayOneShot(clip, level);
            }
        }
    }

    private void Apply()
    {
        audioSource.volume = fullVolume * level;

        // Only a looping clip is played and paused here; one-shots are played on their own.
        if (oneShots.Length > 0 || audioSource.clip == null)
            return;

        // Pause rather than Stop, so a loop resumes where it left off.
        if (level > 0f && !audioSource.isPlaying) audioSource.Play();
        else if (level <= 0f && audioSource.isPlaying) audioSource.Pause();
    }

    /// <summary>Whether the listener is within earshot; below a height of -80 it never is.</summary>
    private bool InReach()
    {
        var round = StartOfRound.Instance;
        // With no round or listener yet, the sound counts as in reach.
        if (round == null || round.audioListener == null) return true;

        var heard = round.audioListener.transform.position;
        if (heard.y < -80f) return false;
        // This is a 10 unit margin past maxDistance: with maxDistance 40, it is heard up to 50.
        // Comparing squared lengths avoids a square root.
        var reach = audioSource.maxDistance + 10f;
        return (heard - transform.position).sqrMagnitude <= reach * reach;
    }

    private bool Active()
    {
        // Without TimeOfDay, the weather is None, which is none of the rain weathers, so it
        // counts as dry.
        var weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        var raining = weather == LevelWeatherType.Rainy
            || weather == LevelWeatherType.Stormy
            || weather == LevelWeatherType.Flooded;
        // NotInRain passes only when dry, OnlyInRain only when raining.
        if (rain != RainFilter.Any && (rain == RainFilter.OnlyInRain) != raining) return false;

        if (activeFrom <= 0f && activeUntil >= 1f) return true;

        // A range whose start lies after its end wraps around.
        var now = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
        // Both ends are inclusive. From 0.65 until 0.1 plays at 0.8 and at 0.05, but not at 0.3.
        return activeFrom <= activeUntil ? (now >= activeFrom && now <= activeUntil) : (now >= activeFrom || now <= activeUntil);
    }
}
