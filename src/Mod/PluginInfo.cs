/*
 * Constant GUID, display name and version strings for the mod plugin.
 */
namespace WKRace.Mod;

internal static class PluginInfo
{
    public const string Guid = "com.wkrace.mod";
    public const string Name = "White Knuckle Race";
    public const string Version = "0.9.9";
}
