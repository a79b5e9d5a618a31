using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WKRace.Server;

// Registry of known players, keyed by their identity. Kept in memory only.
public sealed class PlayerStore
{
    readonly object _gate = new();
    readonly Dictionary<Guid, PlayerRecord> _players = new();

    public PlayerRecord Find(Guid id) { lock (_gate) return _players.TryGetValue(id, out var r) ? r : null; }

    public PlayerRecord Add(PlayerRecord record)
    {
        lock (_gate)
        {
            // A creation time of 0 counts as unset and is stamped here. A record with a time
            // already set keeps it.
            if (record.CreatedUnixMs == 0) record.CreatedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // An existing record with the same Id is replaced, not merged.
            _players[record.Id] = record;
        }
        return record;
    }

    public void MarkDirty(PlayerRecord record) { /* nothing to persist */ }
    public void Flush() { /* nothing to persist */ }

    public int Count { get { lock (_gate) return _players.Count; } }

    // The record that already uses this name, compared by NameKey and ignoring the record it excludes.
    public PlayerRecord FindByName(string name, PlayerRecord except = null)
    {
        // Each call scans every record under the lock, so its cost grows with the player count.
        string wanted = NameKey(name);
        lock (_gate)
            foreach (var r in _players.Values)
                if (!ReferenceEquals(r, except) && NameKey(r.Name) == wanted) return r;
        return null;
    }

    // A name's identity for the no-duplicates rule: lowercased, with every run of spaces reduced to one space.
    public static string NameKey(string name)
        => string.Join(" ", (name ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

    // A client token is a secret: the server keeps only its hash.
    public static string HashToken(byte[] token)
    {
        using var sha = SHA256.Create();
        // A null token hashes as an empty array instead of throwing.
        return Convert.ToBase64String(sha.ComputeHash(token ?? Array.Empty<byte>()));
    }

    public static bool TokenMatches(string expectedHash, string actualHash)
        => string.Equals(expectedHash ?? "", actualHash ?? "", StringComparison.Ordinal);
}

// No match or ban history is kept; these are inert stubs left for callers that still reference them.
public sealed class MatchLog { public void Append(MatchEntry entry) { } public static string BansJson(List<string> banned, List<string> bannedBy) => null; }
