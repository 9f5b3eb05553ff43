// Stand-in for the Unity engine's audio: an AudioSource plays its clip on the frame clock (a clip
// that doesn't loop stops at its end, Pause keeps the place and Stop goes back to the start) and
// keeps a record of the one-shots it was asked to play, which is what a listener would hear.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private int samples;
    private int frequency;

    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, frequency = frequency };
}

public sealed class AudioSource : Behaviour
{
    private readonly List<(AudioClip Clip, float Volume)> oneShots = new();

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float time { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float maxDistance { get; set; } = 500f;
    public bool isPlaying { get; private set; }

    /// <summary>Every one-shot this source played, with its volume scale, oldest first.</summary>
    public IReadOnlyList<(AudioClip Clip, float Volume)> OneShots => oneShots;

    public void Play() => isPlaying = clip != null;

    public void Stop()
    {
        isPlaying = false;
        time = 0f;
    }

    public void Pause() => isPlaying = false;

    public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
    {
        if (clip != null)
        {
            oneShots.Add((clip, volumeScale));
        }
    }

    internal override void EngineTick()
    {
        if (!isPlaying || clip == null)
        {
            return;
        }
        time += Time.deltaTime * Mathf.Abs(pitch);
        if (time >= clip.length)
        {
            if (loop && clip.length > 0f)
            {
                time %= clip.length;
            }
            else
            {
                Stop();
            }
        }
    }
}
