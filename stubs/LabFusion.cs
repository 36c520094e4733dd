// Stand-in for LabFusion, BONELAB's multiplayer mod: players with their IDs, metadata and nametags, the combat check,
// the damage message and popups. The host makes the lobby: the local player joins it, remote players enter it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Player
{
    public sealed class NetworkMetadata
    {
        private readonly Dictionary<string, string> _values = new();

        public bool TrySetMetadata(string key, string value)
        {
            _values[key] = value;
            return true;
        }

        public bool TryGetMetadata(string key, out string value) => _values.TryGetValue(key, out value);
    }

    public sealed class PlayerMetadata
    {
        public bool IsValid { get; set; }

        public NetworkMetadata Metadata { get; } = new();
    }

    public sealed class PlayerID(byte smallId)
    {
        public byte SmallID => smallId;

        public bool IsValid { get; set; } = true;

        public PlayerMetadata Metadata { get; } = new() { IsValid = true };
    }

    public static class PlayerIDManager
    {
        public static Dictionary<byte, PlayerID> PlayerIDs { get; } = new();

        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.GetValueOrDefault(smallId);
    }

    public static class LocalPlayer
    {
        // Not valid until the local player is in a lobby.
        public static PlayerMetadata Metadata { get; set; } = new();

        public static int HitsTaken { get; set; }
    }

    public sealed class PlayerSettings
    {
        public Color NametagColor { get; set; }
    }
}

namespace LabFusion.Entities
{
    public sealed class NametagMono
    {
        public Color Color { get; set; } = Color.white;
    }

    public sealed class NetworkPlayer(PlayerID playerID)
    {
        public static List<NetworkPlayer> Players { get; } = new();

        private readonly NametagMono _nametag = new();

        public PlayerID PlayerID => playerID;

        public PlayerSettings playerSettings;

        public NametagMono Nametag => _nametag;

        // The host's part: the player with this ID is in the lobby, entering it unless it already is.
        public static NetworkPlayer Join(byte smallId)
        {
            NetworkPlayer player = Players.Find(p => p.PlayerID.SmallID == smallId);
            if (player != null)
                return player;

            player = new(new PlayerID(smallId));
            PlayerIDManager.PlayerIDs[smallId] = player.PlayerID;
            Players.Add(player);
            return player;
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkCombatManager
    {
        // Not inlined, so that every caller goes through a Harmony patch, as in the game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanAttack(NetworkPlayer player) => true;
    }

    public sealed class ReceivedMessage
    {
        public byte? Sender { get; init; }
    }

    public sealed class PlayerRepDamageMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandleMessage(ReceivedMessage received) => LocalPlayer.HitsTaken++;
    }
}

namespace LabFusion.UI.Popups
{
    public enum NotificationType
    {
        INFORMATION,
        WARNING,
    }

    public sealed class NotificationText(string text)
    {
        public override string ToString() => text;
    }

    public sealed class Notification
    {
        public string Tag { get; set; }
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public bool ShowPopup { get; set; }
        public float PopupLength { get; set; }
        public NotificationType Type { get; set; }
        public bool SaveToMenu { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// Only prints popups; SaveToMenu and PopupLength are ignored, unlike LabFusion's notifier.
        /// </summary>
        public static void Send(Notification notification)
        {
            if (notification.ShowPopup)
                Console.WriteLine("[Popup " + notification.Type + "] " + notification.Title + ": " + notification.Message);
        }
    }
}
