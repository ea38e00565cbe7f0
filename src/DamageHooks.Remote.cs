/*
 * Mirrors injury state received from other Fusion players onto their avatars: broken or detached
 * limbs, hidden body sections and bleeding wounds. The network receivers write into shared
 * collections keyed by owner id (RemoteInjuries, RemoteBoneInjuries, RemoteWounds and the damage
 * dose dictionaries). TickRemoteInjuries then walks each collection in turn. It expires entries,
 * drops those whose owner can no longer be found, and reapplies bone scale, rotation and wound
 * effects on whichever avatar the owner currently uses. Every change to a bone's scale, rotation
 * or a head renderer is recorded first, so the matching Restore method can undo it when an entry
 * ends or the avatar is swapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Ralnoza
{
    internal static partial class DamageHooks
    {
        /// <summary>
        /// Picks a world point for a cue on one limb group: its upper arm or upper leg bone. Any
        /// group other than LeftArm, RightArm or LeftLeg falls through to the right upper leg. If
        /// that bone can't be found, the owner's rig manager position is used, and Vector3.zero is
        /// returned when neither is available.
        /// </summary>
        private static Vector3 GetRemoteLimbCuePosition(byte ownerId, LimbGroup group)
        {
            HumanBodyBones bone = group == LimbGroup.LeftArm
                ? HumanBodyBones.LeftUpperArm
                : group == LimbGroup.RightArm
                    ? HumanBodyBones.RightUpperArm
                    : group == LimbGroup.LeftLeg
                        ? HumanBodyBones.LeftUpperLeg
                        : HumanBodyBones.RightUpperLeg;
            if (TryGetRemoteBonePosition(ownerId, bone, out Vector3 bonePosition)) return bonePosition;
            try
            {
                // Exceptions from the player or rig lookup are swallowed, so a half-torn-down
                // player yields the zero vector instead of an error.
                if (NetworkPlayerManager.TryGetPlayer(ownerId, out NetworkPlayer player) && player != null && player.RigRefs != null && player.RigRefs.RigManager != null) return player.RigRefs.RigManager.transform.position;
            }
            catch { }
            return Vector3.zero;
        }

        /// <summary>
        /// Takes the avatar as a Harmony-style __instance argument and reapplies the pose for each
        /// remote limb injury bound to that avatar. It matches on the instance id that
        /// UpdateRemoteLimbVisual stores in AvatarInstanceId; an entry whose id was reset to 0 is
        /// skipped until the next tick binds it again.
        /// </summary>
        private static void AvatarLateUpdatePostfix(Avatar __instance)
        {
            if (__instance == null || RemoteInjuries.Count == 0) return;
            int instanceId = __instance.GetInstanceID();
            foreach (RemoteLimbInjury remote in RemoteInjuries.Values)
            {
                if (remote.AvatarInstanceId == instanceId) UpdateRemoteLimbPose(remote, __instance);
            }
        }

        /// <summary>
        /// Per-tick driver for all remote injury state. Limb injuries are handled first, then bone
        /// injuries, then wounds, and finally expired damage doses are pruned.
        /// </summary>
        public static void TickRemoteInjuries()
        {
            TickGroundBloodDrops();
            List<int> staleKeys = null;
            foreach (KeyValuePair<int, RemoteLimbInjury> pair in RemoteInjuries)
            {
                RemoteLimbInjury remote = pair.Value;
                // State is a bit set: 4 marks a detached limb, and 1 and 2 mark a posed limb. A
                // finite expiry clears all bits and grants 1.25 s of grace. During that time the
                // calls below see State 0 and restore the scale and pose, and then the entry is
                // removed. An infinite ExpiresAt never expires here.
                if (remote.State != 0 && !float.IsPositiveInfinity(remote.ExpiresAt) && Time.time >= remote.ExpiresAt)
                {
                    remote.State = 0;
                    remote.ExpiresAt = Time.time + 1.25f;
                }

                // The owner has left, so the visuals are restored right away and the entry is
                // queued for removal.
                if (!NetworkPlayerManager.TryGetPlayer(remote.OwnerId, out NetworkPlayer player) || player == null)
                {
                    RestoreRemoteLimbVisual(remote);
                    staleKeys ??= new List<int>();
                    staleKeys.Add(pair.Key);
                    continue;
                }

                RigManager rig = player.RigRefs != null ? player.RigRefs.RigManager : null;
                UpdateRemoteLimbVisual(remote, rig != null ? rig.avatar : null);
                // The pose is applied here only when the late-update hook is not active; otherwise
                // AvatarLateUpdatePostfix applies it, so it is driven from one place.
                if (!_remoteAvatarLateUpdatePatched && rig != null && rig.avatar != null) UpdateRemoteLimbPose(remote, rig.avatar);
                if (remote.State == 0 && Time.time >= remote.ExpiresAt)
                {
                    staleKeys ??= new List<int>();
                    staleKeys.Add(pair.Key);
                }
            }
            // Removal is deferred until after the enumeration because a Dictionary can't be
            // changed while it is being enumerated. Each entry is restored once more before it
            // goes, in case it was queued by expiry.
            if (staleKeys != null)
            {
                foreach (int key in staleKeys)
                {
                    if (RemoteInjuries.TryGetValue(key, out RemoteLimbInjury remote)) RestoreRemoteLimbVisual(remote);
                    RemoteInjuries.Remove(key);
                }
            }
            TickRemoteBoneInjuries();
            TickRemoteWounds();
            PruneRemoteDamageDoses(RemotePartDamage);
            PruneRemoteDamageDoses(RemoteLimbDamage);
            PruneRemoteDamageDoses(RemoteDigitDamage);
        }

        /// <summary>
        /// Removes every dose whose ExpiresAt has passed. Stale keys are collected first and
        /// removed after the loop, and nothing is allocated when none have expired.
        /// </summary>
        private static void PruneRemoteDamageDoses(Dictionary<int, RemoteDamageDose> doses)
        {
            if (doses.Count == 0) return;
            List<int> stale = null;
            foreach (KeyValuePair<int, RemoteDamageDose> pair in doses)
            {
                if (Time.time >= pair.Value.ExpiresAt)
                {
                    stale ??= new List<int>();
                    stale.Add(pair.Key);
                }
            }
            if (stale == null) return;
            foreach (int key in stale) doses.Remove(key);
        }

        /// <summary>
        /// Hides a detached limb by scaling its hide bone to zero on the given avatar. It undoes
        /// the hide when the limb is no longer detached, when the avatar changed, or when a bone
        /// injury already owns that bone.
        /// </summary>
        private static void UpdateRemoteLimbVisual(RemoteLimbInjury remote, Avatar avatar)
        {
            bool detached = (remote.State & 4) != 0;
            int hideBone = (int)GetHideBone(GetLimbRootPart((LimbGroup)remote.GroupId));
            // The bone injury key is owner * 128 + bone, the same scheme ReceiveNetworkBoneState
            // uses. For example, owner 3 with bone 13 gives key 397. When that bone is already
            // hidden by a bone injury, the limb yields so the two scale changes don't fight over
            // one bone.
            if (detached && RemoteBoneInjuries.TryGetValue(remote.OwnerId * 128 + hideBone, out RemoteBoneInjury boneInjury) && boneInjury.Hidden)
            {
                RestoreRemoteLimbVisual(remote);
                return;
            }
            int avatarInstanceId = avatar != null ? avatar.GetInstanceID() : 0;
            remote.AvatarInstanceId = avatarInstanceId;

            // The old bone is restored before anything else, so a zeroed scale is never left
            // behind on a previous avatar when the owner switches avatars.
            if (remote.HiddenBone != null && (!detached || avatarInstanceId != remote.HiddenAvatarId)) RestoreRemoteLimbVisual(remote);
            // An existing HiddenBone means the hide is already in place for this avatar, so no
            // second pass is made, and OriginalScale never captures an already zeroed scale.
            if (!detached || avatar == null || avatar.animator == null || remote.HiddenBone != null) return;

            try
            {
                PlayerDamageReceiver.BodyPart root = GetLimbRootPart((LimbGroup)remote.GroupId);
                Transform bone = avatar.animator.GetBoneTransform(GetHideBone(root));
                if (bone == null) return;
                remote.HiddenBone = bone;
                // The original scale is saved before it is zeroed, so RestoreRemoteLimbVisual can
                // put it back later.
                remote.OriginalScale = bone.localScale;
                remote.HiddenAvatarId = avatarInstanceId;
                bone.localScale = Vector3.zero;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not show a broken limb on a Fusion player: " + ex.Message);
            }
        }

        /// <summary>
        /// Bends a broken limb by multiplying a fixed per-bone rotation offset onto whatever local
        /// rotation the animation left on each bone. It undoes its own previous offset when the
        /// bone was not re-animated, so the offset doesn't stack from frame to frame.
        /// </summary>
        private static void UpdateRemoteLimbPose(RemoteLimbInjury remote, Avatar avatar)
        {
            // Bits 1 and 2 are the pose bits. When neither is set, or there is no animator, any
            // offsets still applied are removed.
            if (remote == null || avatar == null || avatar.animator == null || (remote.State & 3) == 0)
            {
                if (remote != null) RestoreRemoteLimbPose(remote);
                return;
            }

            int avatarInstanceId = avatar.GetInstanceID();
            // A different avatar instance invalidates the cached bones, so they are restored and
            // cleared, and then rebuilt below.
            if (remote.PoseAvatarId != avatarInstanceId)
            {
                RestoreRemoteLimbPose(remote);
                remote.PoseAvatarId = avatarInstanceId;
            }

            // The bone list is built once per avatar: the upper segment, the lower segment, then
            // the hand or foot, in that order. The loop index i follows this order.
            if (remote.PoseBones.Count == 0)
            {
                try
                {
                    LimbGroup group = (LimbGroup)remote.GroupId;
                    HumanBodyBones[] bones = group == LimbGroup.LeftArm
                        ? new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand }
                        : group == LimbGroup.RightArm
                            ? new[] { HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand }
                            : group == LimbGroup.LeftLeg
                                ? new[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot }
                                : new[] { HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot };
                    // Left limbs use -1 so the same angle bends them the mirror way of the right
                    // limbs.
                    float side = group == LimbGroup.LeftArm || group == LimbGroup.LeftLeg ? -1f : 1f;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        Transform bone = avatar.animator.GetBoneTransform(bones[i]);
                        if (bone == null) continue;
                        float angle;
                        switch (group)
                        {
                            case LimbGroup.LeftArm:
                            case LimbGroup.RightArm:
                                // Arms get 22°, 72° and 28° about Z, and legs get 16°, 68° and 24°
                                // about X. For example, the left forearm gets Euler(0, 0, -72),
                                // and the right shin gets Euler(68, 0, 0).
                                angle = i == 0 ? 22f : i == 1 ? 72f : 28f;
                                break;
                            default:
                                angle = i == 0 ? 16f : i == 1 ? 68f : 24f;
                                break;
                        }
                        Quaternion baseOffset = group == LimbGroup.LeftArm || group == LimbGroup.RightArm
                            ? Quaternion.Euler(0f, 0f, side * angle)
                            : Quaternion.Euler(side * angle, 0f, 0f);
                        remote.PoseBones.Add(new RemoteLimbPoseBone { Bone = bone, BaseOffset = baseOffset });
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Could not prepare a broken-limb pose on a Fusion player: " + ex.Message);
                }
            }

            // Bit 2 applies the full offset, and otherwise only 34% of it. Slerp scales the angle,
            // so a 72° elbow offset becomes about 24.5°.
            float blend = (remote.State & 2) != 0 ? 1f : 0.34f;
            foreach (RemoteLimbPoseBone remoteBone in remote.PoseBones)
            {
                try
                {
                    if (remoteBone.Bone == null) continue;
                    Quaternion animationPose = remoteBone.Bone.localRotation;
                    // A bone still within 0.1° of the rotation written last time was not
                    // re-animated, so the previous offset is removed first to recover the
                    // animation pose. Otherwise the animator wrote a fresh pose, and the offset
                    // goes directly on top of it.
                    if (remoteBone.HasApplied && Quaternion.Angle(animationPose, remoteBone.LastAppliedRotation) < 0.1f)
                        animationPose = animationPose * Quaternion.Inverse(remoteBone.LastAppliedOffset);
                    Quaternion offset = Quaternion.Slerp(Quaternion.identity, remoteBone.BaseOffset, blend);
                    Quaternion applied = animationPose * offset;
                    remoteBone.Bone.localRotation = applied;
                    remoteBone.LastAppliedOffset = offset;
                    remoteBone.LastAppliedRotation = applied;
                    remoteBone.HasApplied = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes each offset only where the bone still holds the rotation that was written. If
        /// the animator has already overwritten it, there is nothing to undo. Clearing PoseBones
        /// and PoseAvatarId makes the next pose call rebuild from scratch.
        /// </summary>
        private static void RestoreRemoteLimbPose(RemoteLimbInjury remote)
        {
            foreach (RemoteLimbPoseBone bone in remote.PoseBones)
            {
                try
                {
                    if (bone.Bone != null && bone.HasApplied && Quaternion.Angle(bone.Bone.localRotation, bone.LastAppliedRotation) < 0.1f)
                        bone.Bone.localRotation = bone.Bone.localRotation * Quaternion.Inverse(bone.LastAppliedOffset);
                }
                catch { }
                bone.HasApplied = false;
            }
            remote.PoseBones.Clear();
            remote.PoseAvatarId = 0;
        }

        /// <summary>
        /// Puts the hidden bone's scale back, clears the hide binding and also drops the pose.
        /// Resetting AvatarInstanceId stops AvatarLateUpdatePostfix from matching this entry until
        /// the next tick binds it again.
        /// </summary>
        private static void RestoreRemoteLimbVisual(RemoteLimbInjury remote)
        {
            if (remote.HiddenBone != null) remote.HiddenBone.localScale = remote.OriginalScale;
            remote.HiddenBone = null;
            remote.HiddenAvatarId = 0;
            RestoreRemoteLimbPose(remote);
            remote.AvatarInstanceId = 0;
        }

        /// <summary>
        /// Applies a hidden or shown state for one bone of another player. Messages about the local
        /// player, and bone ids outside the HumanBodyBones range, are ignored. LastBone is below
        /// 128, so owner * 128 + bone keys never collide between owners.
        /// </summary>
        public static void ReceiveNetworkBoneState(byte ownerId, int boneId, bool hidden, float remainingSeconds)
        {
            if (ownerId == PlayerIDManager.LocalSmallID || boneId < 0 || boneId >= (int)HumanBodyBones.LastBone) return;
            int key = ownerId * 128 + boneId;
            // A shown state restores the bone at once and forgets the entry.
            if (!hidden)
            {
                if (RemoteBoneInjuries.TryGetValue(key, out RemoteBoneInjury existing)) RestoreRemoteBoneVisual(existing);
                RemoteBoneInjuries.Remove(key);
                return;
            }

            if (!RemoteBoneInjuries.TryGetValue(key, out RemoteBoneInjury injury))
            {
                injury = new RemoteBoneInjury { OwnerId = ownerId, BoneId = boneId };
                RemoteBoneInjuries[key] = injury;
            }
            injury.Hidden = true;
            // A negative remaining time means the bone stays hidden until told otherwise. Any
            // other value gets at least 0.1 s, so 5 gives Time.time + 5, and 0.02 gives Time.time
            // + 0.1.
            injury.ExpiresAt = remainingSeconds < 0f
                ? float.PositiveInfinity
                : Time.time + Mathf.Max(0.1f, remainingSeconds);
            // The 0.16 s window drives the shrink animation in UpdateRemoteBoneVisual, and it
            // restarts on every hide message.
            injury.AnimationEndsAt = Time.time + 0.16f;

            // A hidden bone takes over from a detached-limb visual on the same bone.
            foreach (RemoteLimbInjury limb in RemoteInjuries.Values)
            {
                // Only the limb groups up to RightLeg are checked, and a limb is restored when its
                // hide bone is the bone being hidden now.
                if (limb.OwnerId == ownerId && limb.GroupId <= (byte)LimbGroup.RightLeg && (int)GetHideBone(GetLimbRootPart((LimbGroup)limb.GroupId)) == boneId)
                    RestoreRemoteLimbVisual(limb);
            }
        }

        /// <summary>
        /// Follows the same lifecycle as the limb injuries. An expired hide is turned off and given
        /// 0.1 s, during which UpdateRemoteBoneVisual restores the scale and head meshes before the
        /// entry is removed. Entries whose owner is gone are restored and removed at once.
        /// </summary>
        private static void TickRemoteBoneInjuries()
        {
            if (RemoteBoneInjuries.Count == 0) return;
            List<int> stale = null;
            foreach (KeyValuePair<int, RemoteBoneInjury> pair in RemoteBoneInjuries)
            {
                RemoteBoneInjury injury = pair.Value;
                if (injury.Hidden && !float.IsPositiveInfinity(injury.ExpiresAt) && Time.time >= injury.ExpiresAt)
                {
                    injury.Hidden = false;
                    injury.ExpiresAt = Time.time + 0.1f;
                }

                if (!NetworkPlayerManager.TryGetPlayer(injury.OwnerId, out NetworkPlayer player) || player == null)
                {
                    RestoreRemoteBoneVisual(injury);
                    stale ??= new List<int>();
                    stale.Add(pair.Key);
                    continue;
                }
                RigManager rig = player.RigRefs != null ? player.RigRefs.RigManager : null;
                UpdateRemoteBoneVisual(injury, rig != null ? rig.avatar : null);
                if (!injury.Hidden && Time.time >= injury.ExpiresAt)
                {
                    stale ??= new List<int>();
                    stale.Add(pair.Key);
                }
            }
            if (stale != null)
            {
                foreach (int key in stale)
                {
                    if (RemoteBoneInjuries.TryGetValue(key, out RemoteBoneInjury injury)) RestoreRemoteBoneVisual(injury);
                    RemoteBoneInjuries.Remove(key);
                }
            }
        }

        /// <summary>
        /// Hides one bone on the current avatar. It first sets the bone to 1.18 times its original
        /// scale, then shrinks it linearly to zero over the window ending at AnimationEndsAt, and
        /// holds it at zero after that.
        /// </summary>
        private static void UpdateRemoteBoneVisual(RemoteBoneInjury injury, Avatar avatar)
        {
            int avatarInstanceId = avatar != null ? avatar.GetInstanceID() : 0;
            // Un-hiding, or an avatar swap, restores the previous bone and head meshes before any
            // new hide begins.
            if (injury.HiddenBone != null && (!injury.Hidden || avatarInstanceId != injury.HiddenAvatarId)) RestoreRemoteBoneVisual(injury);
            if (!injury.Hidden || avatar == null || avatar.animator == null) return;
            try
            {
                if (injury.HiddenBone == null)
                {
                    injury.HiddenBone = avatar.animator.GetBoneTransform((HumanBodyBones)injury.BoneId);
                    if (injury.HiddenBone == null) return;
                    injury.OriginalScale = injury.HiddenBone.localScale;
                    injury.HiddenAvatarId = avatarInstanceId;
                    // Start slightly swollen before the part shrinks away.
                    injury.HiddenBone.localScale = injury.OriginalScale * 1.18f;

                    // A hidden head also disables the avatar's head meshes. Each renderer's prior
                    // enabled flag is kept so RestoreRemoteBoneVisual can put back the exact
                    // state.
                    if (injury.BoneId == (int)HumanBodyBones.Head && avatar.headMeshes != null)
                    {
                        for (int i = 0; i < avatar.headMeshes.Length; i++)
                        {
                            SkinnedMeshRenderer renderer = avatar.headMeshes[i];
                            if (renderer == null) continue;
                            injury.HiddenHeadMeshes.Add(new HeadMeshState { Renderer = renderer, WasEnabled = renderer.enabled });
                            renderer.enabled = false;
                        }
                    }
                }
                if (injury.HiddenBone == null) return;
                if (Time.time >= injury.AnimationEndsAt)
                {
                    injury.HiddenBone.localScale = Vector3.zero;
                    return;
                }
                // Progress runs from 0 to 1 across the 0.16 s window. With 0.04 s left it is 1 -
                // 0.25 = 0.75, which gives a scale factor of Lerp(1.18, 0, 0.75) = 0.295.
                float progress = 1f - Mathf.Clamp01((injury.AnimationEndsAt - Time.time) / 0.16f);
                injury.HiddenBone.localScale = injury.OriginalScale * Mathf.Lerp(1.18f, 0f, progress);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not show a missing body section on a Fusion player: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-enables each recorded head renderer to its saved state and puts back the bone scale.
        /// Clearing the binding lets a later hide capture a fresh original scale.
        /// </summary>
        private static void RestoreRemoteBoneVisual(RemoteBoneInjury injury)
        {
            foreach (HeadMeshState state in injury.HiddenHeadMeshes)
            {
                if (state.Renderer != null) state.Renderer.enabled = state.WasEnabled;
            }
            injury.HiddenHeadMeshes.Clear();
            if (injury.HiddenBone != null) injury.HiddenBone.localScale = injury.OriginalScale;
            injury.HiddenBone = null;
            injury.HiddenAvatarId = 0;
        }

        /// <summary>
        /// Creates, updates or removes another player's wound from a network message. Updates from
        /// the local player are ignored.
        /// </summary>
        public static void ReceiveNetworkWound(byte ownerId, uint woundId, int boneId, Vector3 localPosition, Vector3 localNormal, float severity, float remainingSeconds, bool remove, bool syntheticDamageHit = false)
        {
            if (ownerId == PlayerIDManager.LocalSmallID) return;
            // Gore and spur options travel as flag bits inside the wound id. They are read first
            // and then masked off, so the lookup and the stored WoundId use the plain id.
            bool hasBoneSpur = (woundId & BoneSpurWoundFlag) != 0u;
            bool hasStumpGore = (woundId & StumpGoreWoundFlag) != 0u;
            bool smallStumpGore = (woundId & SmallStumpGoreWoundFlag) != 0u;
            woundId &= ~WoundWireFlags;
            Wound wound = RemoteWounds.Find(w => w.OwnerId == ownerId && w.WoundId == woundId);
            if (remove)
            {
                if (wound != null)
                {
                    DestroyWoundVisuals(wound);
                    RemoteWounds.Remove(wound);
                }
                return;
            }

            // A synthetic wound is skipped when a recent real wound already sits
            // at nearly the same spot; a real wound replaces recent synthetic
            // wounds nearby, other than the one with its own id, so no effect appears twice.
            if (syntheticDamageHit)
            {
                for (int i = 0; i < RemoteWounds.Count; i++)
                {
                    Wound existing = RemoteWounds[i];
                    if (existing.OwnerId != ownerId || existing.SyntheticDamageHit) continue;
                    if (existing.HasStumpGore != hasStumpGore || existing.SmallStumpGore != smallStumpGore) continue;
                    // Within 0.45 s, a synthetic hit is dropped when a real wound with the same
                    // gore flags lies on the same bone, close by.
                    if (Time.time - existing.CreatedAt <= 0.45f && IsNearbyMatchingWound(existing, boneId, localPosition))
                        return;
                }
            }
            else
            {
                // This loop runs backwards so RemoveAt doesn't skip the element that follows a
                // removed one.
                for (int i = RemoteWounds.Count - 1; i >= 0; i--)
                {
                    Wound existing = RemoteWounds[i];
                    // The wound that carries this message's own id is skipped, so a real update
                    // never deletes the wound it is about to update.
                    if (existing == wound || existing.OwnerId != ownerId || !existing.SyntheticDamageHit) continue;
                    if (existing.HasStumpGore != hasStumpGore || existing.SmallStumpGore != smallStumpGore) continue;
                    if (Time.time - existing.CreatedAt > 0.45f || !IsNearbyMatchingWound(existing, boneId, localPosition)) continue;
                    DestroyWoundVisuals(existing);
                    RemoteWounds.RemoveAt(i);
                }
            }

            if (wound == null)
            {
                // At most 64 remote wounds are kept. New wounds are appended, so index 0 is the
                // oldest and is the one evicted.
                if (RemoteWounds.Count >= 64)
                {
                    DestroyWoundVisuals(RemoteWounds[0]);
                    RemoteWounds.RemoveAt(0);
                }
                wound = new Wound { OwnerId = ownerId, WoundId = woundId, NextBleedAt = Time.time, CreatedAt = Time.time, SyntheticDamageHit = syntheticDamageHit };
                RemoteWounds.Add(wound);
            }
            else if (!syntheticDamageHit)
            {
                // A real update turns an existing synthetic wound into a real one. A synthetic
                // update never downgrades a real wound.
                wound.SyntheticDamageHit = false;
            }
            wound.FusionBoneId = boneId;
            wound.FusionLocalPosition = localPosition;
            // A near-zero normal falls back to up, so later TransformDirection and mark placement
            // get a usable direction.
            wound.FusionLocalNormal = localNormal.sqrMagnitude > 0.001f ? localNormal.normalized : Vector3.up;
            // Severity is clamped to 0.5 through 8, and any value from 3 up counts as a violent
            // bleed.
            wound.BleedSeverity = Mathf.Clamp(severity, 0.5f, 8f);
            wound.ViolentBleed = wound.BleedSeverity >= 3f;
            wound.HasBoneSpur = hasBoneSpur;
            wound.HasStumpGore = hasStumpGore;
            wound.SmallStumpGore = smallStumpGore;
            // When a flag is dropped, its object is destroyed and its Attempted flag is reset, so
            // EnsureBoneSpur or EnsureStumpGore can create it again if the flag returns.
            if (!hasBoneSpur && wound.BoneSpur != null)
            {
                UnityEngine.Object.Destroy(wound.BoneSpur);
                wound.BoneSpur = null;
                wound.BoneSpurAttempted = false;
            }
            if (!hasStumpGore && wound.StumpGore != null)
            {
                UnityEngine.Object.Destroy(wound.StumpGore);
                wound.StumpGore = null;
                wound.StumpGoreAttempted = false;
            }
            // A fading wound keeps its own expiry. Otherwise the lifetime is clamped to between
            // 0.1 and 30 s from now.
            if (!wound.Fading) wound.ExpiresAt = Time.time + Mathf.Clamp(remainingSeconds, 0.1f, 30f);
            wound.SyncToFusion = true;
            wound.Persistent = true;

            // Attach the wound to the owner's current avatar.
            if (NetworkPlayerManager.TryGetPlayer(ownerId, out NetworkPlayer player) && player != null)
            {
                RigManager rig = player.RigRefs != null ? player.RigRefs.RigManager : null;
                UpdateRemoteWoundAnchor(wound, rig != null ? rig.avatar : null);
            }
        }

        /// <summary>
        /// 0.0169 is 0.13 squared, so wounds count as matching when they share a bone and lie
        /// within 0.13 units in that bone's local space.
        /// </summary>
        private static bool IsNearbyMatchingWound(Wound wound, int boneId, Vector3 localPosition)
        {
            return wound != null &&
                   wound.FusionBoneId == boneId &&
                   (wound.FusionLocalPosition - localPosition).sqrMagnitude <= 0.0169f;
        }

        /// <summary>
        /// Runs backwards over the wounds so they can be removed in place. Each wound is
        /// re-anchored to its owner's avatar, then bleeds, becomes mark-only or is removed by its
        /// timers.
        /// </summary>
        private static void TickRemoteWounds()
        {
            if (RemoteWounds.Count == 0) return;
            for (int i = RemoteWounds.Count - 1; i >= 0; i--)
            {
                Wound wound = RemoteWounds[i];
                if (!NetworkPlayerManager.TryGetPlayer(wound.OwnerId, out NetworkPlayer player) || player == null)
                {
                    DestroyWoundVisuals(wound);
                    RemoteWounds.RemoveAt(i);
                    continue;
                }
                RigManager rig = player.RigRefs != null ? player.RigRefs.RigManager : null;
                Avatar avatar = rig != null ? rig.avatar : null;
                UpdateRemoteWoundAnchor(wound, avatar);
                // A wound with no anchor yet, for example before the owner's avatar exists, waits
                // without consuming its initial burst.
                if (wound.Anchor == null) continue;

                EnsureBoneSpur(wound);
                EnsureStumpGore(wound);

                // The first tick with an anchor creates the mark and emits the initial blood
                // burst. Stump gore wounds and fading wounds skip the blood.
                if (!wound.InitialBurstEmitted)
                {
                    if (RalnozaMod.WoundMarksEnabled)
                    {
                        wound.Mark = CreateMark(wound.Anchor, GetWoundMarkWorldPosition(wound.Anchor, wound.LocalPosition, wound.LocalNormal, wound.HasStumpGore), wound.Anchor.TransformDirection(wound.LocalNormal), wound.BleedSeverity);
                        wound.MarkRenderer = wound.Mark != null ? wound.Mark.GetComponent<Renderer>() : null;
                    }
                    if (!wound.Fading && !wound.HasStumpGore && RalnozaMod.BleedingEnabled)
                        EmitBlood(wound.Anchor.TransformPoint(wound.LocalPosition), wound.Anchor.TransformDirection(wound.LocalNormal), wound.BleedSeverity, wound.ViolentBleed);
                    if (!wound.Fading && !wound.HasStumpGore && wound.ViolentBleed) TryCreateGroundBloodDrop(wound, wound.Anchor.TransformPoint(wound.LocalPosition));
                    wound.InitialBurstEmitted = true;
                    wound.NextBleedAt = Time.time + 0.2f;
                }

                // On expiry, a wound that still has a mark turns into a lasting mark that no
                // longer bleeds. Stump gore, fading, already mark-only and markless wounds are
                // removed instead.
                if (Time.time >= wound.ExpiresAt)
                {
                    if (!wound.Fading && !wound.MarkOnly && !wound.HasStumpGore && wound.Mark != null)
                    {
                        wound.MarkOnly = true;
                        wound.BleedingStopped = true;
                        wound.ExpiresAt = float.PositiveInfinity;
                    }
                    else
                    {
                        DestroyWoundVisuals(wound);
                        RemoteWounds.RemoveAt(i);
                        continue;
                    }
                }
                else if (!wound.Fading && !wound.BleedingStopped && !wound.HasStumpGore && RalnozaMod.BleedingEnabled && Time.time >= wound.NextBleedAt)
                {
                    Vector3 worldPosition = wound.Anchor.TransformPoint(wound.LocalPosition);
                    EmitBlood(worldPosition, wound.Anchor.TransformDirection(wound.LocalNormal), wound.BleedSeverity, wound.ViolentBleed);
                    if (wound.ViolentBleed) TryCreateGroundBloodDrop(wound, worldPosition);
                    // The base interval is divided by the intensity setting and floored at 0.12 s.
                    // A violent bleed at intensity 2 gives 0.11, which is raised to 0.12, and a
                    // normal bleed at intensity 1 gives 0.8.
                    float interval = (wound.ViolentBleed ? 0.22f : 0.8f) / Mathf.Max(0.1f, RalnozaMod.BleedIntensity);
                    wound.NextBleedAt = Time.time + Mathf.Max(0.12f, interval);
                }
                UpdateWoundFadeVisual(wound);
            }
        }

        /// <summary>
        /// Binds a wound to the given avatar, or to its bone when one is known. A null avatar
        /// leaves the current binding alone, and an unchanged avatar is a no-op. On a swap, the old
        /// visuals are destroyed and the spur and gore flags are reset so they get rebuilt on the
        /// new anchor.
        /// </summary>
        private static void UpdateRemoteWoundAnchor(Wound wound, Avatar avatar)
        {
            if (avatar == null) return;
            int avatarInstanceId = avatar.GetInstanceID();
            if (wound.Anchor != null && wound.BoundAvatarId == avatarInstanceId) return;
            DestroyWoundVisuals(wound);
            wound.BoneSpurAttempted = false;
            wound.StumpGoreAttempted = false;
            wound.Anchor = avatar.transform;
            if (wound.FusionBoneId >= 0 && wound.FusionBoneId < (int)HumanBodyBones.LastBone && avatar.animator != null)
            {
                try
                {
                    Transform bone = avatar.animator.GetBoneTransform((HumanBodyBones)wound.FusionBoneId);
                    // If the bone lookup fails or throws, the anchor stays on the avatar root.
                    if (bone != null) wound.Anchor = bone;
                }
                catch { }
            }

            wound.BoundAvatarId = avatarInstanceId;
            wound.LocalPosition = wound.FusionLocalPosition;
            wound.LocalNormal = wound.FusionLocalNormal;
            // A mark is recreated here only when the initial burst already ran. Before that,
            // TickRemoteWounds creates the first mark itself.
            if (wound.InitialBurstEmitted && RalnozaMod.WoundMarksEnabled)
            {
                wound.Mark = CreateMark(wound.Anchor, GetWoundMarkWorldPosition(wound.Anchor, wound.FusionLocalPosition, wound.FusionLocalNormal, wound.HasStumpGore), wound.Anchor.TransformDirection(wound.FusionLocalNormal), wound.BleedSeverity);
                wound.MarkRenderer = wound.Mark != null ? wound.Mark.GetComponent<Renderer>() : null;
            }
        }

        /// <summary>
        /// Converts the wound's local point to world space. Stump marks are pushed 0.005 units out
        /// along the normal, and a near-zero normal leaves the point unchanged.
        /// </summary>
        private static Vector3 GetWoundMarkWorldPosition(Transform anchor, Vector3 localPosition, Vector3 localNormal, bool stump)
        {
            Vector3 point = anchor.TransformPoint(localPosition);
            if (!stump) return point;
            Vector3 normal = anchor.TransformDirection(localNormal);
            if (normal.sqrMagnitude > 0.001f) point += normal.normalized * 0.005f;
            return point;
        }
    }
}
