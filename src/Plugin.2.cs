namespace JPOGGenesis;

/// <summary>
/// Each member has a fixed number, so reordering members does not change their values.
/// </summary>
public enum OutsideEnemyMode
{
    Vanilla = 0,

    Dinosaurs = 1,

    Both = 2,
}

public static class PluginInfo
{
    public const string PLUGIN_GUID = "JPOGGenesis";
    public const string PLUGIN_NAME = "JPOGGenesis";
    public const string PLUGIN_VERSION = "1.0.0";
}
