/*
 * Holds the leash links known to this process, keyed by target id, and keeps each target and each
 * holder in at most one link. LeashNet writes to it on both server and clients, and Set keeps the
 * one-link rule by clearing conflicting entries before it stores a new one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BigWalkLeash;

internal readonly struct LeashLink
{
    internal readonly uint HolderId;
    internal readonly uint TargetId;
    internal readonly float Length;
    internal readonly Color Colour;

    internal LeashLink(uint holderId, uint targetId, float length, Color colour)
    {
        HolderId = holderId;
        TargetId = targetId;
        Length = length;
        Colour = colour;
    }
}

/// <summary>At most one active leash per dog and per holder.</summary>
internal static class LeashState
{
    /// <summary>
    /// Keying by target makes target lookup direct, while holder lookup has to scan.
    /// </summary>
    private static readonly Dictionary<uint, LeashLink> ByTarget = new();

    /// <summary>
    /// This is a live view of the dictionary, so callers that may call Set or Remove while
    /// enumerating must copy it first.
    /// </summary>
    internal static IEnumerable<LeashLink> All => ByTarget.Values;

    internal static bool TryGetForTarget(uint targetId, out LeashLink link)
        => ByTarget.TryGetValue(targetId, out link);

    internal static bool TryGetForHolder(uint holderId, out LeashLink link)
    {
        // A linear scan; because of the rule in Set, at most one link can match.
        foreach (LeashLink candidate in ByTarget.Values)
        {
            if (candidate.HolderId != holderId) continue;
            link = candidate;
            return true;
        }
        link = default;
        return false;
    }

    internal static void Set(uint holderId, uint targetId, float length, Color colour)
    {
        // Drop any existing link of this holder or this dog first.
        RemoveWhere(holderId, targetId);
        // With A holding B, Set(A, C) removes A→B; a later Set(D, C) then removes A→C, which
        // leaves only D→C.
        ByTarget[targetId] = new LeashLink(holderId, targetId, length, colour);
    }

    internal static void Remove(uint holderId, uint targetId)
    {
        // A link is removed only when its stored holder matches, so Remove(X, B) does nothing
        // while A holds B.
        if (ByTarget.TryGetValue(targetId, out LeashLink link) && link.HolderId == holderId)
            ByTarget.Remove(targetId);
    }

    internal static void RemoveWhere(uint holderId, uint targetId)
    {
        // Keys are collected first because a Dictionary can't be modified while it is being
        // enumerated.
        List<uint> remove = new();
        foreach (KeyValuePair<uint, LeashLink> pair in ByTarget)
            if (pair.Value.HolderId == holderId || pair.Value.TargetId == targetId) remove.Add(pair.Key);
        foreach (uint key in remove) ByTarget.Remove(key);
    }

    internal static void Clear() => ByTarget.Clear();
}
