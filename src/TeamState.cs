/*
 * Holds the metadata key and team names, and reads team membership from player metadata. Only
 * "Red" and "Blue" count as teams, so the "None" written when leaving, a missing key and any other
 * value all read as no team. The local player and remote players go through the same metadata
 * check. ColorFor maps each team to its nametag color.
 */
using System;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;

namespace FusionTeams;

internal static class TeamState
{
    internal const string MetadataKey = "FusionTeams.Team";
    internal const string Red = "Red";
    internal const string Blue = "Blue";
    internal const string NoTeam = "None";

    internal static bool TryGetLocalTeam(out string team)
    {
        team = null;

        PlayerMetadata metadata = LocalPlayer.Metadata;
        // When the stored value is not playable, this returns false but team still holds that
        // value.
        return metadata is { IsValid: true, Metadata: not null }
            && metadata.Metadata.TryGetMetadata(MetadataKey, out team)
            && IsPlayableTeam(team);
    }

    internal static bool TryGetTeam(NetworkPlayer player, out string team)
    {
        team = null;
        // Short-circuits, so a null player or invalid ID returns false with team left null.
        return player != null && player.PlayerID != null && player.PlayerID.IsValid
            && TryGetTeam(player.PlayerID, out team);
    }

    internal static bool TryGetTeam(PlayerID playerID, out string team)
    {
        team = null;
        if (playerID == null || !playerID.IsValid)
            return false;

        PlayerMetadata metadata = playerID.Metadata;
        return metadata is { IsValid: true, Metadata: not null }
            && metadata.Metadata.TryGetMetadata(MetadataKey, out team)
            && IsPlayableTeam(team);
    }

    internal static bool IsPlayableTeam(string team)
        => string.Equals(team, Red, StringComparison.Ordinal)
            || string.Equals(team, Blue, StringComparison.Ordinal);

    /// <summary>
    /// Any value other than Red or Blue, including null, maps to white.
    /// </summary>
    internal static Color ColorFor(string team)
        => string.Equals(team, Red, StringComparison.Ordinal) ? new Color(1.0f, 0.22f, 0.22f, 1.0f)
         : string.Equals(team, Blue, StringComparison.Ordinal) ? new Color(0.22f, 0.52f, 1.0f, 1.0f)
         : Color.white;
}
