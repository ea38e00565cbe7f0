using System;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

namespace Ralnoza
{
    /// <summary>
    /// Carries injuries, wounds, sound cues and hits between the players of a LabFusion session.
    /// A message is a kind byte followed by that kind's fields, in the order its layout lists them.
    /// The sender is the small id that Fusion reports, never a field of the message.
    /// </summary>
    internal static class FusionLimbSync
    {
        private const string MessageTag = "Ralnoza.LimbSync";

        internal enum Kind : byte
        {
            LimbState = 1,
            BoneState = 2,
            Wound = 3,
            WoundFade = 4,
            Sound = 5,
            DamageHit = 6,
            TeamRelation = 7,
            AimLockCue = 8
        }

        /// <summary>
        /// Field types per kind: b byte, i int, u uint, f float, z bool, v Vector3. Writing and reading
        /// both follow this table, so the two sides cannot drift apart.
        /// </summary>
        private static readonly Dictionary<Kind, string> Layouts = new()
        {
            [Kind.LimbState] = "bbf",
            [Kind.BoneState] = "izf",
            [Kind.Wound] = "uivvffz",
            [Kind.WoundFade] = "uf",
            [Kind.Sound] = "bv",
            [Kind.DamageHit] = "bubfivv",
            [Kind.TeamRelation] = "bbz",
            [Kind.AimLockCue] = "b"
        };

        private static uint _nextDamageEventId;
        private static bool _loggedReceiveFailure;

        /// <summary>
        /// Registers the message handler and rebroadcasts the standing injuries to each player who
        /// joins. Throws when Fusion refuses the registration.
        /// </summary>
        public static void Install()
        {
            MessageRelay.RegisterHandler(MessageTag, OnMessage);
            MultiplayerHooking.OnPlayerJoined += _ => DamageHooks.BroadcastActiveLimbStates();
        }

        public static void Broadcast(byte group, byte state, float remaining)
            => Send(Kind.LimbState, group, state, remaining);

        public static void BroadcastBoneState(int boneId, bool hidden, float remaining)
            => Send(Kind.BoneState, boneId, hidden, remaining);

        /// <summary>The three visual flags ride in the top bits of the wound id.</summary>
        public static void BroadcastWound(uint woundId, int boneId, Vector3 localPosition, Vector3 localNormal, float severity,
            float remaining, bool remove, bool boneSpur, bool stumpGore, bool smallStumpGore)
        {
            uint idWithFlags = woundId & ~DamageHooks.WoundWireFlags;
            if (boneSpur) idWithFlags |= DamageHooks.BoneSpurWoundFlag;
            if (stumpGore) idWithFlags |= DamageHooks.StumpGoreWoundFlag;
            if (smallStumpGore) idWithFlags |= DamageHooks.SmallStumpGoreWoundFlag;
            Send(Kind.Wound, idWithFlags, boneId, localPosition, localNormal, severity, remaining, remove);
        }

        public static void BroadcastWoundFade(uint woundId, float duration)
            => Send(Kind.WoundFade, woundId, duration);

        public static void BroadcastSound(byte cue, Vector3 position)
            => Send(Kind.Sound, cue, position);

        /// <summary>Each hit takes this sender's next event id, which receivers use to drop repeats.</summary>
        public static void BroadcastRemoteDamageHit(byte targetOwnerId, byte part, float damage, int boneId, Vector3 localPosition, Vector3 localDirection)
        {
            if (!NetworkInfo.HasServer) return;
            Send(Kind.DamageHit, targetOwnerId, ++_nextDamageEventId, part, damage, boneId, localPosition, localDirection);
        }

        /// <summary>With no session running nothing is sent.</summary>
        private static void Send(Kind kind, params object[] fields)
        {
            if (!NetworkInfo.HasServer) return;
            MessageRelay.SendToOthers(MessageTag, Write(kind, fields));
        }

        internal static byte[] Write(Kind kind, params object[] fields)
        {
            string layout = Layouts[kind];
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            for (int i = 0; i < layout.Length; i++)
            {
                switch (layout[i])
                {
                    case 'b': writer.Write(Convert.ToByte(fields[i])); break;
                    case 'i': writer.Write(Convert.ToInt32(fields[i])); break;
                    case 'u': writer.Write(Convert.ToUInt32(fields[i])); break;
                    case 'f': writer.Write(Convert.ToSingle(fields[i])); break;
                    case 'z': writer.Write((bool)fields[i]); break;
                    case 'v':
                        Vector3 v = (Vector3)fields[i];
                        writer.Write(v.x); writer.Write(v.y); writer.Write(v.z);
                        break;
                }
            }
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>False for an empty, short or unknown message.</summary>
        internal static bool TryRead(byte[] data, out Kind kind, out object[] fields)
        {
            kind = 0;
            fields = null;
            if (data == null || data.Length == 0 || !Layouts.TryGetValue((Kind)data[0], out string layout)) return false;
            kind = (Kind)data[0];
            fields = new object[layout.Length];
            using var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            try
            {
                for (int i = 0; i < layout.Length; i++)
                {
                    fields[i] = layout[i] switch
                    {
                        'b' => reader.ReadByte(),
                        'i' => reader.ReadInt32(),
                        'u' => reader.ReadUInt32(),
                        'f' => reader.ReadSingle(),
                        'z' => reader.ReadBoolean(),
                        _ => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                    };
                }
            }
            catch (EndOfStreamException) { return false; }
            return true;
        }

        private static void OnMessage(byte sender, byte[] data)
        {
            // Nothing thrown here reaches Fusion; a bad message is dropped.
            try
            {
                if (!TryRead(data, out Kind kind, out object[] f)) return;
                switch (kind)
                {
                    case Kind.LimbState:
                        DamageHooks.ReceiveNetworkLimbState(sender, (byte)f[0], (byte)f[1], (float)f[2]);
                        break;
                    case Kind.BoneState:
                        DamageHooks.ReceiveNetworkBoneState(sender, (int)f[0], (bool)f[1], (float)f[2]);
                        break;
                    case Kind.Wound:
                        DamageHooks.ReceiveNetworkWound(sender, (uint)f[0], (int)f[1], (Vector3)f[2], (Vector3)f[3], (float)f[4], (float)f[5], (bool)f[6]);
                        break;
                    case Kind.WoundFade:
                        DamageHooks.ReceiveNetworkWoundFade(sender, (uint)f[0], (float)f[1]);
                        break;
                    case Kind.Sound:
                        AudioFeedback.ReceiveNetworkCue(sender, (byte)f[0], (Vector3)f[1]);
                        break;
                    case Kind.DamageHit:
                        DamageHooks.ReceiveNetworkDamageHit(sender, (byte)f[0], (uint)f[1], (byte)f[2], (float)f[3], (int)f[4], (Vector3)f[5], (Vector3)f[6]);
                        break;
                    case Kind.TeamRelation:
                        TeamIndicator.ReceiveTeamRelation((byte)f[0], (byte)f[1], (bool)f[2]);
                        break;
                    case Kind.AimLockCue:
                        AudioFeedback.ReceiveTeammateAimLockCue((byte)f[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (_loggedReceiveFailure) return;
                _loggedReceiveFailure = true;
                MelonLogger.Warning("A RalnoZa Fusion message was dropped: " + ex.Message);
            }
        }
    }
}
