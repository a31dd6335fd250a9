/*
 * Holds the local table of leash links, keyed by target id, which LeashNet updates on both server
 * and clients. Set keeps one link per holder and one per target by first deleting any entry that
 * shares either id. Remove deletes only when the stored holder matches.
 */
using System.Collections.Generic;

namespace BigWalkLeash;

/// <summary>
/// An immutable record of one link; changing it means replacing the whole value through Set.
/// </summary>
internal readonly struct LeashLink
{
    internal readonly uint HolderId;
    internal readonly uint TargetId;
    internal readonly float Length;
    internal readonly UnityEngine.Color Colour;

    internal LeashLink(uint holderId, uint targetId, float length, UnityEngine.Color colour)
    {
        HolderId = holderId;
        TargetId = targetId;
        Length = length;
        Colour = colour;
    }
}

internal static class LeashState
{
    private static readonly Dictionary<uint, LeashLink> ByTarget = new();

    internal static IEnumerable<LeashLink> All => ByTarget.Values;

    internal static bool TryGetForTarget(uint targetId, out LeashLink link) => ByTarget.TryGetValue(targetId, out link);

    /// <summary>
    /// A linear scan. Because Set allows one link per holder, at most one entry can match.
    /// </summary>
    internal static bool TryGetForHolder(uint holderId, out LeashLink link)
    {
        foreach (LeashLink candidate in ByTarget.Values)
        {
            if (candidate.HolderId == holderId) { link = candidate; return true; }
        }
        link = default;
        return false;
    }

    internal static void Set(uint holderId, uint targetId, float length, UnityEngine.Color colour)
    {
        RemoveWhere(holderId, targetId);
        ByTarget[targetId] = new LeashLink(holderId, targetId, length, colour);
    }

    internal static void Remove(uint holderId, uint targetId)
    {
        if (ByTarget.TryGetValue(targetId, out LeashLink link) && link.HolderId == holderId) ByTarget.Remove(targetId);
    }

    /// <summary>
    /// Collects the keys first, because a Dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    internal static void RemoveWhere(uint holderId, uint targetId)
    {
        var staleKeys = new List<uint>();
        foreach (var item in ByTarget)
        {
            if (item.Value.HolderId == holderId || item.Value.TargetId == targetId) staleKeys.Add(item.Key);
        }
        foreach (uint key in staleKeys) ByTarget.Remove(key);
    }

    internal static void Clear() => ByTarget.Clear();
}
