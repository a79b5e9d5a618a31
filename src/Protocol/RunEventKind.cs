/*
 * Run event kinds as byte constants from one to six, with zero left unnamed.
 */
namespace WKRace.Protocol {
    public static class RunEventKind {
        public const byte ItemUsed = 1;
        public const byte Button = 2;
        public const byte HoldFinished = 3;
        public const byte TriggerZone = 4;
        public const byte Branch = 5;
        public const byte EventZone = 6;
        /// <summary>
        /// Max equals EventZone, the highest kind.
        /// </summary>
        public const byte Max = 6;
    }
}
