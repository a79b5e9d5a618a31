namespace System.Windows.Threading {
    /// <summary>
    /// Only the members this code needs, declared locally in the framework's namespace.
    /// </summary>
    public enum DispatcherPriority {
        ApplicationIdle = 0,
        Background = 1,
        Normal = 2,
    }
}
