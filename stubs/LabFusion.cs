// Stand-in for LabFusion, the multiplayer mod: the local player's small id, the network players with
// their rigs, whether a session runs, the player-joined hook, and an in-process message channel.
// What the local player sends is kept in MessageRelay.Sent for the host to read; the host hands a
// message in as another player's with MessageRelay.Receive, which runs the registered handler.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; set; }
    }

    public sealed class PlayerID
    {
        public PlayerID(byte smallId, ulong platformId)
        {
            SmallID = smallId;
            PlatformID = platformId;
        }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        public RigRefs(RigManager rigManager) { RigManager = rigManager; }
        public RigManager RigManager { get; }
    }

    public sealed class NetworkPlayer
    {
        public NetworkPlayer(LabFusion.Player.PlayerID playerId, RigRefs rigRefs)
        {
            PlayerID = playerId;
            RigRefs = rigRefs;
        }

        public LabFusion.Player.PlayerID PlayerID { get; }
        public RigRefs RigRefs { get; }
    }

    public static class NetworkPlayerManager
    {
        private static readonly Dictionary<byte, NetworkPlayer> Players = new Dictionary<byte, NetworkPlayer>();

        public static void AddPlayer(NetworkPlayer player) => Players[player.PlayerID.SmallID] = player;
        public static void RemovePlayer(byte smallId) => Players.Remove(smallId);

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => Players.TryGetValue(smallId, out player);

        public static bool TryGetPlayer(RigManager rigManager, out NetworkPlayer player)
        {
            foreach (NetworkPlayer candidate in Players.Values)
            {
                if (rigManager != null && candidate.RigRefs.RigManager == rigManager)
                {
                    player = candidate;
                    return true;
                }
            }
            player = null;
            return false;
        }

        public static bool HasPlayer(RigManager rigManager) => TryGetPlayer(rigManager, out _);
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>True while a multiplayer session runs.</summary>
        public static bool HasServer { get; set; }
    }

    public readonly record struct RelayedMessage(string Tag, byte[] Data);

    public static class MessageRelay
    {
        private static readonly Dictionary<string, Action<byte, byte[]>> Handlers = new Dictionary<string, Action<byte, byte[]>>();

        /// <summary>Everything the local player sent to the others, in order.</summary>
        public static readonly List<RelayedMessage> Sent = new List<RelayedMessage>();

        public static void RegisterHandler(string tag, Action<byte, byte[]> handler)
        {
            if (Handlers.ContainsKey(tag)) throw new InvalidOperationException("A message handler named " + tag + " is already registered.");
            Handlers[tag] = handler;
        }

        public static void SendToOthers(string tag, byte[] data)
        {
            if (!NetworkInfo.HasServer) throw new InvalidOperationException("No session runs.");
            Sent.Add(new RelayedMessage(tag, (byte[])data.Clone()));
        }

        /// <summary>A message arrives from the player with that small id.</summary>
        public static void Receive(byte senderSmallId, string tag, byte[] data)
        {
            if (Handlers.TryGetValue(tag, out Action<byte, byte[]> handler)) handler(senderSmallId, data);
        }
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        /// <summary>Raised when another player joins the session.</summary>
        public static Action<LabFusion.Player.PlayerID> OnPlayerJoined;
    }
}
