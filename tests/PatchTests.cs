/*
 * Exercises the Harmony patches made for the Genesis moon. These cover enemy rarities by config
 * mode, weather drawn from per-weather weights, the livestock bestiary video fallback, silenced
 * Puma tree logs, and tree perches moved beside palm trunks. Each fact builds its own enemy types,
 * levels or terminal nodes and registers them with LethalContent where needed. It then calls the
 * patched vanilla method and inspects the outcome. The constructor clears both registries so
 * registrations never carry over between facts.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Xunit;

namespace JPOGGenesis.Tests;

public class PatchTests : SceneTest
{
    public PatchTests()
    {
        LethalContent.Enemies.Clear();
        LethalContent.Moons.Clear();
    }

    private static EnemyType Type(string name, GameObject prefab = null)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        type.MaxCount = 5;
        // Each type gets a prefab. The goat's prefab carries LivestockAI so the patches can tell
        // livestock apart.
        type.enemyPrefab = prefab ?? Build(name + " prefab");
        return type;
    }

    private static SpawnableEnemyWithRarity Entry(EnemyType type, int rarity) => new(type, rarity);

    /// <summary>
    /// Single throws unless the type appears exactly once, so each lookup also checks that no
    /// duplicate entry was added.
    /// </summary>
    private static int Rarity(System.Collections.Generic.List<SpawnableEnemyWithRarity> list, EnemyType type) =>
        list.Single(entry => entry.enemyType == type).rarity;

    [Fact]
    public void GenesisEnemies_SetTheDinosaursByMode_AndEachPredictionStartsFromTheLevelsOwnRarities()
    {
        var dog = Type("MouthDog");
        var goatPrefab = Build("Goat prefab");
        goatPrefab.AddComponent<LivestockAI>();
        var goat = Type("Goat", goatPrefab);
        var bug = Type("Manticoil");
        var (rex, raptor, stego) = (Type("T-rex"), Type("Raptor"), Type("Stegosaurus"));
        LethalContent.Enemies.Register(NamespacedKey.From("jpog_trex", "trex"), new DawnEnemyInfo { EnemyType = rex, Outside = new() });
        LethalContent.Enemies.Register(NamespacedKey.From("other_mod", "raptor"), new DawnEnemyInfo { EnemyType = raptor, Outside = new() });
        LethalContent.Enemies.Register(NamespacedKey.From("jpog_stego", "stegosaurus"), new DawnEnemyInfo { EnemyType = stego, Daytime = new() });
        Genesis.OutsideEnemies.AddRange(new[] { Entry(dog, 30), Entry(goat, 10), Entry(raptor, 5) });
        Genesis.DaytimeEnemies.Add(Entry(bug, 50));
        // A live MouthDog in the scene is counted during prediction: dog.numberSpawned becomes 1,
        // while the never-spawned rex stays at 0.
        var live = Wake(Enemy<TestEnemy>("MouthDog", Vector3.zero));
        live.enemyType = dog;
        Frame.Step();

        GenesisConfig.OutsideEnemies.Value = OutsideEnemyMode.Dinosaurs;
        RoundManager.Instance.PredictAllOutsideEnemies();
        // In Dinosaurs mode the dog drops to 0 and the livestock goat keeps 10. The raptor takes
        // weight 80 and the T-rex is appended at 40. On the daytime list the bug drops to 0 and
        // the stegosaurus is appended at 60.
        Assert.Equal(new[] { 0, 10, 80, 40 }, Genesis.OutsideEnemies.Select(e => e.rarity));
        Assert.Equal(new[] { 0, 60 }, Genesis.DaytimeEnemies.Select(e => e.rarity));
        Assert.Equal(1, dog.numberSpawned);
        Assert.Equal(0, rex.numberSpawned);
        Assert.False(rex.hasSpawnedAtLeastOne);

        GenesisConfig.OutsideEnemies.Value = OutsideEnemyMode.Both;
        GenesisConfig.RaptorEnabled.Value = false;
        GenesisConfig.TrexWeight.Value = 15;
        // Running prediction twice shows each run starts from the level's own rarities rather than
        // stacking. Both mode keeps 30 and 10, the disabled raptor reads 0 and the T-rex takes the
        // new weight of 15.
        RoundManager.Instance.PredictAllOutsideEnemies();
        RoundManager.Instance.PredictAllOutsideEnemies();
        Assert.Equal(new[] { 30, 10, 0, 15 }, Genesis.OutsideEnemies.Select(e => e.rarity));
        Assert.Equal(new[] { 50, 60 }, Genesis.DaytimeEnemies.Select(e => e.rarity));

        GenesisConfig.OutsideEnemies.Value = OutsideEnemyMode.Vanilla;
        RoundManager.Instance.PredictAllOutsideEnemies();
        // Vanilla restores the level's own 30, 10 and 5 and sets the appended dinosaur to 0 rather
        // than removing it, so the list keeps four entries.
        Assert.Equal(new[] { 30, 10, 5, 0 }, Genesis.OutsideEnemies.Select(e => e.rarity));
        Assert.Equal(new[] { 50, 0 }, Genesis.DaytimeEnemies.Select(e => e.rarity));

        // Another moon is left alone.
        GenesisConfig.OutsideEnemies.Value = OutsideEnemyMode.Dinosaurs;
        // Under another scene name Genesis is out of scope. The dog keeps 30 despite Dinosaurs
        // mode, and its spawn flag is set.
        Genesis.sceneName = "Level1Experimentation";
        RoundManager.Instance.PredictAllOutsideEnemies();
        Assert.Equal(30, Rarity(Genesis.OutsideEnemies, dog));
        Assert.True(dog.hasSpawnedAtLeastOne);
    }

    [Fact]
    public void GenesisEnemies_WithoutAnyDinosaur_WarnOnceAndKeepTheVanillaEnemies()
    {
        var dog = Type("MouthDog");
        Genesis.OutsideEnemies.Add(Entry(dog, 30));
        GenesisConfig.OutsideEnemies.Value = OutsideEnemyMode.Dinosaurs;
        RoundManager.Instance.PredictAllOutsideEnemies();
        // Two predictions but one warning. With no dinosaur registered the dog keeps 30, and no
        // spawn is counted for it.
        RoundManager.Instance.PredictAllOutsideEnemies();
        Assert.Equal(30, Rarity(Genesis.OutsideEnemies, dog));
        Assert.True(dog.hasSpawnedAtLeastOne == false && dog.numberSpawned == 0);
        Assert.Single(Logs, log => log.Level == LogLevel.Warning && log.Text.Contains("none of the JPOG dinosaur mods"));
    }

    private SelectableLevel Moon(string scene, int id, params LevelWeatherType[] weathers)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        (level.sceneName, level.levelID) = (scene, id);
        // Each listed weather becomes a RandomWeatherWithVariables with default variables.
        level.randomWeathers = weathers.Select(w => new RandomWeatherWithVariables { weatherType = w }).ToArray();
        return level;
    }

    [Fact]
    public void GenesisWeather_IsDrawnFromTheWeightsOfTheWeathersTheLevelLists_TheSameForTheSameSeed()
    {
        Genesis.randomWeathers = new[] { LevelWeatherType.Rainy, LevelWeatherType.Foggy }
            .Select(w => new RandomWeatherWithVariables { weatherType = w }).ToArray();
        var fixedMoon = Moon("JPOGGenesisScene", 9, LevelWeatherType.Rainy);
        (fixedMoon.overrideWeather, fixedMoon.overrideWeatherType) = (true, LevelWeatherType.Eclipsed);
        Start.levels = new[] { Genesis, fixedMoon };
        var days = Enumerable.Range(0, 400).Select(seed =>
        {
            Start.randomMapSeed = seed;
            Start.SetPlanetsWeather();
            return Genesis.currentWeather;
        }).ToList();
        // Across 400 seeds only None, Rainy and Foggy ever come up, so weathers Genesis does not
        // list are never drawn. At default weights of Clear 5, Rainy 30 and Foggy 8, Rainy's share
        // is 30/43, about 279 draws, inside the 260–340 range.
        Assert.Equal(new[] { LevelWeatherType.None, LevelWeatherType.Rainy, LevelWeatherType.Foggy }.ToHashSet(), days.ToHashSet());
        Assert.InRange(days.Count(w => w == LevelWeatherType.Rainy), 260, 340);
        Assert.Equal(LevelWeatherType.Eclipsed, fixedMoon.currentWeather);
        Start.randomMapSeed = 17;
        Start.SetPlanetsWeather();
        // Seed 17 reproduces the pick stored for day 17, so the draw depends only on the seed.
        Assert.Equal(days[17], Genesis.currentWeather);

        GenesisConfig.WeightRainy.Value = 0f;
        GenesisConfig.WeightFoggy.Value = 0f;
        GenesisConfig.WeightClear.Value = 0f;
        Start.SetPlanetsWeather();
        // With Rainy, Foggy and Clear all weighted 0, the pick falls back to None.
        Assert.Equal(LevelWeatherType.None, Genesis.currentWeather);

        // With another player connected, the host's pick goes to everyone through the moon.
        GenesisConfig.WeightRainy.Value = 1f;
        LethalContent.Moons.Register(NamespacedKey.From("jpog", "genesis"), new DawnMoonInfo { Level = Genesis });
        Start.SetPlanetsWeather();
        // Alone, TimeOfDay's current weather stays None. Once client 1 connects it becomes Rainy,
        // the only weather left with a weight.
        Assert.Equal(LevelWeatherType.None, TimeOfDay.Instance.currentLevelWeather);
        NetworkManager.Singleton.ConnectClient(1);
        Start.SetPlanetsWeather();
        Assert.Equal(LevelWeatherType.Rainy, TimeOfDay.Instance.currentLevelWeather);
    }

    [Fact]
    public void GenesisWeather_IsNotPatchedWhenWeatherRegistryIsInstalled()
    {
        // Adding the weather plugin's GUID to PluginInfos makes Patch install nothing and log why.
        // The finally block removes the entry so later facts run without it.
        Chainloader.PluginInfos["mrov.WeatherRegistry"] = new BepInEx.PluginInfo();
        try
        {
            var harmony = new Harmony("JPOGGenesis.Tests.Weather");
            GenesisWeather.Patch(harmony);
            Assert.Empty(harmony.GetPatchedMethods());
            Assert.Contains(Logs, log => log.Text.Contains("WeatherRegistry is installed"));
        }
        finally
        {
            Chainloader.PluginInfos.Remove("mrov.WeatherRegistry");
        }
    }

    [Fact]
    public void BestiaryVideos_GiveTheLivestockVideoToNodesWithoutOne()
    {
        var prefab = Build("Goat prefab");
        var video = new VideoClip();
        prefab.AddComponent<LivestockAI>().bestiaryVideo = video;
        var registered = ScriptableObject.CreateInstance<TerminalNode>();
        LethalContent.Enemies.Register(NamespacedKey.From("jpog", "goat"), new DawnEnemyInfo { EnemyType = Type("Goat", prefab), BestiaryNode = registered });
        var byName = ScriptableObject.CreateInstance<TerminalNode>();
        (byName.creatureFileID, byName.creatureName) = (4, "Goat");
        // NotACreature has a creature name but no file id, and it keeps a null video.
        var notACreature = ScriptableObject.CreateInstance<TerminalNode>();
        notACreature.creatureName = "Goat";
        var own = ScriptableObject.CreateInstance<TerminalNode>();
        (own.creatureFileID, own.creatureName, own.displayVideo) = (5, "Goat", new VideoClip());
        var ownVideo = own.displayVideo;
        var terminal = Wake(Build("Terminal", networked: true).AddComponent<Terminal>());

        // The registered node and the node found by name both take the livestock video. A node
        // that already has a video keeps it and plays it.
        foreach (var node in new[] { registered, byName, notACreature, own })
        {
            terminal.LoadNewNode(node);
        }
        Assert.Same(video, registered.displayVideo);
        Assert.Same(video, byName.displayVideo);
        Assert.Same(ownVideo, terminal.playingVideo);
        Assert.Null(notACreature.displayVideo);
        Assert.Same(ownVideo, own.displayVideo);
    }

    private static string Console(Action action)
    {
        // Out is swapped for a StringWriter and restored in finally even if the action throws.
        // Everything written in between is returned.
        var before = System.Console.Out;
        var captured = new StringWriter();
        System.Console.SetOut(captured);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(before);
        }
        return captured.ToString();
    }

    [Fact]
    public void TreeLogs_AreSilentOnGenesisOnly_AndAMissingCallIsReported()
    {
        // Under the level the scene starts with, one Puma line is left. After switching to a fresh
        // level, other lines such as the spawn message appear.
        var onGenesis = Console(() => { Wake(Enemy<PumaAI>("Feiopar", Vector3.zero)); Frame.Step(); });
        Assert.Equal(new[] { "Puma: looking for trees" }, onGenesis.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        RoundManager.Instance.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        var elsewhere = Console(() => { Wake(Enemy<PumaAI>("Feiopar", Vector3.zero)); Frame.Step(); });
        Assert.Contains("Puma: spawned (Feiopar)", elsewhere);

        // The target method calls only Debug.Log(message), so the transpiler finds none of the
        // (message, context) calls it strips and must log a warning.
        new Harmony("JPOGGenesis.Tests.Logs").Patch(AccessTools.Method(typeof(PatchTests), nameof(NoTreeLogs)),
            transpiler: new HarmonyMethod(typeof(FeioparTreeLogs), "StripTreeLogs"));
        Assert.Contains(Logs, log => log.Level == LogLevel.Warning && log.Text.Contains("no Debug.Log(message, context) calls"));
    }

    private static void NoTreeLogs() => Debug.Log("none");

    private (PumaAI Puma, GameObject Tree) Palm(string mesh, float triggerHeight = 12f)
    {
        // The capsule is centred at half its height, so the trigger spans from the ground to
        // triggerHeight. The puma starts 5 m from the trunk on -z and targets this tree.
        var tree = Build("Palm");
        tree.transform.position = new Vector3(10f, 0f, 0f);
        Part<MeshFilter>("Mesh", tree.transform).sharedMesh = new Mesh { name = mesh };
        var trigger = Part<CapsuleCollider>("BreakTreeTrigger", tree.transform, new Vector3(0f, triggerHeight / 2f, 0f));
        (trigger.isTrigger, trigger.height) = (true, triggerHeight);
        tree.SetActive(true);
        var puma = Wake(Enemy<PumaAI>("Feiopar", new Vector3(10f, 0f, -5f)));
        puma.TargetTree = tree;
        return (puma, tree);
    }

    [Fact]
    public void TreePerches_MoveTheClimbBesideAPalmsTrunk_HeldBelowItsCrown()
    {
        // With a 12 m trigger the perch top is 6.25 m up, the bottom is on the ground, and both
        // sit 1.59 m off the trunk toward the puma. The cling point is 4 m up.
        var (puma, _) = Palm("TallPalm");
        Assert.True(puma.StartTreeClimbOnLocalClient());
        Near(new Vector3(10f, 6.25f, -1.59f), puma.treeTopPosition);
        Near(new Vector3(10f, 0f, -1.59f), puma.treeBottomPosition);
        Assert.True(puma.StartLeapToTree());
        Near(new Vector3(10f, 4f, -1.59f), puma.clingIdlePosition);
        // The private leapDistance field must equal the distance from the leap start to the cling
        // point, to three decimals.
        Assert.Equal(Vector3.Distance(puma.leapFromPosition, puma.clingIdlePosition),
            (float)AccessTools.Field(typeof(PumaAI), "leapDistance").GetValue(puma), 3);

        // A short trigger holds the perch at the tree's base.
        var (shortPuma, _) = Palm("CoconutPalm", 4f);
        shortPuma.StartTreeClimbOnLocalClient();
        Assert.Equal(0f, shortPuma.treeTopPosition.y, 3);

        // An oak, or a TallPalm after loading another scene, gets the perch 8 m up and 0.6 m off
        // the trunk, so the trunk placement applies only to palms on Genesis.
        var (oakPuma, _) = Palm("Oak");
        oakPuma.StartTreeClimbOnLocalClient();
        Near(new Vector3(10f, 8f, -0.6f), oakPuma.treeTopPosition);
        SceneManager.LoadScene("Level5Rend");
        var (elsewhere, _) = Palm("TallPalm");
        elsewhere.StartTreeClimbOnLocalClient();
        Near(new Vector3(10f, 8f, -0.6f), elsewhere.treeTopPosition);
        elsewhere.TargetTree = null;
        // Without a target tree the leap is refused, and the cling point stays at zero.
        Assert.False(elsewhere.StartLeapToTree());
        Assert.Equal(Vector3.zero, elsewhere.clingIdlePosition);
    }
}
