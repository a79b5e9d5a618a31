using System;

namespace WKRace.Server;

/// <summary>
/// Online rating update: delta = K * (score - expectedA), applied symmetrically.
/// </summary>
public static class Elo
{
    public const int StartRating = 1000;
    public const int MinRating = 100;
    public const int K = 32;

    /// <summary>scoreA is 1 for a win by A, 0 for a win by B.</summary>
    public static void Update(ref int ratingA, ref int ratingB, double scoreA)
    {
        // Expected score of A from the rating gap; equal ratings give 0.5, and A 400 above B gives
        // about 0.91.
        double expectedA = 1.0 / (1.0 + Math.Pow(10.0, (ratingB - ratingA) / 400.0));
        // Rounded to a whole point, so with K 32 a single game moves a rating by at most 32.
        // Example: equal ratings and a win by A give 16.
        int delta = (int)Math.Round(K * (scoreA - expectedA));
        // The floor is applied to each side separately, so near MinRating the loser can lose less
        // than the winner gains and the total drifts upward.
        ratingA = Math.Max(MinRating, ratingA + delta);
        ratingB = Math.Max(MinRating, ratingB - delta);
    }
}
