/*
 * Declares the mod's settings as static BepInEx config entries and binds each one to a section,
 * key, default value and description in a single Bind method. The fields stay null until Bind
 * runs, and Plugin.Awake calls it before it sets up netcode or applies any Harmony patch. After
 * that, other code reads each entry's Value to get the loaded or default setting.
 */
using BepInEx.Configuration;

namespace JPOGGenesis;

/// <summary>
/// Every setting in the mod's config file, declared once so the config and the patches agree
/// on names and defaults.
/// </summary>
internal static class GenesisConfig
{
    /// <summary>
    /// Defaults to false, so a fresh config starts rounds unpowered and leaves the primer lever to
    /// bring the power on.
    /// </summary>
    internal static ConfigEntry<bool> StartPowered;

    /// <summary>
    /// This entry is stored under the key SomeSectionsStartOff, not under the field's name.
    /// Renaming the field leaves the file alone, but renaming the key string does not.
    /// </summary>
    internal static ConfigEntry<bool> SectionsStartOff;
    internal static ConfigEntry<bool> ApparatusCutsPower;

    /// <summary>
    /// Nothing in Bind links this entry to ApparatusCutsPower, so the two booleans can be set
    /// independently of each other.
    /// </summary>
    internal static ConfigEntry<bool> ApparatusCutIsPermanent;

    internal static ConfigEntry<float> FenceArmingSeconds;
    /// <summary>
    /// With the defaults, a player zapped twice at least PlayerCooldown (1 s) apart takes 60 + 60 =
    /// 120 damage, which is more than the 100 health given in the description.
    /// </summary>
    internal static ConfigEntry<int> FenceDamage;
    internal static ConfigEntry<float> FenceKnockback;
    internal static ConfigEntry<float> FenceKnockbackUp;
    internal static ConfigEntry<float> FenceCooldown;
    internal static ConfigEntry<bool> FenceZapsEnemies;
    internal static ConfigEntry<int> FenceEnemyDamage;
    internal static ConfigEntry<float> FenceEnemyStun;
    /// <summary>
    /// Held as one string rather than a list. Its description promises comma separation and
    /// case-insensitive names, so any code that reads Value has to keep both.
    /// </summary>
    internal static ConfigEntry<string> FenceImmuneEnemies;

    /// <summary>
    /// This is the enemy counterpart of FenceCooldown: 2 s by default, against 1 s for players.
    /// </summary>
    internal static ConfigEntry<float> FenceEnemyCooldown;

    /// <summary>
    /// At the default 0.5 pulses per second, one pulse lasts 2 s. PulseMinimum at 0.2 keeps the
    /// bottom of each pulse at a fifth of full brightness.
    /// </summary>
    internal static ConfigEntry<float> LightPulseSpeed;
    internal static ConfigEntry<float> LightPulseMinimum;
    internal static ConfigEntry<float> LightFadeSeconds;
    internal static ConfigEntry<float> LightFadeDistance;

    /// <summary>
    /// False by default. By its description the Safari gate closes either way, so this entry only
    /// governs the bunker.
    /// </summary>
    internal static ConfigEntry<bool> DoorsCloseOnPowerLoss;

    /// <summary>
    /// In metres per second: at the default 2.5, a climb 5 m long takes 2 s.
    /// </summary>
    internal static ConfigEntry<float> EnemyClimbSpeed;

    /// <summary>
    /// The entry is typed by an enum, so BepInEx writes the mode to the file by name. The
    /// description names the values Vanilla, Dinosaurs and Both.
    /// </summary>
    internal static ConfigEntry<OutsideEnemyMode> OutsideEnemies;

    /// <summary>
    /// Each per-dinosaur switch is described as mattering only when OutsideEnemies is Dinosaurs or
    /// Both.
    /// </summary>
    internal static ConfigEntry<bool> TrexEnabled;
    internal static ConfigEntry<bool> RaptorEnabled;
    internal static ConfigEntry<bool> StegosaurusEnabled;

    /// <summary>
    /// The defaults of 40, 80 and 60 add up to 180. With all three dinosaurs enabled, the raptor
    /// therefore holds 80/180, about 44%, of the dinosaurs' combined weight.
    /// </summary>
    internal static ConfigEntry<int> TrexWeight;
    internal static ConfigEntry<int> RaptorWeight;
    internal static ConfigEntry<int> StegosaurusWeight;

    internal static ConfigEntry<bool> PowerUpSiren;
    internal static ConfigEntry<bool> PowerUpAnnouncement;

    /// <summary>
    /// The six weather weights default to 5, 30, 25, 25, 8 and 7, which sum to 100, so each default
    /// reads directly as a percentage. Raising Clear to 25 would make the total 120, and clear days
    /// 25/120, about 21%.
    /// </summary>
    internal static ConfigEntry<bool> WeatherCustomOdds;
    internal static ConfigEntry<float> WeightClear;
    internal static ConfigEntry<float> WeightRainy;
    internal static ConfigEntry<float> WeightStormy;
    internal static ConfigEntry<float> WeightFlooded;
    internal static ConfigEntry<float> WeightFoggy;
    internal static ConfigEntry<float> WeightEclipsed;

    /// <summary>
    /// Must run once, before anything reads the entries. The section and key strings identify each
    /// setting in the file, so changing either one orphans a player's saved value and brings back
    /// the default.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        StartPowered = config.Bind("Power", "StartPowered", false,
            "Whether the park has power when the round starts. Off: someone has to find the "
            + "breaker cabinet and crank its primer lever, and the bunker opens when they do.");
        ApparatusCutsPower = config.Bind("Power", "ApparatusCutsPower", true,
            "Pulling the facility's apparatus also cuts the park's power: fences go dead and "
            + "their lights go out.");
        SectionsStartOff = config.Bind("Power", "SomeSectionsStartOff", false,
            "On a round without power, two or three of the breaker cabinet's section buttons "
            + "start off, like the switches of the vanilla breaker box. Off: every section "
            + "starts on, and the primer lever alone powers the whole park.");
        ApparatusCutIsPermanent = config.Bind("Power", "ApparatusCutIsPermanent", true,
            "After the apparatus is pulled, the breaker cabinet and the power levers no longer "
            + "work for the rest of the round.");
        // Although it times the fences, this setting sits in the Power section rather than
        // ElectricFence.
        FenceArmingSeconds = config.Bind("Power", "FenceArmingSeconds", 20f,
            "Seconds after the power comes on before the fences carry current. Meanwhile their "
            + "blue lights pulse and they are safe; then the orange lights come on and the "
            + "fences shock. The host's value counts. 0: live at once.");
        FenceDamage = config.Bind("ElectricFence", "PlayerDamage", 60,
            "Damage per zap to a player who touches a powered fence (players have 100 health; "
            + "50 or more can kill from full health).");
        FenceKnockback = config.Bind("ElectricFence", "Knockback", 22f,
            "How hard a zap throws the player away from the fence.");
        FenceKnockbackUp = config.Bind("ElectricFence", "KnockbackUp", 4f,
            "Upward part of the knockback.");
        FenceCooldown = config.Bind("ElectricFence", "PlayerCooldown", 1f,
            "Seconds before the same player can be zapped again.");
        FenceZapsEnemies = config.Bind("ElectricFence", "ZapEnemies", true,
            "Powered fences also zap enemies, including the JPOG dinosaurs.");
        FenceEnemyDamage = config.Bind("ElectricFence", "EnemyDamage", 1,
            "Damage per zap to an enemy (a shovel hit is 1).");
        FenceEnemyStun = config.Bind("ElectricFence", "EnemyStunSeconds", 1.5f,
            "How long a zap stuns an enemy that can be stunned.");
        // The default has a space after its comma, so names taken from it need trimming before
        // they are compared with enemy names.
        FenceImmuneEnemies = config.Bind("ElectricFence", "ImmuneEnemies", "T-rex, Stegosaurus",
            "Enemies the fences never stun or damage, as a comma-separated list of enemy names "
            + "(case doesn't matter). They still make sparks. Meant for big enemies that brush "
            + "fences often because of their size, such as the JPOG T-rex, so they don't freeze "
            + "or suddenly die. Vanilla names include ForestGiant, MouthDog and RadMech. Only "
            + "the host's list counts.");
        FenceEnemyCooldown = config.Bind("ElectricFence", "EnemyCooldown", 2f,
            "Seconds before the same enemy can be zapped again.");
        LightPulseSpeed = config.Bind("FenceLights", "PulseSpeed", 0.5f,
            "Pulses per second of the fence warning lights.");
        LightPulseMinimum = config.Bind("FenceLights", "PulseMinimum", 0.2f,
            "Brightness at the bottom of a pulse, from 0 (off) to 1 (no pulse).");
        LightFadeSeconds = config.Bind("FenceLights", "FadeSeconds", 1.5f,
            "Seconds the lights take to fade out when the power goes.");
        // The default of 200 m is a little over eight times the models' own reach of 24 m.
        LightFadeDistance = config.Bind("FenceLights", "FadeDistance", 200f,
            "Metres from the camera within which the warning beacons are still drawn (the "
            + "models' own setting is 24). Only the reach changes, not the brightness. 0 keeps "
            + "the models' setting.");
        DoorsCloseOnPowerLoss = config.Bind("Doors", "CloseOnPowerLoss", false,
            "The bunker closes again when the power goes. Off: it stays open, so nobody gets "
            + "locked in. (The Safari gate always closes.)");
        EnemyClimbSpeed = config.Bind("FenceClimbing", "EnemyClimbSpeed", 2.5f,
            "How fast enemies climb over fences at climb spots, in metres per second. Enemies "
            + "whose NavMesh agent may use the vanilla Climb area climb there (baboon hawks, "
            + "Brackens, the JPOG raptors...). Each enemy climbs at the speed set on the game "
            + "that controls it, normally the host's.");
        OutsideEnemies = config.Bind("Enemies", "OutsideEnemies", OutsideEnemyMode.Vanilla,
            "Which enemies roam outside on Genesis. Vanilla: the moon's own enemies (eyeless "
            + "dogs, baboon hawks, ...). Dinosaurs: the JPOG dinosaurs instead (T-rex, Raptor, "
            + "Stegosaurus). Both: the dinosaurs join the vanilla enemies. The dinosaurs need "
            + "their own mods (JPOGTrex, JPOGRaptor, JPOGStegosaurus); any that aren't installed "
            + "are left out, and without any of them Genesis keeps its vanilla enemies. The "
            + "facility's enemies never change. Only the host's setting counts, from the next "
            + "landing.");
        TrexEnabled = config.Bind("Dinosaurs", "T-rex", true,
            "Whether the T-rex roams Genesis when [Enemies] OutsideEnemies is Dinosaurs or "
            + "Both. Needs the JPOGTrex mod.");
        RaptorEnabled = config.Bind("Dinosaurs", "Raptor", true,
            "Whether Raptors roam Genesis when [Enemies] OutsideEnemies is Dinosaurs or Both. "
            + "Needs the JPOGRaptor mod.");
        StegosaurusEnabled = config.Bind("Dinosaurs", "Stegosaurus", true,
            "Whether Stegosaurs roam Genesis when [Enemies] OutsideEnemies is Dinosaurs or "
            + "Both. Needs the JPOGStegosaurus mod. Turned off with OutsideEnemies on "
            + "Dinosaurs, the vanilla daytime enemies come back in its place.");
        TrexWeight = config.Bind("Enemies", "TrexWeight", 40,
            "Spawn weight of the T-rex on Genesis when the dinosaurs are on (turn it off in "
            + "[Dinosaurs]). How many can spawn and how dangerous they are comes from the "
            + "T-rex mod's own config.");
        RaptorWeight = config.Bind("Enemies", "RaptorWeight", 80,
            "Spawn weight of the Raptor on Genesis when the dinosaurs are on (turn it off in "
            + "[Dinosaurs]).");
        StegosaurusWeight = config.Bind("Enemies", "StegosaurusWeight", 60,
            "Spawn weight of the Stegosaurus on Genesis when the dinosaurs are on (turn it off "
            + "in [Dinosaurs]). Its mod spawns it during the day, so it takes the place of the "
            + "daytime enemies.");
        PowerUpSiren = config.Bind("Sounds", "PowerUpSiren", true,
            "A siren sounds from the bunker, the Hatchery and the Safari gates when the park's "
            + "power comes back on, until the fences are live.");
        PowerUpAnnouncement = config.Bind("Sounds", "PowerUpAnnouncement", true,
            "The park's announcer speaks from the sirens' speakers the first time the power "
            + "comes on in a round.");
        // Switches the six weights below on or off. By its text it is ignored when WeatherRegistry
        // is installed, which is the same soft dependency that Plugin declares.
        WeatherCustomOdds = config.Bind("Weather", "CustomWeatherOdds", true,
            "Genesis picks its weather every day from the weights below instead of the vanilla "
            + "roll, where most days are clear. The weights are relative: with the defaults, "
            + "rain, storms or floods come 80% of days, fog or an eclipse 15%, and clear "
            + "weather 5%. The host's weather is sent to everyone. Ignored when "
            + "WeatherRegistry is installed.");
        WeightClear = config.Bind("Weather", "Clear", 5f, "Weight of clear (no special) weather.");
        WeightRainy = config.Bind("Weather", "Rainy", 30f, "Weight of rain.");
        WeightStormy = config.Bind("Weather", "Stormy", 25f, "Weight of storms.");
        WeightFlooded = config.Bind("Weather", "Flooded", 25f, "Weight of floods.");
        WeightFoggy = config.Bind("Weather", "Foggy", 8f, "Weight of fog.");
        WeightEclipsed = config.Bind("Weather", "Eclipsed", 7f, "Weight of an eclipse.");
    }
}
