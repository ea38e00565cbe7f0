/*
 * Tracks which players have paired up as teammates and draws a floating diamond marker above each
 * teammate. ReceiveTeamRelation stores directed owner-teammate pairs and keeps a count of
 * relations per player. Tick refreshes at most every half second: it resolves rigs for counted
 * players, drops relations whose members stay absent, and creates or destroys markers. Every frame
 * it places each marker above its anchor, facing the local view. Clear tears down all state,
 * including the shared material.
 */
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ralnoza;

internal static class TeamIndicator
{
    /// <summary>
    /// Each entry packs an ordered pair as ownerId * 256 + teammateId, so owner 3 and teammate 7
    /// give 775; &gt;&gt; 8 and &amp; 255 recover 3 and 7.
    /// </summary>
    private static readonly HashSet<int> Relations = new();
    /// <summary>
    /// Time each relation was selected; it keeps a new relation alive for 10 seconds while its
    /// players are not yet present.
    /// </summary>
    private static readonly Dictionary<int, float> RelationTimes = new();
    /// <summary>
    /// Number of stored relations a player appears in, as owner or teammate; a player is treated as
    /// a teammate only while this is above zero.
    /// </summary>
    private static readonly Dictionary<byte, int> TeamMemberCounts = new();
    private static readonly Dictionary<byte, Marker> Markers = new();
    private static readonly Dictionary<byte, Il2CppSLZ.Marrow.RigManager> ActivePlayers = new();
    /// <summary>
    /// Reused buffer so relations are removed after enumerating Relations, which cannot change
    /// while it is being iterated.
    /// </summary>
    private static readonly List<int> StaleRelations = new();
    private static Material _material;
    private static float _nextRefreshTime;

    private sealed class Marker
    {
        public Il2CppSLZ.Marrow.RigManager Rig;
        public Transform Anchor;
        public GameObject Root;
        public LineRenderer Outline;
        public LineRenderer Diamond;
        public LineRenderer Glyph;
    }

    public static void ReceiveTeamRelation(byte ownerId, byte teammateId, bool selected)
    {
        // A player cannot pair with themself, which also keeps one id from being counted twice for
        // a single relation.
        if (ownerId == teammateId)
        {
            return;
        }

        int relationId = ownerId * 256 + teammateId;
        if (selected)
        {
            // Duplicate selections, and removals of unknown pairs, return early so the counts stay
            // balanced with the set.
            if (!Relations.Add(relationId))
            {
                return;
            }
            RelationTimes[relationId] = Time.unscaledTime;
            ChangeMemberCount(ownerId, 1);
            ChangeMemberCount(teammateId, 1);
        }
        else
        {
            if (!Relations.Remove(relationId))
            {
                return;
            }
            RelationTimes.Remove(relationId);
            ChangeMemberCount(ownerId, -1);
            ChangeMemberCount(teammateId, -1);
        }
        // Zeroing the timer makes the next Tick refresh markers at once.
        _nextRefreshTime = 0f;
    }

    private static void ChangeMemberCount(byte playerId, int delta)
    {
        TeamMemberCounts.TryGetValue(playerId, out int current);
        current += delta;
        // Entries that reach zero are removed rather than stored, so ContainsKey means the player
        // has at least one relation.
        if (current > 0)
        {
            TeamMemberCounts[playerId] = current;
        }
        else
        {
            TeamMemberCounts.Remove(playerId);
        }
    }

    public static void Tick()
    {
        if (!RalnozaMod.Enabled)
        {
            DestroyMarkers();
            return;
        }

        if (Time.unscaledTime >= _nextRefreshTime)
        {
            // The timer is set before refreshing; if the refresh drops stale relations,
            // ReceiveTeamRelation zeroes it again and the next Tick refreshes once more.
            _nextRefreshTime = Time.unscaledTime + 0.5f;
            RefreshMarkers();
        }

        Transform head = BoneLib.Player.Head;
        Vector3 forward = head != null ? head.forward : Vector3.forward;
        Vector3 up = head != null ? head.up : Vector3.up;
        // Every marker gets the viewer's head rotation, so each flat diamond faces the player.
        Quaternion baseRotation = Quaternion.LookRotation(forward, up);
        foreach (var marker in Markers.Values)
        {
            if (marker.Root == null || marker.Anchor == null)
            {
                continue;
            }

            // Sits 0.24 units above the head bone, or above the rig root when no head bone was
            // found.
            marker.Root.transform.position = marker.Anchor.position + Vector3.up * 0.24f;
            marker.Root.transform.rotation = baseRotation;
        }
    }

    private static void RefreshMarkers()
    {
        ActivePlayers.Clear();
        // The local player is added so relations involving them count as present, though they
        // never get a marker.
        byte localId = PlayerIDManager.LocalSmallID;
        if (BoneLib.Player.RigManager != null)
        {
            ActivePlayers[localId] = BoneLib.Player.RigManager;
        }
        foreach (var teammateId in new List<byte>(TeamMemberCounts.Keys))
        {
            if (teammateId == localId)
            {
                continue;
            }
            try
            {
                // Players with no network entry, rig refs or rig are left out of ActivePlayers and
                // count as absent below.
                if (!NetworkPlayerManager.TryGetPlayer(teammateId, out NetworkPlayer networkPlayer) || networkPlayer == null || networkPlayer.RigRefs == null)
                {
                    continue;
                }
                if (networkPlayer.RigRefs.RigManager == null)
                {
                    continue;
                }
                ActivePlayers[teammateId] = networkPlayer.RigRefs.RigManager;
            }
            catch { }
        }

        StaleRelations.Clear();
        foreach (int relationId in Relations)
        {
            byte ownerId = (byte)(relationId >> 8);
            byte teammateId = (byte)(relationId & 255);
            // Recently selected relations are kept for a short while even if a member is not in play yet.
            if (ActivePlayers.ContainsKey(ownerId) && ActivePlayers.ContainsKey(teammateId))
            {
            }
            else if (RelationTimes.TryGetValue(relationId, out float selectedAt) && Time.unscaledTime - selectedAt < 10f)
            {
                continue;
            }
            else
            {
                // A relation with an absent member is queued for removal once it is 10 seconds old
                // or has no recorded time.
                StaleRelations.Add(relationId);
            }
        }
        foreach (int relationId in StaleRelations)
        {
            // Removal goes through ReceiveTeamRelation so both members' counts drop with the
            // relation.
            ReceiveTeamRelation((byte)(relationId >> 8), (byte)(relationId & 255), false);
        }
        var stale = new List<byte>();
        foreach (var item in Markers)
        {
            // A marker goes when its player is absent, has no rig, has no remaining relation, or
            // is the local player.
            if (!ActivePlayers.TryGetValue(item.Key, out var rig) || rig == null || !TeamMemberCounts.ContainsKey(item.Key) || item.Key == localId)
            {
                stale.Add(item.Key);
            }
        }
        foreach (var id in stale)
        {
            DestroyMarker(Markers[id]);
            Markers.Remove(id);
        }

        foreach (var item in ActivePlayers)
        {
            if (item.Key == localId || !TeamMemberCounts.ContainsKey(item.Key))
            {
                continue;
            }
            // An existing marker is kept only while it points at the same rig and its anchor is
            // still active in the hierarchy.
            if (Markers.TryGetValue(item.Key, out var existing)
                && existing.Rig == item.Value
                && existing.Anchor != null
                && existing.Anchor.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Replace the marker when its rig changed or its old anchor is no longer active.
            if (existing != null)
            {
                DestroyMarker(existing);
            }
            var newMarker = CreateMarker(item.Value);
            if (newMarker != null)
            {
                Markers[item.Key] = newMarker;
            }
        }
    }

    /// <summary>
    /// Builds a marker root with three child lines, anchored to the avatar's head bone or, failing
    /// that, the rig root. Returns null when no shader is found or any step throws.
    /// </summary>
    private static Marker CreateMarker(Il2CppSLZ.Marrow.RigManager rig)
    {
        if (rig == null)
        {
            return null;
        }

        try
        {
            var animator = rig.avatar != null ? rig.avatar.animator : null;
            Transform anchor = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (anchor == null)
            {
                anchor = rig.transform;
            }

            // Created once and shared by all markers until Clear destroys it.
            if (_material == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null)
                {
                    return null;
                }
                _material = new Material(shader);
                _material.name = "RalnoZa_TeammateMarkerMaterial";
                // Queue 5001 draws after the standard geometry queues. Where the shader exposes
                // them, ZTest Always and ZWrite off let the marker show through walls.
                _material.renderQueue = 5001;
                if (_material.HasProperty("_ZTest"))
                {
                    _material.SetInt("_ZTest", (int)CompareFunction.Always);
                }
                if (_material.HasProperty("_ZWrite"))
                {
                    _material.SetInt("_ZWrite", 0);
                }
                if (_material.HasProperty("_SrcBlend"))
                {
                    _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                }
                if (_material.HasProperty("_DstBlend"))
                {
                    _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                }
                if (_material.HasProperty("_Cull"))
                {
                    _material.SetInt("_Cull", (int)CullMode.Off);
                }
            }

            var root = new GameObject("RalnoZa_TeammateMarker");

            // The outline is twice the diamond's width over the same four points, leaving a dark
            // border around the cyan line.
            LineRenderer outline = CreateLine(root.transform, "Outline", new Color(0.005f, 0.04f, 0.08f, 0.96f), 0.040f, true);
            LineRenderer diamond = CreateLine(root.transform, "TeamDiamond", new Color(0.12f, 0.88f, 1.0f, 1f), 0.020f, true);
            LineRenderer glyph = CreateLine(root.transform, "TeamGlyph", new Color(0.94f, 1.0f, 1.0f, 1f), 0.014f, false);

            // Diamond corners lie 0.075 units from the center in local space; the looped lines
            // close back to the first corner.
            var vertices = new Vector3[]
            {
                new Vector3(-0.075f, 0f),
                new Vector3(0f, 0.075f),
                new Vector3(0.075f, 0f),
                new Vector3(0f, -0.075f)
            };
            outline.positionCount = vertices.Length;
            diamond.positionCount = vertices.Length;
            outline.SetPositions(vertices);
            diamond.SetPositions(vertices);

            // Three points of a downward-pointing triangle; the glyph line is not looped, so only
            // two sides are drawn.
            var arrow = new[]
            {
                new Vector3(-0.032f, 0.025f),
                new Vector3(0.032f, 0.025f),
                new Vector3(0f, -0.038f)
            };
            glyph.positionCount = 3;
            glyph.SetPositions(arrow);

            return new Marker { Rig = rig, Anchor = anchor, Root = root, Outline = outline, Diamond = diamond, Glyph = glyph };
        }
        catch (System.Exception exception)
        {
            MelonLogger.Warning("Fusion teammate marker could not be created: " + exception.Message);
            return null;
        }
    }

    private static LineRenderer CreateLine(Transform parent, string name, Color color, float width, bool loop)
    {
        var lineObject = new GameObject(name);
        lineObject.transform.SetParent(parent, false);
        var line = lineObject.AddComponent<LineRenderer>();
        // Local positions make the line follow the root, and View alignment turns its width toward
        // the camera.
        line.useWorldSpace = false;
        line.loop = loop;
        // CreateMarker sets the real count again before assigning positions.
        line.positionCount = loop ? 4 : 3;
        line.startWidth = width;
        line.endWidth = width;
        line.numCapVertices = 4;
        line.alignment = LineAlignment.View;
        line.sharedMaterial = _material;
        line.startColor = color;
        line.endColor = color;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sortingOrder = short.MaxValue;
        return line;
    }

    private static void DestroyMarker(Marker marker)
    {
        if (marker?.Root != null)
        {
            UnityEngine.Object.Destroy(marker.Root);
        }
    }

    private static void DestroyMarkers()
    {
        foreach (var marker in Markers.Values)
        {
            DestroyMarker(marker);
        }
        Markers.Clear();
    }

    /// <summary>
    /// Resets every collection and the timer so the next Tick starts from nothing; the material is
    /// recreated with the next marker.
    /// </summary>
    public static void Clear()
    {
        DestroyMarkers();
        Relations.Clear();
        RelationTimes.Clear();
        TeamMemberCounts.Clear();
        ActivePlayers.Clear();
        StaleRelations.Clear();
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
        }
        _material = null;
        _nextRefreshTime = 0f;
    }
}
