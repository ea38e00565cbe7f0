/*
 * Hooks the native player-damage receiver so each hit the local player takes updates limb, part
 * and finger injury state, broadcasts state changes over Fusion, applies limp physics and adds
 * wounds. Hits that land on another Fusion player's rig are turned into bone-local hit data and
 * sent out instead. Incoming network hits are deduplicated, then summed into per-owner damage
 * doses that expire over time. Those doses decide which remote bones to hide, which limb states to
 * apply, whether stump gore is shown and how each remote wound is placed. Install must run first,
 * since nothing here reacts to damage until its Harmony patches are in place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using HarmonyLib;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Ralnoza;

/// <summary>Game hit path plus temporary lightweight injury visuals.</summary>
internal static partial class DamageHooks
{
    // Manually spawned marks share one material and are nudged by Unity's dynamic
    // batcher. Keep the pool modest so many persistent marks cannot grow CPU/draw cost.
    private const int MaximumGroundBloodDrops = 96;
    // Blood must eventually disappear instead of accumulating as thousands of
    // decals, so marks are cleaned up quickly.
    private const float GroundBloodDropLifetime = 8f;
    private static Material _markMaterial;
    private static Material _boneSpurMaterial;
    private static Mesh _boneSpurMesh;
    private static Material[] _stumpGoreMaterials;
    private static Mesh _stumpGoreMesh;
    private static Texture2D _stumpGoreTexture;
    private static Texture2D _woundTexture;
    private static GameObject _bloodEmitterObject;
    private static ParticleSystem _bloodEmitter;
    private static Material _bloodParticleMaterial;
    private static Texture2D _bloodParticleTexture;
    private static int _bloodBurstsThisFrame;
    // Shrink the head bone instead of adding collision geometry, preserving normal
    // damage routing while removing injured heads from the visible model. The
    // injury is temporary and scale is restored after the bounded hide period.
    private static Transform _scaledHeadBone;
    private static Vector3 _headBoneOriginalScale;
    private static bool _headHidden;
    /// <summary>
    /// Set to true only when the Avatar LateUpdate patch in Install succeeds; it stays false if the
    /// method is not found or patching throws.
    /// </summary>
    private static bool _remoteAvatarLateUpdatePatched;
    private static float _nextLimbPhysicsWarning;
    private static uint _nextWoundId;
    // Kept only as a fallback for scripted damage sources; native damage uses the
    // authoritative PlayerDamageReceiver.ReceiveAttack method instead.
    private static float _lastObservedHealth;
    private static bool _hasObservedHealth;

    /// <summary>
    /// The top three bits of a wound id carry visual markers and are sent along with the id. Plain
    /// ids must keep them clear, as the ~WoundWireFlags mask on remote ids does.
    /// </summary>
    internal const uint BoneSpurWoundFlag = 0x80000000u;
    internal const uint StumpGoreWoundFlag = 0x40000000u;
    internal const uint SmallStumpGoreWoundFlag = 0x20000000u;
    /// <summary>
    /// Together the three flags make the mask 0xE0000000, which remote wound ids clear before any
    /// stump flag is OR-ed back in.
    /// </summary>
    internal const uint WoundWireFlags = BoneSpurWoundFlag | StumpGoreWoundFlag | SmallStumpGoreWoundFlag;

    /// <summary>Installs the player-damage hook.</summary>
    public static void Install()
    {
        // With no binding flags, GetMethod looks only at public members, and it throws if the name
        // is overloaded.
        MethodInfo original = typeof(PlayerDamageReceiver).GetMethod("ReceiveAttack");
        MethodInfo postfix = typeof(DamageHooks).GetMethod(nameof(ReceiveAttackPostfix),
            BindingFlags.Static | BindingFlags.NonPublic);
        // The damage hook is required, so Install throws here instead of carrying on with no
        // damage tracking at all.
        if (original == null || postfix == null) throw new InvalidOperationException("BONELAB player damage hook was not found.");
        // A Harmony postfix runs after the native ReceiveAttack finishes, so native damage
        // handling is left unchanged and this code only reacts to it.
        _harmony.Patch(original, postfix: new HarmonyMethod(postfix));

        // BONELAB rebuilds the generic avatar late in its skinning update. A
        // postfix here lets the remote avatar's existing hide scale survive
        // that rebuild while missing limbs remain absent.
        try
        {
            // This second patch is optional: a missing method just skips it, and any exception is
            // logged as a warning rather than failing Install.
            MethodInfo avatarLateUpdate = typeof(Il2CppSLZ.VRMK.Avatar).GetMethod("LateUpdate",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo avatarPostfix = typeof(DamageHooks).GetMethod(nameof(AvatarLateUpdatePostfix),
                BindingFlags.Static | BindingFlags.NonPublic);
            if (avatarLateUpdate != null && avatarPostfix != null)
            {
                _harmony.Patch(avatarLateUpdate, postfix: new HarmonyMethod(avatarPostfix));
                _remoteAvatarLateUpdatePatched = true;
            }
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("Fusion broken-limb pose sync could not hook avatar LateUpdate: " + exception.Message);
        }
    }

    /// <summary>
    /// Harmony fills __instance with the receiver that was hit, and fills attack by matching the
    /// parameter name. Local hits run in this order: snapshot the limb state, register limb, digit
    /// and part damage, broadcast any state change, apply limp physics, then add a wound.
    /// </summary>
    private static void ReceiveAttackPostfix(PlayerDamageReceiver __instance, Attack attack)
    {
        try
        {
            RigManager rig = Player.RigManager;
            if (!RalnozaMod.Enabled || rig == null || __instance == null) return;
            // A receiver whose health object is not the local rig's belongs to some other rig, so
            // the hit is routed to the remote-player path and this method returns.
            if (__instance.health != rig.health)
            {
                // A Fusion networked player uses the same native receiver API, but
                // its health belongs to a remote player. Never credit that hit to
                // the local player.
                BloodTransfer.OnPlayerImpact(attack);
                // Fusion does not replicate mutation of this local receiver to the
                // sender's own remote avatar. Broadcast the same native hit so the
                // player sees the body they hit damaged and breakable.
                TryBroadcastRemotePlayerDamage(__instance, attack);
                return;
            }
            PlayerDamageReceiver.BodyPart hitLocation = MapHitPart(__instance.bodyPart);
            LimbGroup group = MapPart(hitLocation);
            // A null attack returns only after the part mapping is done, and before any injury
            // state changes.
            if (attack == null) return;

            // This snapshot is compared after all registration steps, so a broadcast is sent only
            // when the packed limb state really changed. Groups that cannot sync use 0 and never
            // broadcast.
            byte previousLimbState = IsSyncableLimb(group) ? GetLimbState(group) : (byte)0;
            bool injuriesEnabled = RalnozaMod.InjuriesEnabled;
            bool trackingEnabled = RalnozaMod.InjuryStateTrackingEnabled;
            // Limb damage is registered only while state tracking is on. Hand hits pass false as
            // the last argument; they are handled by the finger branch below when finger injuries
            // are enabled.
            bool catastrophic = trackingEnabled && RegisterLimbDamage(rig, group, attack.damage, injuriesEnabled && !IsHandPart(hitLocation));
            if (injuriesEnabled && RalnozaMod.FingerInjuriesEnabled && IsHandPart(hitLocation))
                catastrophic |= RegisterDigitDamage(rig, __instance, hitLocation, attack);
            // Part damage is skipped once a syncable limb is detached. Groups that cannot sync
            // always go through.
            if (injuriesEnabled && (!IsSyncableLimb(group) || !Injuries[(int)group].Detached))
            {
                bool removedSection = RegisterPartDamage(rig, hitLocation, attack.damage);
                catastrophic |= removedSection;
                // Losing a section of a limb that supports limping forces the limb to both limp
                // and broken, and starts its timed recovery.
                if (removedSection && ShouldLimpOnSectionLoss(hitLocation) && IsSyncableLimb(group))
                {
                    Injury injury = Injuries[(int)group];
                    injury.Limp = true;
                    injury.Broken = true;
                    ScheduleBrokenLimbRecovery(injury);
                }
                
                // This runs on every hit to a broken syncable limb, not only the one that broke
                // it, so hidden parts and their wounds keep tracking the limb's current ExpiresAt.
                if (IsSyncableLimb(group) && Injuries[(int)group].Broken) SyncLimbPartRecovery(group, Injuries[(int)group].ExpiresAt);
            }
            if (trackingEnabled && IsSyncableLimb(group) && previousLimbState != GetLimbState(group)) BroadcastLimbState(group);
            if (RalnozaMod.LimbDamageLimpPhysicsEnabled && IsSyncableLimb(group) && Injuries[(int)group].Limp)
                ApplyLimbPhysics(rig, group, Injuries[(int)group].Broken);
            // The catastrophic flag collected above is passed on, so the wound reflects the worst
            // result of this hit.
            if (RalnozaMod.BleedingEnabled || RalnozaMod.WoundMarksEnabled) AddWound(__instance, rig, attack, catastrophic);
        }
        catch (Exception ex)
        {
            // Exceptions are caught and logged so a failure here cannot escape into the native
            // damage call.
            MelonLogger.Warning("Damage hook skipped an injury update: " + ex.Message);
        }
    }

    /// <summary>Maps native hit data onto the target's remote Avatar bone and broadcasts it.</summary>
    private static void TryBroadcastRemotePlayerDamage(PlayerDamageReceiver receiver, Attack attack)
    {
        // Hits with zero or negative damage are never broadcast.
        if (receiver == null || attack == null || attack.damage <= 0f || !RalnozaMod.Enabled) return;
        try
        {
            RigManager targetRig = receiver.GetComponentInParent<RigManager>();
            // Only rigs that Fusion tracks as network players, other than the local rig, get a
            // broadcast.
            if (targetRig == null || targetRig == Player.RigManager || !NetworkPlayerManager.HasPlayer(targetRig))
                return;
            if (!TryGetFusionOwnerId(targetRig, out byte ownerId)) return;

            PlayerDamageReceiver.BodyPart hitPart = MapHitPart(receiver.bodyPart);
            Avatar avatar = targetRig.avatar;
            Collider hitCollider = receiver.GetComponent<Collider>();
            // The point on the hit collider nearest the attack origin stands in for the contact
            // point. Without a collider, the receiver's own position is used.
            Vector3 hitPoint = hitCollider != null ? hitCollider.ClosestPoint(attack.origin) : receiver.transform.position;
            int boneId = FindRemoteHitBone(avatar, hitPart);
            // Native person colliders are grouped by major body region. Keep the
            // whole-body filter, then send the closest individual finger so distal
            // stumps/injuries can appear precisely on the remote Avatar too.
            if (IsHandPart(hitPart) && TryFindClosestRemoteFinger(avatar, hitPart, hitPoint, out HumanBodyBones remoteFinger))
                boneId = (int)remoteFinger;
            // The LastBone sentinel and other out-of-range ids fall
            // back to the avatar or rig transform below.
            Transform avatarBone = avatar != null && avatar.animator != null && boneId >= 0 && boneId < (int)HumanBodyBones.LastBone
                ? avatar.animator.GetBoneTransform((HumanBodyBones)boneId)
                : null;

            // Direction falls back in steps: the attack normal if it is non-zero, then the
            // reversed attack direction, then receiver-to-hit-point, then world up. For example,
            // with no collider and both vectors zero, hitPoint equals the receiver position, so
            // the result is Vector3.up.
            Vector3 direction = attack.normal.sqrMagnitude > 0.001f ? attack.normal.normalized : -attack.direction.normalized;
            if (direction.sqrMagnitude < 0.001f) direction = (hitPoint - receiver.transform.position).normalized;
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.up;
            if (avatarBone == null) avatarBone = avatar != null ? avatar.transform : targetRig.transform;
            // Position and direction are stored in the chosen bone's local space, so receivers can
            // rebuild them on their own copy of the avatar whatever its pose. The point is first
            // nudged 4 mm along the direction.
            Vector3 localPos = avatarBone.InverseTransformPoint(hitPoint + direction * 0.004f);
            Vector3 localDir = avatarBone.InverseTransformDirection(direction).normalized;
            // The kill check runs after the broadcast, using the target rig's current health.
            FusionLimbSync.BroadcastRemoteDamageHit(ownerId, (byte)hitPart, attack.damage, boneId, localPos, localDir);
            ConfirmFusionPlayerKill(targetRig, attack);
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("Fusion hit could not be mapped to a remote player: " + exception.Message);
        }
    }

    /// <summary>
    /// The owner id is cached by rig instance id, so only the first hit on a given rig needs the
    /// full scan.
    /// </summary>
    private static bool TryGetFusionOwnerId(RigManager targetRig, out byte ownerId)
    {
        ownerId = 0;
        if (targetRig == null) return false;
        int rigId = targetRig.GetInstanceID();
        if (RemoteOwnerIdsByRig.TryGetValue(rigId, out ownerId)) return true;
        // An int counter is used because a byte counter running up to byte.MaxValue would wrap to
        // 0 and never end. Exceptions for any single candidate are swallowed, and the scan moves
        // on.
        for (int candidate = 0; candidate <= byte.MaxValue; candidate++)
        {
            try
            {
                if (!NetworkPlayerManager.TryGetPlayer((byte)candidate, out NetworkPlayer networkPlayer)
                    || networkPlayer == null || networkPlayer.RigRefs == null
                    || networkPlayer.RigRefs.RigManager != targetRig) continue;
                ownerId = (byte)candidate;
                RemoteOwnerIdsByRig[rigId] = ownerId;
                return true;
            }
            catch { }
        }
        return false;
    }

    private static void ConfirmFusionPlayerKill(RigManager targetRig, Attack attack)
    {
        try
        {
            // A target with more than 0.01 health is still alive, so no kill feedback is given.
            if (targetRig == null || targetRig.health == null || targetRig.health.curr_Health > 0.01f) return;
            if (!NetworkPlayerManager.TryGetPlayer(targetRig, out NetworkPlayer networkPlayer)
                || networkPlayer == null || networkPlayer.PlayerID == null) return;

            // A heavy-but-survived hit must not sound like a kill, so current
            // health is checked above before the kill feedback is emitted.
            ulong platformId = networkPlayer.PlayerID.PlatformID;
            // Platform id 0 is treated as unknown. HashSet.Add returns false for a player already
            // confirmed, so the kill sound plays once per player until ClearKillTracking runs.
            if (platformId == 0 || !ConfirmedRemotePlayerKills.Add(platformId)) return;
            Vector3 position = attack != null ? attack.origin : targetRig.transform.position;
            AudioFeedback.EmitKill(position);
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("Fusion player death could not be confirmed: " + exception.Message);
        }
    }

    /// <summary>Clears per-round confirmed kill tracking.</summary>
    public static void ClearKillTracking() => ConfirmedRemotePlayerKills.Clear();

    /// <summary>Applies a native BoneLib player hit replicated through Fusion to the target's Avatar.</summary>
    public static void ReceiveNetworkDamageHit(byte sourceOwnerId, byte targetOwnerId, uint eventId,
        byte partId, float damage, int boneId, Vector3 localPosition, Vector3 localNormal)
    {
        // Self-hits, hits aimed at the local player and non-positive damage are dropped before any
        // dedup state changes.
        if (!RalnozaMod.Enabled || sourceOwnerId == targetOwnerId || targetOwnerId == LabFusion.Player.PlayerIDManager.LocalSmallID
            || damage <= 0f) return;
        // The source owner fills the upper 32 bits and the uint event id the lower 32. For
        // example, source 3 with event 10 gives 0x000000030000000A, so equal event ids from
        // different senders never collide.
        long receivedId = ((long)sourceOwnerId << 32) | eventId;
        if (!ReceivedRemoteHitIds.Add(receivedId)) return;
        ReceivedRemoteHitOrder.Enqueue(receivedId);
        // Keep only recent event IDs so duplicate deliveries are ignored without
        // the set growing without bound.
        while (ReceivedRemoteHitOrder.Count > 256)
            ReceivedRemoteHitIds.Remove(ReceivedRemoteHitOrder.Dequeue());
        PlayerDamageReceiver.BodyPart remotePart = (PlayerDamageReceiver.BodyPart)partId;
        LimbGroup remoteGroup = MapPart(remotePart);
        // Dose keys are unique per owner: part ids are bytes below 256, and digit keys use a
        // stride of 128, which is above HumanBodyBones.LastBone (55).
        RemoteDamageDose partDose = AddRemoteDose(RemotePartDamage, targetOwnerId * 256 + partId, damage);
        RemoteDamageDose limbDose = AddRemoteDose(RemoteLimbDamage, targetOwnerId * 8 + (int)remoteGroup, damage);
        bool hide = false;
        bool remoteCue = false;
        bool hideAppliedNow = false;
        // This branch runs only when the sender resolved a specific finger bone, which
        // TryBroadcastRemotePlayerDamage does for hand hits.
        if (RalnozaMod.InjuriesEnabled && RalnozaMod.FingerInjuriesEnabled && IsHandPart(remotePart)
            && IsFingerBone((HumanBodyBones)boneId))
        {
            RemoteDamageDose dose = AddRemoteDose(RemoteDigitDamage, targetOwnerId * 128 + boneId, damage);
            if (dose.Damage >= RalnozaMod.FingerBreakThreshold)
            {
                // HideApplied makes the bone hide once per dose window. Later hits in the same
                // window still set hide and remoteCue, but they do not hide it again.
                if (!dose.HideApplied)
                {
                    ReceiveNetworkBoneState(targetOwnerId, boneId, true, RalnozaMod.InjuryDuration);
                    dose.HideApplied = true;
                    hideAppliedNow = true;
                }
                hide = true;
                remoteCue = true;
            }
        }
        if (RalnozaMod.InjuriesEnabled && RalnozaMod.HideLimbPartsOnSevere
            && (IsHideablePart(remotePart) || IsCorePart(remotePart) || remotePart == PlayerDamageReceiver.BodyPart.Head))
        {
            float hideThreshold = remotePart == PlayerDamageReceiver.BodyPart.Head
                ? RalnozaMod.HeadHideThreshold : GetPartHideThreshold(remotePart);
            // The head has its own threshold, and it also needs HideHeadOnSevere.
            if (partDose.Damage >= hideThreshold && (remotePart != PlayerDamageReceiver.BodyPart.Head || RalnozaMod.HideHeadOnSevere))
            {
                if (!partDose.HideApplied)
                {
                    HideRemotePart(targetOwnerId, remotePart, RalnozaMod.InjuryDuration);
                    partDose.HideApplied = true;
                    hideAppliedNow = true;
                }
                hide = true;
            }
        }
        // Whole-limb loss hides the limb's root part for the full broken-limb recovery delay plus
        // duration, rather than the shorter injury duration.
        if (RalnozaMod.WholeLimbLossEnabled && IsSyncableLimb(remoteGroup)
            && limbDose.Damage >= RalnozaMod.WholeLimbHideThreshold)
        {
            var limbRoot = GetLimbRootPart(remoteGroup);
            if (!limbDose.HideApplied)
            {
                HideRemotePart(targetOwnerId, limbRoot,
                    RalnozaMod.BrokenLimbRecoveryDelay + RalnozaMod.BrokenLimbRecoveryDuration);
                limbDose.HideApplied = true;
                hideAppliedNow = true;
            }
            hide = true;
        }
        // A remote limb breaks by either hit count or total damage, but it limps only by hit
        // count.
        bool remoteBreak = limbDose.HitCount >= RalnozaMod.BreakAfterHits
            || limbDose.Damage >= RalnozaMod.LimbBreakDamageThreshold;
        bool remoteLimp = limbDose.HitCount >= RalnozaMod.LimpAfterHits;
        if (RalnozaMod.InjuryStateTrackingEnabled && IsSyncableLimb(remoteGroup) && (remoteLimp || remoteBreak))
        {
            // The bits match GetLimbState: 1 is limp and 2 is broken. For example, a broken limb
            // sends 3. The detached bit 4 is never set on this path.
            byte remoteState = (byte)(1 | (remoteBreak ? 2 : 0));
            float remoteDuration = remoteBreak
                ? RalnozaMod.BrokenLimbRecoveryDelay + RalnozaMod.BrokenLimbRecoveryDuration
                : RalnozaMod.LimpDuration;
            ReceiveNetworkLimbState(targetOwnerId, (byte)remoteGroup, remoteState, remoteDuration);
        }
        if (!limbDose.SnapPlayed && remoteBreak && IsSyncableLimb(remoteGroup)) limbDose.SnapPlayed = true;

        // These defaults, with the LastBone sentinel, stay in place whenever no stump data is
        // found.
        int wireBoneId = (int)HumanBodyBones.LastBone;
        Vector3 wireWorldPosition = Vector3.zero;
        Vector3 wireLocalPosition = Vector3.zero;
        Vector3 wireLocalNormal = Vector3.up;
        // Stump gore is placed only on the hit that newly applied a hide. It is anchored on the
        // limb root if the whole-limb threshold is reached, otherwise on the hit part, and on the
        // finger bone only when the finger cue fired.
        bool stumpGore = hide && hideAppliedNow
            && TryGetRemoteStumpData(targetOwnerId,
                IsSyncableLimb(remoteGroup) && limbDose.Damage >= RalnozaMod.WholeLimbHideThreshold
                    ? GetLimbRootPart(remoteGroup) : remotePart,
                remoteCue ? boneId : -1,
                out wireBoneId, out wireWorldPosition,
                out wireLocalPosition, out wireLocalNormal);
        // A stump overrides the sender's placement, so the wound sits at the cut instead of at the
        // impact point.
        if (stumpGore)
        {
            boneId = wireBoneId;
            localPosition = wireLocalPosition;
            localNormal = wireLocalNormal;
        }
        if (hideAppliedNow)
        {
            // The cue position falls back in steps: the stump position, then the hit bone (or
            // Chest when the id is out of range), then the limb's cue position.
            Vector3 remoteCuePos = stumpGore ? wireWorldPosition
                : (TryGetRemoteBonePosition(targetOwnerId, boneId >= 0 && boneId < (int)HumanBodyBones.LastBone ? (HumanBodyBones)boneId : HumanBodyBones.Chest, out Vector3 remoteBonePos)
                ? remoteBonePos : GetRemoteLimbCuePosition(targetOwnerId, remoteGroup));
            AudioFeedback.PlayRemoteVisualCue(AudioFeedback.LimbLossCue, remoteCuePos);
        }
        // A stump is always 8. Otherwise the scale is 1 + damage/15, clamped to 1..4. For example,
        // damage 30 gives 3, and damage 60 would give 5 but is clamped to 4.
        float severityScale = stumpGore ? 8f : Mathf.Clamp(1f + damage / 15f, 1f, 4f);
        float bleedLifetime = stumpGore ? RalnozaMod.SeveredBleedDuration : RalnozaMod.WoundLifetime;
        // The sender is shifted into the high byte so equal event ids from different senders give
        // different wound ids. The three flag bits are then cleared, even where a large owner id
        // reached them.
        uint remoteWoundId = (eventId ^ ((uint)sourceOwnerId << 24)) & ~WoundWireFlags;
        if (stumpGore) remoteWoundId |= StumpGoreWoundFlag;
        if (stumpGore && remoteCue) remoteWoundId |= SmallStumpGoreWoundFlag;
        ReceiveNetworkWound(targetOwnerId, remoteWoundId, boneId, localPosition, localNormal,
            severityScale, bleedLifetime, false, true);
    }

    private static RemoteDamageDose AddRemoteDose(Dictionary<int, RemoteDamageDose> doses, int key, float damage)
    {
        // A dose is replaced when it is missing or has expired. Each hit pushes the expiry to now
        // plus LimpDuration, so hits spaced closer than that keep adding up.
        if (!doses.TryGetValue(key, out RemoteDamageDose dose) || Time.time >= dose.ExpiresAt)
        {
            dose = new RemoteDamageDose();
            doses[key] = dose;
        }
        // Negative damage is clamped to zero, but it still counts as a hit.
        dose.Damage += Mathf.Max(0f, damage);
        dose.HitCount++;
        dose.ExpiresAt = Time.time + RalnozaMod.LimpDuration;
        return dose;
    }

    private static void HideRemotePart(byte ownerId, PlayerDamageReceiver.BodyPart part, float duration)
    {
        // Core parts hide each bone in their set, the head hides the Head bone, and any other part
        // hides its single hide bone.
        if (IsCorePart(part))
        {
            foreach (HumanBodyBones bone in GetCoreHideBones(part)) ReceiveNetworkBoneState(ownerId, (int)bone, true, duration);
            return;
        }
        HumanBodyBones bodyBone = part == PlayerDamageReceiver.BodyPart.Head ? HumanBodyBones.Head : GetHideBone(part);
        ReceiveNetworkBoneState(ownerId, (int)bodyBone, true, duration);
    }

    private static bool TryGetRemoteBonePosition(byte ownerId, HumanBodyBones boneId, out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            // Any missing player, rig, avatar or bone returns false; exceptions also return false.
            if (!NetworkPlayerManager.TryGetPlayer(ownerId, out NetworkPlayer networkPlayer)
                || networkPlayer == null || networkPlayer.RigRefs == null) return false;
            RigManager rig = networkPlayer.RigRefs.RigManager;
            Animator animator = rig != null && rig.avatar != null ? rig.avatar.animator : null;
            Transform bone = animator != null ? animator.GetBoneTransform(boneId) : null;
            if (bone == null) return false;
            position = bone.position;
            return true;
        }
        catch { return false; }
    }

    private static bool TryGetRemoteStumpData(byte ownerId, PlayerDamageReceiver.BodyPart part,
        out int boneId, out Vector3 worldPosition, out Vector3 localPosition, out Vector3 localNormal)
        => TryGetRemoteStumpData(ownerId, part, -1, out boneId, out worldPosition,
            out localPosition, out localNormal);

    /// <summary>
    /// An anchor and an outward normal are picked from one of three cases (finger, head, or other
    /// part). The nearest humanoid bone to the anchor is then found, and the stump point and normal
    /// are returned in that bone's local space.
    /// </summary>
    private static bool TryGetRemoteStumpData(byte ownerId, PlayerDamageReceiver.BodyPart part, int specificBoneId,
        out int boneId, out Vector3 worldPosition, out Vector3 localPosition, out Vector3 localNormal)
    {
        boneId = (int)HumanBodyBones.LastBone;
        worldPosition = Vector3.zero;
        localPosition = Vector3.zero;
        localNormal = Vector3.up;
        try
        {
            if (!NetworkPlayerManager.TryGetPlayer(ownerId, out NetworkPlayer networkPlayer)
                || networkPlayer == null || networkPlayer.RigRefs == null) return false;
            RigManager rig = networkPlayer.RigRefs.RigManager;
            Avatar avatar = rig != null ? rig.avatar : null;
            Animator animator = avatar != null ? avatar.animator : null;
            if (animator == null) return false;

            Transform anchor;
            // For a finger, the anchor is the parent hand, or the digit's parent. The normal
            // points from the avatar root out toward the digit.
            if (specificBoneId >= 0 && IsFingerBone((HumanBodyBones)specificBoneId))
            {
                Transform digit = animator.GetBoneTransform((HumanBodyBones)specificBoneId);
                if (digit == null) return false;
                HumanBodyBones parentHand = MapPart(part) == LimbGroup.LeftArm
                    ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand;
                Transform hand = animator.GetBoneTransform(parentHand);
                anchor = hand ?? (digit.parent != null ? digit.parent : digit);
                worldPosition = digit.position;
                Vector3 towardAvatar = worldPosition - avatar.transform.position;
                localNormal = towardAvatar.normalized;
            }
            else if (part == PlayerDamageReceiver.BodyPart.Head)
            {
                Transform chest = animator.GetBoneTransform(HumanBodyBones.Neck)
                    ?? animator.GetBoneTransform(HumanBodyBones.UpperChest)
                    ?? animator.GetBoneTransform(HumanBodyBones.Chest);
                if (chest == null) return false;
                anchor = chest.parent != null ? chest.parent : chest;
                // The head stump sits 2.5 cm below the neck (or chest) along its down axis, facing
                // down.
                worldPosition = chest.position - chest.up * 0.025f;
                localNormal = -chest.up;
            }
            else
            {
                Transform bone = GetPartBone(avatar, part);
                anchor = GetStumpAnchor(avatar, part) ?? bone;
                if (anchor == null) return false;
                worldPosition = bone != null ? bone.position : anchor.position;
                localNormal = (worldPosition - avatar.transform.position).normalized;
                // When the part sits at the avatar root and the normal is near zero, the anchor's
                // up axis is used instead.
                if (localNormal.sqrMagnitude < 0.001f) localNormal = anchor.up;
            }

            Transform closest = null;
            float closestDistance = float.MaxValue;
            for (int candidateId = (int)HumanBodyBones.Hips; candidateId < (int)HumanBodyBones.LastBone; candidateId++)
            {
                Transform candidate;
                try { candidate = animator.GetBoneTransform((HumanBodyBones)candidateId); }
                catch { continue; }
                if (candidate == null) continue;
                // Squared distances avoid a square root. The strict comparison keeps the lowest
                // bone id when two bones tie.
                float distance = (candidate.position - anchor.position).sqrMagnitude;
                if (distance >= closestDistance) continue;
                closestDistance = distance;
                closest = candidate;
                boneId = candidateId;
            }
            if (closest == null) return false;
            // The point moves 8 mm out along the normal before it is turned into bone-local space.
            worldPosition += localNormal * 0.008f;
            localPosition = closest.InverseTransformPoint(worldPosition);
            localNormal = closest.InverseTransformDirection(localNormal).normalized;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A representative bone is picked per part, then the id of the nearest humanoid bone to it is
    /// returned, which is usually the representative's own index. LastBone means nothing could be
    /// resolved.
    /// </summary>
    private static int FindRemoteHitBone(Avatar avatar, PlayerDamageReceiver.BodyPart part)
    {
        if (avatar == null || avatar.animator == null) return (int)HumanBodyBones.LastBone;
        try
        {
            Transform representative = part switch
            {
                PlayerDamageReceiver.BodyPart.Head => avatar.animator.GetBoneTransform(HumanBodyBones.Head),
                PlayerDamageReceiver.BodyPart.Torso => avatar.animator.GetBoneTransform(HumanBodyBones.Neck),
                _ when IsCorePart(part) => GetCoreStumpBone(avatar, part),
                _ => GetPartBone(avatar, part)
            };
            if (representative == null) return (int)HumanBodyBones.LastBone;
            int closestId = (int)HumanBodyBones.LastBone;
            float closestDistance = float.MaxValue;
            for (int candidateId = (int)HumanBodyBones.Hips; candidateId < (int)HumanBodyBones.LastBone; candidateId++)
            {
                Transform candidate;
                try { candidate = avatar.animator.GetBoneTransform((HumanBodyBones)candidateId); }
                catch { continue; }
                if (candidate == null) continue;
                float distance = (candidate.position - representative.position).sqrMagnitude;
                if (distance >= closestDistance) continue;
                closestDistance = distance;
                closestId = candidateId;
            }
            return closestId;
        }
        catch { return (int)HumanBodyBones.LastBone; }
    }

    /// <summary>
    /// The finger on the hit hand's side nearest the point is picked by squared distance. If no
    /// bone resolves, the LastBone sentinel stays and the method returns false.
    /// </summary>
    private static bool TryFindClosestRemoteFinger(
        Avatar avatar,
        PlayerDamageReceiver.BodyPart handPart,
        Vector3 point,
        out HumanBodyBones selected)
    {
        selected = HumanBodyBones.LastBone;
        if (avatar == null || avatar.animator == null)
            return false;
        HumanBodyBones[] fingers = MapPart(handPart) == LimbGroup.LeftArm
            ? LeftFingerBones : RightFingerBones;
        float closest = float.MaxValue;
        foreach (HumanBodyBones candidate in fingers)
        {
            try
            {
                Transform bone = avatar.animator.GetBoneTransform(candidate);
                if (bone == null) continue;
                float distance = (bone.position - point).sqrMagnitude;
                if (distance >= closest) continue;
                closest = distance;
                selected = candidate;
            }
            catch { }
        }
        return selected != HumanBodyBones.LastBone;
    }

    private static bool IsFingerBone(HumanBodyBones bone)
        => Array.IndexOf(LeftFingerBones, bone) >= 0 || Array.IndexOf(RightFingerBones, bone) >= 0;


    private static bool IsSyncableLimb(LimbGroup group)
        => group == LimbGroup.LeftArm || group == LimbGroup.RightArm
            || group == LimbGroup.LeftLeg || group == LimbGroup.RightLeg;

    private static byte GetLimbState(LimbGroup group)
    {
        Injury injury = Injuries[(int)group];
        // Bits: 1 is limp, 2 is broken, 4 is detached. For example, a broken limp limb packs to 3.
        return (byte)((injury.Limp ? 1 : 0)
            | (injury.Broken ? 2 : 0)
            | (injury.Detached ? 4 : 0));
    }

    private static void ScheduleBrokenLimbRecovery(Injury injury)
    {
        // For example, at time 100 with delay 5 and duration 10, recovery starts at 105 and the
        // injury expires at 115.
        injury.RecoveryStartsAt = Time.time + RalnozaMod.BrokenLimbRecoveryDelay;
        injury.ExpiresAt = injury.RecoveryStartsAt + RalnozaMod.BrokenLimbRecoveryDuration;
    }

    private static void SyncLimbPartRecovery(LimbGroup group, float expiresAt)
    {
        foreach (KeyValuePair<PlayerDamageReceiver.BodyPart, PartInjury> kvp in PartInjuries)
        {
            // Only parts that are currently hidden and belong to the same limb group are moved to
            // the new expiry.
            if (!kvp.Value.Hidden || MapPart(kvp.Key) != group) continue;
            kvp.Value.ExpiresAt = expiresAt;
            // Match the wound lifetime to the limb's hiding-and-return window so
            // injury does not fade before a recovered limb can be restored.
            foreach (Wound wound in Wounds)
            {
                // Only persistent, non-violent wounds from that exact part are lengthened.
                if (wound.Persistent && !wound.ViolentBleed && wound.SourcePart == kvp.Key)
                    wound.ExpiresAt = expiresAt;
            }
        }
    }

    private static void BroadcastLimbState(LimbGroup group)
    {
        if (!IsSyncableLimb(group)) return;
        Injury injury = Injuries[(int)group];
        byte state = GetLimbState(group);
        // Remaining time is 0 for a healthy limb and -1 for an injury with no end. Otherwise it is
        // the time left, at least 0.1 s, so a positive state is never sent with zero time.
        float remaining = state == 0 ? 0f
            : (float.IsPositiveInfinity(injury.ExpiresAt) ? -1f : Mathf.Max(0.1f, injury.ExpiresAt - Time.time));
        FusionLimbSync.Broadcast((byte)group, state, remaining);
    }

    /// <summary>Applies a limb injury state replicated from a remote player.</summary>
    public static void ReceiveNetworkLimbState(byte ownerId, byte groupId, byte state, float remainingSeconds)
    {
        // Group ids above RightLeg and updates about the local player are ignored. Each owner
        // holds four limb slots, keyed ownerId*4 + group.
        if (groupId > (byte)LimbGroup.RightLeg || ownerId == LabFusion.Player.PlayerIDManager.LocalSmallID) return;
        int key = ownerId * 4 + groupId;
        if (!RemoteInjuries.TryGetValue(key, out RemoteLimbInjury injury))
        {
            injury = new RemoteLimbInjury { OwnerId = ownerId, GroupId = groupId };
            RemoteInjuries[key] = injury;
        }
        byte old = injury.State;
        // Only the three state bits are kept.
        injury.State = (byte)(state & 7);
        // A cleared state stays for 1.25 s. A negative remaining value means the injury does not
        // expire.
        injury.ExpiresAt = injury.State == 0
            ? Time.time + 1.25f
            : (remainingSeconds < 0f ? float.PositiveInfinity : Time.time + Mathf.Max(0.1f, remainingSeconds));
        // Cues play only when a bit goes from off to on, so a repeated state does not replay the
        // snap or loss sound.
        if ((injury.State & 2) != 0 && (old & 2) == 0)
            AudioFeedback.PlayRemoteVisualCue(AudioFeedback.BoneSnapCue, GetRemoteLimbCuePosition(ownerId, (LimbGroup)groupId));
        if ((injury.State & 4) != 0 && (old & 4) == 0)
            AudioFeedback.PlayRemoteVisualCue(AudioFeedback.LimbLossCue, GetRemoteLimbCuePosition(ownerId, (LimbGroup)groupId));
    }
}
