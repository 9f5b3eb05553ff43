/*
 * Compile-time constants naming the plug-in: its identifier, display name and version.
 */
namespace JPOGGenesis;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "JPOGGenesis";
    public const string PLUGIN_NAME = "JPOGGenesis";
    public const string PLUGIN_VERSION = "1.0.0";
}
