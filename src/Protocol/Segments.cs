/*
 * Lists the campaign segments that can be raced alone and maps a segment id to its info, display
 * name, board kind and match rules. Id 0 means no segment and finds nothing.
 */
namespace WKRace.Protocol
{
    // A segment is one part of the campaign raced on its own, such as the Silos.
    public sealed class SegmentInfo
    {
        public byte Id;
        public string Name = "";
        public string Title = "";
        public string About = "";
        // Last level of the run on this segment, and the part where its timer stops.
        public string EndLevel = "";
        public string EndTarget = "";
        public bool Artifacts;
    }

    public static class Segments
    {
        public const byte None = 0;
        public const byte Silos = 1;
        private const int FirstBoard = 16;

        /// <summary>
        /// Holds only Silos, and Find scans it in order, so each added entry needs a distinct Id.
        /// </summary>
        public static readonly SegmentInfo[] All = new[]
        {
            new SegmentInfo
            {
                Id = Silos,
                Name = "SILOS",
                Title = "Silos",
                About = "From the start of the game to the button that seals the shaft "
                    + "at the end of the Silos, before the elevator.",
                EndLevel = "Campaign_Interlude_Silo_To_Pipeworks",
                EndTarget = "Goop Controller - Stop And Close Door",
            }
        };

        public static SegmentInfo Find(byte id)
        {
            if (id == None)
                return null;
            foreach (var segment in All)
                if (segment.Id == id)
                    return segment;
            return null;
        }

        public static string Name(byte id)
        {
            var found = Find(id);
            return found == null ? "" : found.Name;
        }

        /// <summary>
        /// Segment boards sit at FirstBoard plus the id, so Silos (1) maps to board value 17.
        /// OfBoard reverses this and returns None for any value that is not a listed segment.
        /// </summary>
        public static BoardKind Board(byte id) { return (BoardKind)(FirstBoard + id); }
        public static byte OfBoard(BoardKind kind)
        {
            int id = (byte)kind - FirstBoard;
            return id > 0 && id <= 255 && Find((byte)id) != null ? (byte)id : None;
        }

        public static MatchRules Rules(byte id, MatchRules rules)
        {
            var segment = Find(id);
            // A segment without artifacts loses the ArtifactBans flag. Silos leaves Artifacts
            // false, so it is removed there, while id 0 or an unknown id keeps rules unchanged.
            if (segment == null || segment.Artifacts)
                return rules;
            return rules & ~MatchRules.ArtifactBans;
        }
    }
}
