/*
 * Chat room identifiers as byte constants: Match is zero and Global is one.
 */
namespace WKRace.Protocol {
    public static class ChatRooms {
        public const byte Match = 0;
        public const byte Global = 1;
    }
}
