namespace WKRace.Mod {
    /// <summary>
    /// Version is the value the mod reports as its own build.
    /// </summary>
    internal static class PluginInfo {
        public const string Guid = "com.wkrace.mod";
        public const string Name = "White Knuckle Race";
        public const string Version = "0.9.6";
    }
}
