/*
 * Tests AmbientSound and WaterSound in a shared scene. Ambient and Water each build a new, fully
 * set-up sound object per call, so one test can hold several. Each test then moves the player or
 * an enemy, changes the TimeOfDay time or weather, and advances time with Run or Frame.Step. It
 * then checks the volumes, play state, one-shot records and positions of the AudioSources. Playing
 * reports which clips the voice pool is sounding.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

/// <summary>Ambient sounds and water.</summary>
public class SoundTests : SceneTest
{
    /// <summary>
    /// Builds a frog loop with a 10 s clip at volume 0.8 and a 40 m maxDistance. It is active from
    /// `from` to `until` in normalized time of day, and callers pass windows such as 0.65 to 0.1
    /// that wrap past midnight.
    /// </summary>
    private AmbientSound Ambient(float from, float until, AmbientSound.RainFilter rain = AmbientSound.RainFilter.Any)
    {
        var ambient = Build("Frogs");
        var source = ambient.AddComponent<AudioSource>();
        (source.clip, source.volume, source.maxDistance) = (Clip("frogs", 10f), 0.8f, 40f);
        var sound = ambient.AddComponent<AmbientSound>();
        (sound.activeFrom, sound.activeUntil, sound.rain) = (from, until, rain);
        return Wake(sound);
    }

    [Fact]
    public void AnAmbientLoop_FadesByTimeOfDayRainAndDistance_AndResumesWhereItPaused()
    {
        // Time 0.8 lies inside the wrapped 0.65 to 0.1 window, so the loop is at its full 0.8 at
        // once. A 0.2 to 0.5 window gives 0 at the same time.
        TimeOfDay.Instance.normalizedTimeOfDay = 0.8f;
        var frogs = Ambient(0.65f, 0.1f);
        var source = frogs.GetComponent<AudioSource>();
        Assert.Equal(0.8f, source.volume);
        Assert.True(source.isPlaying);
        Assert.Equal(0f, Ambient(0.2f, 0.5f).GetComponent<AudioSource>().volume);

        TimeOfDay.Instance.normalizedTimeOfDay = 0.3f;
        Run(3f);
        // At 0.3 the loop is out of its window, and after 3 s it is at half volume, 0.4. This fits
        // a fade of about 6 s, which the further 3.1 s completes before the source stops.
        Assert.Equal(0.4f, source.volume, 1);
        Run(3.1f);
        Assert.Equal(0f, source.volume);
        Assert.False(source.isPlaying);
        // The time at the pause is kept so the check below can show that re-entering the window at
        // 0.05 resumes from there, not from the clip start.
        var pausedAt = source.time;
        Assert.True(pausedAt > 0f);
        TimeOfDay.Instance.normalizedTimeOfDay = 0.05f;
        Frame.Step();
        Assert.True(source.isPlaying);
        Assert.True(source.time >= pausedAt);

        Run(6f);
        // At z = 51, and again 100 m below, the player is past the 40 m maxDistance, so the volume
        // falls to zero.
        Player.transform.position = new Vector3(0f, 0f, 51f);
        Run(6.5f);
        Assert.Equal(0f, source.volume);
        Player.transform.position = new Vector3(0f, -100f, 0f);
        Run(6.5f);
        Assert.Equal(0f, source.volume);

        Player.transform.position = Vector3.zero;
        // Flooded weather counts as rain, so an OnlyInRain loop plays at 0.8 and a NotInRain loop
        // stays silent.
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Flooded;
        Assert.Equal(0.8f, Ambient(0f, 1f, AmbientSound.RainFilter.OnlyInRain).GetComponent<AudioSource>().volume);
        Assert.Equal(0f, Ambient(0f, 1f, AmbientSound.RainFilter.NotInRain).GetComponent<AudioSource>().volume);
    }

    [Fact]
    public void AmbientOneShots_ComeAtRandomIntervalsAtTheCurrentLevel()
    {
        var birds = Build("Birds");
        birds.AddComponent<AudioSource>();
        var sound = birds.AddComponent<AmbientSound>();
        sound.oneShots = new[] { Clip("chirp"), Clip("tweet") };
        sound.oneShotInterval = new Vector2(1f, 2f);
        Wake(sound);
        Run(20.5f);
        var source = birds.GetComponent<AudioSource>();
        // With gaps of 1 to 2 s, 20.5 s allows about 10 shots at the slowest rate and about 20 at
        // the fastest. The upper bound of 21 leaves room for one more.
        Assert.InRange(source.OneShots.Count, 10, 21);
        // Each shot carries the source's level, which is 1 here since the volume was never set,
        // and the source itself never loops.
        Assert.All(source.OneShots, shot => Assert.Equal(1f, shot.Volume));
        Assert.False(source.isPlaying);
    }

    /// <summary>A 10 by 10 m pool from x = -5 to 5 and z = 0 to 10, its surface at y = 0.</summary>
    private WaterSound Water()
    {
        var water = Build("Pool").AddComponent<WaterSound>();
        // One triple {z, -5, 4} for each row z = 0 to 9, thirty ints in all, in the layout
        // WaterSound reads from runs.
        water.runs = Enumerable.Range(0, 10).SelectMany(z => new[] { z, -5, 4 }).ToArray();
        water.shore = Part<AudioSource>("Shore", water);
        (water.shore.clip, water.shore.maxDistance) = (Clip("lapping", 8f), 30f);
        water.voice = Part<AudioSource>("Voice", water);
        water.voice.maxDistance = 50f;
        // The voice pool is filled out to three sources, named Voice, Voice 2 and Voice 3 as the
        // second water test checks.
        water.voices = 3;
        (water.smallSplashes, water.bigSplashes) = (new[] { Clip("splash") }, new[] { Clip("big splash") });
        (water.wading, water.headUnder, water.headUp) = (new[] { Clip("wade", 0.4f) }, new[] { Clip("under") }, new[] { Clip("up") });
        return Wake(water);
    }

    /// <summary>
    /// The shore source is left out so that asserts see only clips started on the voice pool.
    /// </summary>
    private static string[] Playing(WaterSound water) =>
        water.GetComponentsInChildren<AudioSource>().Where(s => s != water.shore && s.isPlaying).Select(s => s.clip.name).ToArray();

    [Fact]
    public void TheShoreSound_FollowsTheNearestWater_AndPausesOutOfRange()
    {
        var water = Water();
        // At x = -20 the pool's west edge at x = -5 is 15 m away, within the shore's 30 m range.
        // The shore moves to the nearest edge point, (-5, 0, 5), at surface height and plays.
        Player.transform.position = new Vector3(-20f, -1.6f, 5f);
        Run(0.2f);
        Assert.True(water.shore.isPlaying);
        Near(new Vector3(-5f, 0f, 5f), water.shore.transform.position);
        Player.transform.position = new Vector3(-20f, -1.6f, -5f);
        Run(0.15f);
        // After the move to z = -5 the shore slides rather than jumps. 0.15 s later it is between
        // z = 0.1 and 4.9, and a second after that it rests at the corner (-5, 0, 0).
        Assert.True(water.shore.transform.position.z > 0.1f && water.shore.transform.position.z < 4.9f);
        Run(1f);
        Near(new Vector3(-5f, 0f, 0f), water.shore.transform.position);
        // At x = -40 the edge is 35 m away, past 30 m, so the shore pauses.
        Player.transform.position = new Vector3(-40f, -1.6f, 5f);
        Run(0.2f);
        Assert.False(water.shore.isPlaying);
    }

    [Fact]
    public void MoversSplashWadeAndDuck_OnAPoolOfVoicesThatReusesTheOldest()
    {
        var water = Water();
        Assert.Equal(new[] { "Voice", "Voice 2", "Voice 3" }, water.GetComponentsInChildren<AudioSource>().Where(s => s != water.shore).Select(s => s.name));
        // Crossing the west edge from x = -5.5 to -4.5 at the surface plays one small splash.
        Player.transform.position = new Vector3(-5.5f, 0f, 5f);
        Run(0.2f);
        Player.transform.position = new Vector3(-4.5f, 0f, 5f);
        Run(0.1f);
        Assert.Equal(new[] { "splash" }, Playing(water));
        // Ten 0.3 m steps, each in 0.1 s, move at 3 m/s through the water. The expected wade
        // volume is 0.6 × Lerp(0.5, 1, 0.5) = 0.6 × 0.75 = 0.45.
        for (var step = 0; step < 10; step++)
        {
            Player.transform.position += new Vector3(0.3f, 0f, 0f);
            Run(0.1f);
        }
        var wade = water.GetComponentsInChildren<AudioSource>().First(s => s.clip?.name == "wade");
        Assert.Equal(0.6f * Mathf.Lerp(0.5f, 1f, 0.5f), wade.volume, 2);

        // Dropping to y = -2 plays the under clip, and rising back to y = 0 plays the up clip.
        Player.transform.position = new Vector3(0f, -2f, 5f);
        Run(0.1f);
        Assert.Contains("under", Playing(water));
        Player.transform.position = new Vector3(0f, 0f, 5f);
        Run(0.1f);
        Assert.Contains("up", Playing(water));

        // A Medium enemy crossing the south edge from z = -1 to 0.5 gets the big splash.
        var dog = Enemy<TestEnemy>("Dog", new Vector3(3f, 0f, -1f));
        dog.enemyType.EnemySize = EnemySize.Medium;
        Wake(dog);
        Run(0.2f);
        dog.transform.position = new Vector3(3f, 0f, 0.5f);
        Run(0.1f);
        Assert.Contains("big splash", Playing(water));

        // Falling fast into the water makes no splash, and someone carried in at speed neither.
        Player.isFallingNoJump = true;
        Player.fallValue = -10f;
        Player.transform.position = new Vector3(0f, 0.5f, 0.2f);
        Run(0.1f);
        Player.transform.position = new Vector3(0f, 0f, 1f);
        Run(0.1f);
        Assert.DoesNotContain("splash", Playing(water));
        Run(1f);
        // The move from (0, 0, -3) to (-2, 0, 2) is about 5.4 m in one 0.1 s step, with falling
        // cleared first.
        Player.transform.position = new Vector3(0f, 0f, -3f);
        Player.isFallingNoJump = false;
        Run(0.1f);
        Player.transform.position = new Vector3(-2f, 0f, 2f);
        Run(0.1f);
        Assert.DoesNotContain("splash", Playing(water));
    }
}
