/*
 * Checks the plugin's load. JPOGGenesis.cfg must hold exactly the listed section, key and default
 * triples, and every named vanilla method must be among Harmony's patched methods. Editing the
 * file and binding again must change what GenesisConfig reads. The second fact deletes the file
 * and binds afresh in finally, so later facts see the defaults again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace JPOGGenesis.Tests;

public class PluginTests : SceneTest
{
    private static string ConfigPath => Path.Combine(Paths.ConfigPath, "JPOGGenesis.cfg");

    [Fact]
    public void Loading_WritesEveryEntryWithItsDefaultAndAppliesThePatches()
    {
        // The file must match this list exactly, so adding, renaming or moving a config entry
        // means changing it here.
        var expected = new (string Section, string Key, string Default)[]
        {
            ("Power", "StartPowered", "false"), ("Power", "ApparatusCutsPower", "true"),
            ("Power", "SomeSectionsStartOff", "false"), ("Power", "ApparatusCutIsPermanent", "true"),
            ("Power", "FenceArmingSeconds", "20"), ("ElectricFence", "PlayerDamage", "60"),
            ("ElectricFence", "Knockback", "22"), ("ElectricFence", "KnockbackUp", "4"),
            ("ElectricFence", "PlayerCooldown", "1"), ("ElectricFence", "ZapEnemies", "true"),
            ("ElectricFence", "EnemyDamage", "1"), ("ElectricFence", "EnemyStunSeconds", "1.5"),
            ("ElectricFence", "ImmuneEnemies", "T-rex, Stegosaurus"), ("ElectricFence", "EnemyCooldown", "2"),
            ("FenceLights", "PulseSpeed", "0.5"), ("FenceLights", "PulseMinimum", "0.2"),
            ("FenceLights", "FadeSeconds", "1.5"), ("FenceLights", "FadeDistance", "200"),
            ("Doors", "CloseOnPowerLoss", "false"), ("FenceClimbing", "EnemyClimbSpeed", "2.5"),
            ("Enemies", "OutsideEnemies", "Vanilla"), ("Enemies", "TrexWeight", "40"),
            ("Enemies", "RaptorWeight", "80"), ("Enemies", "StegosaurusWeight", "60"),
            ("Dinosaurs", "T-rex", "true"), ("Dinosaurs", "Raptor", "true"), ("Dinosaurs", "Stegosaurus", "true"),
            ("Sounds", "PowerUpSiren", "true"), ("Sounds", "PowerUpAnnouncement", "true"),
            ("Weather", "CustomWeatherOdds", "true"), ("Weather", "Clear", "5"), ("Weather", "Rainy", "30"),
            ("Weather", "Stormy", "25"), ("Weather", "Flooded", "25"), ("Weather", "Foggy", "8"),
            ("Weather", "Eclipsed", "7"),
        };
        var written = new List<(string, string, string)>();
        var section = "";
        // In the file, a [Section] line sets the current section, lines starting with # are
        // comments, and Key = Value lines become entries.
        foreach (var line in File.ReadAllLines(ConfigPath))
        {
            if (line.StartsWith('['))
            {
                section = line.Trim('[', ']');
            }
            else if (!line.StartsWith('#') && line.Contains(" = "))
            {
                var parts = line.Split(" = ");
                written.Add((section, parts[0], parts[1]));
            }
        }
        // Both sides are sorted by section and then key, so the file's own order does not matter.
        // Default texts such as 1.5 or T-rex, Stegosaurus are compared exactly as written.
        Assert.Equal(expected.OrderBy(e => e.Section).ThenBy(e => e.Key), written.OrderBy(e => e.Item1).ThenBy(e => e.Item2));

        var patched = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}").ToHashSet();
        // Superset requires all six named methods to be patched, and other patched methods are
        // allowed.
        Assert.Superset(new[] { "StartOfRound.SetPlanetsWeather", "RoundManager.PredictAllOutsideEnemies", "PumaAI.Start",
            "PumaAI.StartTreeClimbOnLocalClient", "PumaAI.StartLeapToTree", "Terminal.LoadNewNode" }.ToHashSet(), patched);
    }

    [Fact]
    public void EditingTheFile_ChangesWhatTheNextLoadHolds()
    {
        // Each Replace relies on the exact Key = value spacing written at load. A replace that
        // matches nothing leaves the old text, and the checks below then fail.
        var text = File.ReadAllText(ConfigPath)
            .Replace("StartPowered = false", "StartPowered = true")
            .Replace("FenceArmingSeconds = 20", "FenceArmingSeconds = 7.5")
            .Replace("ImmuneEnemies = T-rex, Stegosaurus", "ImmuneEnemies = ForestGiant, MouthDog")
            .Replace("OutsideEnemies = Vanilla", "OutsideEnemies = Dinosaurs");
        File.WriteAllText(ConfigPath, text);
        try
        {
            // Passing true for saveOnInit makes the new ConfigFile read the edited file. Binding
            // then picks up the edited values instead of the defaults.
            GenesisConfig.Bind(new ConfigFile(ConfigPath, true, typeof(Plugin).GetCustomAttribute<BepInPlugin>()));

            Assert.True(GenesisConfig.StartPowered.Value);
            Assert.Equal(7.5f, GenesisConfig.FenceArmingSeconds.Value);
            Assert.Equal("ForestGiant, MouthDog", GenesisConfig.FenceImmuneEnemies.Value);
            Assert.Equal(OutsideEnemyMode.Dinosaurs, GenesisConfig.OutsideEnemies.Value);
            // The file still holds the edited line, so binding kept it rather than writing the
            // default back.
            Assert.Contains("StartPowered = true", File.ReadAllText(ConfigPath));
        }
        finally
        {
            File.Delete(ConfigPath);
            GenesisConfig.Bind(new ConfigFile(ConfigPath, true, typeof(Plugin).GetCustomAttribute<BepInPlugin>()));
        }
    }
}
