/*
 * Bit flags for match rules, one bit per rule, combined with bitwise OR.
 */
using System;

namespace WKRace.Protocol {
    [Flags]
    public enum MatchRules : byte {
        None = 0,
        ArtifactBans = 1,
        DeepStorageFood = 2,
        GuaranteedPerks = 4,
        GuaranteedItems = 8,
        CuratedSeeds = DeepStorageFood | GuaranteedPerks | GuaranteedItems,
        /// <summary>
        /// Ranked is 1|2|4|8 = 15, the same value as All.
        /// </summary>
        Ranked = ArtifactBans | CuratedSeeds,
        All = ArtifactBans | DeepStorageFood | GuaranteedPerks | GuaranteedItems,
    }
}
