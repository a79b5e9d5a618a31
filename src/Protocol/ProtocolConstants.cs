/*
 * Protocol limits, ports, sizes and ranges kept as compile-time constants. Because they are const,
 * their values are copied into every assembly that uses them, so changing one means rebuilding
 * those assemblies as well.
 */
namespace WKRace.Protocol {
    public static class ProtocolConstants {
        public const int ProtocolVersion = 10;
        public const int DefaultServerPort = 47600;
        public const int DefaultLocalPort = 47677;
        public const int MaxFrameSize = 2048;
        public const int MaxNameLength = 24;
        public const int MaxLevelNameLength = 64;
        public const int MaxTextLength = 200;
        public const int MaxAddressLength = 100;
        public const int MaxUrlLength = 1500;
        public const int MaxItemNameLength = 48;
        public const int MaxBanPool = 16;
        public const int TokenLength = 32;
        /// <summary>
        /// Together with MaxSeed this covers every seven-digit number, 1000000 through 9999999.
        /// </summary>
        public const int MinSeed = 1000000;
        public const int MaxSeed = 9999999;
        public const int MaxSplitIndex = 1000;
        public const int MaxAttempt = 100000;
        public const int MaxPartyPlayers = 15;
        public const int MaxChatLength = 500;
        public const int MaxDeathCauseLength = 32;
        public const int MaxDeathTextLength = 64;
    }
}
