/*
 * Turns hits on the local player into visual wounds, mirrors them to other players through
 * FusionLimbSync, and hides or restores the head, injured parts and digits. AddWound (or
 * AddNeckWound for a concealed severed head) works out a contact point, surface normal and
 * severity. AddWoundAt then enforces the wound cap, picks a humanoid bone for network placement,
 * builds the mark, bone spur and stump gore, emits blood and broadcasts the wound. Every removal
 * path broadcasts the wound with zero lifetime and the removed flag before destroying its visuals
 * and dropping it from the shared Wounds list. Random choices that other players must agree on
 * come from RollBoneProtrusion and StableRandom01, seeded only by wound ID and owner ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;
using Slider = UnityEngine.UI.Slider;

namespace Ralnoza
{
    internal static partial class DamageHooks
    {
        /// <summary>
        /// Converts a receiver hit into a wound on the local rig. Severity is a damage factor times
        /// a health factor. For example, 30 damage gives 1 + 30/15 = 3, and 40 of 100 health left
        /// gives 1 + 2 × 0.6 = 2.2, so severity is 6.6 before AddWoundAt clamps it.
        /// </summary>
        private static void AddWound(
            PlayerDamageReceiver receiver,
            RigManager rig,
            Attack attack,
            bool catastrophic)
        {
            // A severed head is concealed and bleeds from the neck instead.
            if (receiver.bodyPart == PlayerDamageReceiver.BodyPart.Head && RalnozaMod.HideHeadOnSevere && Injuries[(int)LimbGroup.Head].Broken)
            {
                // The neck wound takes the place of a head mark, which would sit on hidden head
                // geometry, so return without adding one.
                AddNeckWound(rig, Injuries[(int)LimbGroup.Head].ExpiresAt);
                return;
            }

            // Receivers without a collider fall back to their transform position as the contact
            // point.
            Collider collider = receiver.GetComponent<Collider>();
            // ClosestPoint's nearest-face normal keeps arms, legs, and torso marks
            // floating on the player-side surface.
            Vector3 point = collider != null
                ? collider.ClosestPoint(attack.origin)
                : receiver.transform.position;

            // Normals are tried in order: the attack normal, the reverse of the attack direction,
            // then outward from the receiver centre to the point, and finally world up. Each is
            // rejected when its squared length is under 0.001.
            Vector3 normal = attack.normal.sqrMagnitude > 0.001f
                ? attack.normal.normalized
                : -attack.direction.normalized;
            if (normal.sqrMagnitude < 0.001f)
                normal = (point - receiver.transform.position).normalized;
            if (normal.sqrMagnitude < 0.001f)
                normal = Vector3.up;
            // Pushes the point 4 mm out along the normal so the mark does not start inside the
            // surface.
            point += normal * 0.004f;

            // The anchor is what the wound follows when AddWoundAt does not re-anchor it to a
            // humanoid bone.
            Transform anchor = collider != null ? collider.transform : receiver.transform;
            // Clamped to 1–4, so any damage of 45 or more gives the same factor of 4.
            float settingsSeverity = Mathf.Clamp(1f + attack.damage / 15f, 1f, 4f);
            float healthSeverity = 1f;
            // Skipped when health data is missing or max is zero, which avoids a divide by zero
            // and leaves the factor at 1. Otherwise the factor ranges from 1 at full health to 3
            // at zero health.
            if (rig.health != null && rig.health.max_Health > 0f)
                healthSeverity += 2f * Mathf.Clamp01((rig.health.max_Health - rig.health.curr_Health) / rig.health.max_Health);
            // The combined severity ranges from 1 to 12 here. AddWoundAt applies the severe
            // multiplier and then clamps to 0.5–8.
            AddWoundAt(anchor, point, normal, catastrophic, sourcePart: receiver.bodyPart,
                severity: settingsSeverity * healthSeverity,
                syncToFusion: true);
        }

        /// <summary>
        /// Adds a persistent, catastrophic neck wound. It returns early only when both bleeding and
        /// wound marks are disabled, because either feature alone still needs the wound.
        /// </summary>
        private static void AddNeckWound(RigManager rig, float injuryExpiresAt)
        {
            if (!RalnozaMod.BleedingEnabled && !RalnozaMod.WoundMarksEnabled)
                return;

            // Neck lookup order: the animator's humanoid neck bone, then the physics rig's neck
            // rigidbody, then the BoneLib head transform. Exceptions from the animator are
            // swallowed so the fallbacks still run.
            Transform neck = null;
            try
            {
                if (rig.avatar != null && rig.avatar.animator != null)
                    neck = rig.avatar.animator.GetBoneTransform(HumanBodyBones.Neck);
            }
            catch
            {
            }

            if (neck == null && rig.physicsRig != null && rig.physicsRig.torso != null && rig.physicsRig.torso.rbNeck != null)
                neck = rig.physicsRig.torso.rbNeck.transform;
            if (neck == null)
                neck = BoneLib.Player.Head;
            if (neck == null)
                return;

            // The neck injury overrides whichever receiver was hit.
            Transform anchor = neck.parent != null ? neck.parent : neck;
            // Placed 2.5 cm down the neck's local up, with the normal pointing down the neck. It
            // lasts SeveredBleedDuration from now at severity 8. Stump eligibility always gives
            // stump gore and a seeded chance of a bone spur.
            AddWoundAt(anchor, neck.position - neck.up * 0.025f, -neck.up, true, Time.time + RalnozaMod.SeveredBleedDuration, true, PlayerDamageReceiver.BodyPart.Neck, severity: 8f, syncToFusion: true, boneProtrusionEligible: true);
        }

        // Picks the humanoid bone nearest to the wound's source so remote
        // players can place the wound on their copy of the avatar.
        private static int FindFusionWoundBone(Vector3 point, PlayerDamageReceiver.BodyPart? sourcePart, HumanBodyBones? sourceDigit, bool stumpSurface, out Transform selected)
        {
            // The return value is a HumanBodyBones index, with LastBone meaning no humanoid bone
            // was found. Selected receives the matching transform.
            selected = null;
            var rig = BoneLib.Player.RigManager;
            var avatar = rig != null ? rig.avatar : null;
            var animator = avatar != null ? avatar.animator : null;
            // Without an animator the avatar root is reported, or null if there is no avatar,
            // together with the LastBone sentinel.
            if (animator == null)
            {
                selected = avatar != null ? avatar.transform : null;
                return (int)HumanBodyBones.LastBone;
            }

            // A source bone gives a stable reference point, so the choice of bone depends on the
            // body part rather than on where the hit landed.
            Transform sourceBone = null;
            try
            {
                if (sourceDigit.HasValue)
                {
                    var digitBone = animator.GetBoneTransform(sourceDigit.Value);
                    // Digits use the parent of the digit bone. For example, a hit on a finger
                    // joint picks the joint above it, and falls back to the digit itself when it
                    // has no parent.
                    sourceBone = digitBone != null && digitBone.parent != null ? digitBone.parent : digitBone;
                }
                else if (sourcePart == PlayerDamageReceiver.BodyPart.Head)
                    sourceBone = animator.GetBoneTransform(HumanBodyBones.Head);
                else if (sourcePart == PlayerDamageReceiver.BodyPart.Neck)
                    sourceBone = animator.GetBoneTransform(HumanBodyBones.Neck);
                else if (sourcePart.HasValue && IsHideablePart(sourcePart.Value))
                {
                    // Stump surfaces use the stump anchor; other hits on hideable parts use the
                    // part's own bone.
                    sourceBone = stumpSurface ? GetStumpAnchor(avatar, sourcePart.Value) : GetPartBone(avatar, sourcePart.Value);
                }
                else if (sourcePart.HasValue && IsCorePart(sourcePart.Value))
                {
                    var coreBone = GetCoreStumpBone(avatar, sourcePart.Value);
                    // Core-part stumps step up to the parent of the core bone, when one exists.
                    sourceBone = stumpSurface && coreBone != null && coreBone.parent != null ? coreBone.parent : coreBone;
                }
            }
            catch
            {
            }
            // If the source lookup threw or found nothing, the raw wound point serves as the
            // reference.
            Vector3 referencePoint = sourceBone != null ? sourceBone.position : point;

            float bestDistance = float.MaxValue;
            int bestBoneId = (int)HumanBodyBones.LastBone;

            // Scans every humanoid bone for the one nearest the reference by squared distance. A
            // strict comparison keeps the lower index on ties, and bones that throw or are missing
            // are skipped.
            for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
            {
                Transform candidate;
                try
                {
                    candidate = animator.GetBoneTransform((HumanBodyBones)i);
                }
                catch
                {
                    continue;
                }
                if (candidate == null) continue;

                float d = (candidate.position - referencePoint).sqrMagnitude;
                if (d >= bestDistance) continue;
                bestDistance = d;
                selected = candidate;
                bestBoneId = i;
            }

            // Avatar cannot be null here because the animator came from it. If no bone matched,
            // the root is used and the ID stays LastBone.
            if (selected == null) selected = avatar.transform;
            return bestBoneId;
        }

        private static void AddWoundAt(
            Transform anchor,
            Vector3 point,
            Vector3 normal,
            bool catastrophic,
            float expiresAt = -1f,
            bool persistent = false,
            PlayerDamageReceiver.BodyPart? sourcePart = null,
            float severity = 1f,
            HumanBodyBones? sourceDigit = null,
            bool syncToFusion = false,
            bool boneProtrusionEligible = false)
        {
            // Keep the wound count bounded, shedding the oldest expiring wound first.
            if (Wounds.Count >= Mathf.Clamp(RalnozaMod.MaxWounds, 1, 50))
            {
                // Wounds are appended in creation order, so the first non-persistent entry is the
                // oldest one that can expire. Only one wound is removed per call, so lowering
                // MaxWounds shrinks the list by at most one per new wound.
                int removeIndex = Wounds.FindIndex(w => w != null && !w.Persistent);
                if (removeIndex >= 0)
                {
                    Wound oldest = Wounds[removeIndex];
                    // A lifetime of 0 with the removed flag set tells other players to drop their
                    // copy of this wound.
                    if (oldest.SyncToFusion)
                        FusionLimbSync.BroadcastWound(
                            oldest.WoundId,
                            oldest.FusionBoneId,
                            oldest.FusionLocalPosition,
                            oldest.FusionLocalNormal,
                            oldest.BleedSeverity,
                            0f,
                            true,
                            oldest.HasBoneSpur,
                oldest.HasStumpGore,
                oldest.SmallStumpGore);
                    DestroyWoundVisuals(oldest);
                    Wounds.RemoveAt(removeIndex);
                }
                else
                {
                    // All wounds are permanent, so replace the oldest to keep memory bounded
                    Wound oldest = Wounds[0];
                    if (oldest.SyncToFusion)
                        FusionLimbSync.BroadcastWound(
                            oldest.WoundId,
                            oldest.FusionBoneId,
                            oldest.FusionLocalPosition,
                            oldest.FusionLocalNormal,
                            oldest.BleedSeverity,
                            0f,
                            true,
                            oldest.HasBoneSpur,
                oldest.HasStumpGore,
                oldest.SmallStumpGore);
                    DestroyWoundVisuals(oldest);
                    Wounds.RemoveAt(0);
                }
            }

            // Catastrophic wounds scale by SevereBleedMultiplier before clamping to 0.5–8. For
            // example, 6.6 with a multiplier of 1.5 gives 9.9, which clamps to 8.
            float bleedSeverity = Mathf.Clamp(severity * (catastrophic ? RalnozaMod.SevereBleedMultiplier : 1f), 0.5f, 8f);
            int fusionBoneId = (int)HumanBodyBones.LastBone;
            Transform fusionBoneTransform = null;
            // boneProtrusionEligible doubles as the stump-surface flag, so stump wounds measure
            // from the stump anchor or the parent bone.
            if (syncToFusion)
                fusionBoneId = FindFusionWoundBone(point, sourcePart, sourceDigit, boneProtrusionEligible, out fusionBoneTransform);
            // Synced wounds hang on the chosen humanoid bone, so the local copy and the broadcast
            // share the same bone-local coordinates.
            Transform woundAnchor = syncToFusion && fusionBoneTransform != null
                ? fusionBoneTransform
                : anchor;
            Vector3 normalized = normal.sqrMagnitude > 0.001f
                ? normal.normalized
                : Vector3.up;
            // Exposed stumps lift the mark slightly off the surface.
            Vector3 renderPoint = boneProtrusionEligible
                ? point + normalized * 0.005f
                : point;

            GameObject mark = null;
            if (RalnozaMod.WoundMarksEnabled)
                mark = CreateMark(woundAnchor, renderPoint, normalized, bleedSeverity);

            // Pre-increment means the first ID is 1. IDs only need to be unique per owner, because
            // the owner ID travels with them.
            uint woundId = ++_nextWoundId;
            byte ownerId = global::LabFusion.Player.PlayerIDManager.LocalSmallID;
            // The roll depends only on the wound ID and owner ID, so remote players given the same
            // values can reproduce it.
            bool hasBoneSpur = boneProtrusionEligible
                && RollBoneProtrusion(woundId, ownerId, RalnozaMod.BoneProtrusionChance);
            // Every stump-eligible wound gets stump gore. Only the bone spur is left to chance.
            bool hasStumpGore = boneProtrusionEligible;
            // Without an explicit expiry the wound lasts WoundLifetime. The first bleed comes
            // 0.15–0.5 s from now, and NextGroundDropAt is set to now so a catastrophic wound can
            // drop blood at once.
            var wound = new Wound
            {
                WoundId = woundId,
                Mark = mark,
                MarkRenderer = mark != null ? mark.GetComponent<Renderer>() : null,
                Anchor = woundAnchor,
                LocalPosition = woundAnchor.InverseTransformPoint(point),
                LocalNormal = woundAnchor.InverseTransformDirection(normal).normalized,
                FusionLocalPosition = fusionBoneTransform != null ? fusionBoneTransform.InverseTransformPoint(point) : Vector3.zero,
                FusionLocalNormal = fusionBoneTransform != null ? fusionBoneTransform.InverseTransformDirection(normal).normalized : Vector3.up,
                ExpiresAt = expiresAt >= 0f ? expiresAt : Time.time + RalnozaMod.WoundLifetime,
                NextBleedAt = Time.time + 0.15f + (float)WoundRandom.NextDouble() * 0.35f,
                NextGroundDropAt = Time.time,
                BleedSeverity = bleedSeverity,
                Persistent = persistent,
                ViolentBleed = catastrophic,
                HasBoneSpur = hasBoneSpur,
                HasStumpGore = hasStumpGore,
                SmallStumpGore = sourceDigit.HasValue,
                SyncToFusion = syncToFusion, SourcePart = sourcePart, SourceDigit = sourceDigit,
                OwnerId = ownerId,
                FusionBoneId = fusionBoneId,
            };

            // Added before the Ensure calls, which read the wound's Anchor, LocalPosition and
            // LocalNormal to build their visuals.
            Wounds.Add(wound);
            EnsureBoneSpur(wound);
            EnsureStumpGore(wound);
            if (RalnozaMod.BleedingEnabled)
            {
                EmitBlood(point, normal, bleedSeverity, catastrophic);
                // Because NextGroundDropAt was just set to now, this first call passes the rate
                // limit.
                if (catastrophic)
                    TryCreateGroundBloodDrop(wound, point);
            }
            if (syncToFusion)
            {
                // The lifetime has a floor of 0.1 s, so a wound whose expiry has already passed is
                // still sent as live rather than as a removal.
                FusionLimbSync.BroadcastWound(
                    wound.WoundId,
                    wound.FusionBoneId,
                    wound.FusionLocalPosition,
                    wound.FusionLocalNormal,
                    bleedSeverity,
                    Mathf.Max(0.1f, wound.ExpiresAt - Time.time),
                    false,
                    wound.HasBoneSpur,
                wound.HasStumpGore,
                wound.SmallStumpGore);
            }
        }

        /// <summary>
        /// Returns false if the head is already hidden, so repeated calls do not overwrite the
        /// saved renderer states. The flag is set first, so the method reports true even when
        /// nothing could be hidden. Unlike RestoreHead, it does not broadcast.
        /// </summary>
        private static bool HideHead(Il2CppSLZ.VRMK.Avatar avatar)
        {
            if (_headHidden)
                return false;
            _headHidden = true;
            // Stale entries are cleared so RestoreHead only touches renderers recorded by this
            // call.
            HiddenHeadMeshes.Clear();

            // Remember each renderer's previous state so restoring leaves it as it was.
            Il2CppReferenceArray<SkinnedMeshRenderer> meshes = avatar != null ? avatar.headMeshes : null;
            if (meshes != null)
            {
                for (int i = 0; i < meshes.Length; i++)
                {
                    SkinnedMeshRenderer renderer = meshes[i];
                    if (renderer == null)
                        continue;

                    HiddenHeadMeshes.Add(new HeadMeshState { Renderer = renderer, WasEnabled = renderer.enabled });
                    renderer.enabled = false;
                }
            }
            // Bone scaling is used only when no head renderer was recorded at all.
            if (HiddenHeadMeshes.Count == 0 && avatar != null && avatar.animator != null)
            {
                // Fallback for avatars without head meshes.
                try
                {
                    _scaledHeadBone = avatar.animator.GetBoneTransform(HumanBodyBones.Head);
                    if (_scaledHeadBone != null)
                    {
                        _headBoneOriginalScale = _scaledHeadBone.localScale;
                        // Scaling the head bone to zero hides everything skinned to it. The
                        // original scale is kept for RestoreHead.
                        _scaledHeadBone.localScale = Vector3.zero;
                    }
                }
                catch
                {
                    // Forgetting the bone here stops RestoreHead from applying a scale that was
                    // never saved.
                    _scaledHeadBone = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Broadcasts the head as visible only if it was hidden, then restores each saved renderer
        /// state and the bone scale. Calling it with nothing hidden just clears empty state.
        /// </summary>
        private static void RestoreHead()
        {
            if (_headHidden)
                FusionLimbSync.BroadcastBoneState((int)HumanBodyBones.Head, false, 0f);
            // Restore all non-null renderers exactly once (meshes can be destroyed before this call).
            foreach (HeadMeshState state in HiddenHeadMeshes)
                if (state.Renderer != null)
                    state.Renderer.enabled = state.WasEnabled;
            HiddenHeadMeshes.Clear();
            if (_scaledHeadBone != null)
                _scaledHeadBone.localScale = _headBoneOriginalScale;
            _scaledHeadBone = null;
            _headHidden = false;
        }

        /// <summary>
        /// Does nothing unless the head is hidden. Otherwise it restores and then re-hides against
        /// the rig's current avatar, which refreshes the recorded renderers; the restore step also
        /// broadcasts the head as visible.
        /// </summary>
        public static void RefreshHiddenHead()
        {
            if (!_headHidden)
                return;
            RestoreHead();
            RigManager rig = BoneLib.Player.RigManager;
            if (rig != null && rig.avatar != null)
                HideHead(rig.avatar);
        }

        /// <summary>
        /// Reapplies hiding for the head and for every part whose injury is still marked hidden,
        /// passing the current avatar, or null when there is no rig.
        /// </summary>
        public static void RefreshHiddenAvatar()
        {
            RefreshHiddenHead();
            RigManager rigManager = BoneLib.Player.RigManager;
            foreach (KeyValuePair<PlayerDamageReceiver.BodyPart, PartInjury> pair in PartInjuries)
            {
                PartInjury injury = pair.Value;
                if (injury.Hidden)
                    ApplyPartHide(rigManager != null ? rigManager.avatar : null, pair.Key, injury);
            }
        }

        /// <summary>
        /// Resets every part injury: broadcasts visibility for hidden parts, restores scaled bones,
        /// zeroes damage and expiry, and removes the part's wounds. The dictionary entries are
        /// kept, unlike the digit reset, which clears them.
        /// </summary>
        public static void RestoreAllParts()
        {
            foreach (KeyValuePair<PlayerDamageReceiver.BodyPart, PartInjury> pair in PartInjuries)
            {
                PartInjury injury = pair.Value;
                if (injury.Hidden)
                    BroadcastPartBoneState(pair.Key, false, 0f);
                RestoreScaledBones(injury);
                injury.Damage = 0f;
                injury.ExpiresAt = 0f;
                injury.Hidden = false;
                RemovePartWounds(pair.Key);
            }
        }

        /// <summary>
        /// Digit bone scales are restored only for hidden digits, since only those were shrunk. The
        /// dictionary is then cleared.
        /// </summary>
        public static void RestoreDigitInjuries()
        {
            foreach (KeyValuePair<HumanBodyBones, DigitInjury> pair in DigitInjuries)
            {
                DigitInjury injury = pair.Value;
                if (injury.Hidden)
                    FusionLimbSync.BroadcastBoneState((int)pair.Key, false, 0f);
                if (injury.Bone != null && injury.Hidden)
                    injury.Bone.localScale = injury.OriginalScale;
                injury.Damage = 0f;
                injury.ExpiresAt = 0f;
                injury.Hidden = false;
                RemoveDigitWounds(pair.Key);
            }
            DigitInjuries.Clear();
        }

        private static void RemovePartWounds(PlayerDamageReceiver.BodyPart part)
        {
            // The loop runs backwards so RemoveAt does not skip the entry that shifts into the
            // removed slot.
            for (int i = Wounds.Count - 1; i >= 0; i--)
            {
                // Wounds tied to a digit are left for RemoveDigitWounds, even when their
                // SourcePart matches.
                if (Wounds[i].SourcePart != part || Wounds[i].SourceDigit.HasValue)
                    continue;
                // Fading or violently bleeding wounds that have not yet expired are kept. Once
                // expired they are removed like the others.
                if (Wounds[i].Fading && Wounds[i].ExpiresAt > Time.time)
                    continue;
                if (Wounds[i].ViolentBleed && Wounds[i].ExpiresAt > Time.time)
                    continue;

                if (Wounds[i].SyncToFusion)
                    FusionLimbSync.BroadcastWound(
                        Wounds[i].WoundId,
                        Wounds[i].FusionBoneId,
                        Wounds[i].FusionLocalPosition,
                        Wounds[i].FusionLocalNormal,
                        Wounds[i].BleedSeverity,
                        0f,
                        true,
                        Wounds[i].HasBoneSpur,
                Wounds[i].HasStumpGore,
                Wounds[i].SmallStumpGore);
                DestroyWoundVisuals(Wounds[i]);
                Wounds.RemoveAt(i);
            }
        }

        private static void RemoveDigitWounds(HumanBodyBones digit)
        {
            for (int i = Wounds.Count - 1; i >= 0; i--)
            {
                // Nullable comparison: wounds with no digit never match, so part wounds are
                // untouched.
                if (Wounds[i].SourceDigit != digit)
                    continue;
                if (Wounds[i].Fading && Wounds[i].ExpiresAt > Time.time)
                    continue;
                if (Wounds[i].ViolentBleed && Wounds[i].ExpiresAt > Time.time)
                    continue;
                if (Wounds[i].SyncToFusion)
                    FusionLimbSync.BroadcastWound(
                        Wounds[i].WoundId,
                        Wounds[i].FusionBoneId,
                        Wounds[i].FusionLocalPosition,
                        Wounds[i].FusionLocalNormal,
                        Wounds[i].BleedSeverity,
                        0f,
                        true,
                        Wounds[i].HasBoneSpur,
                Wounds[i].HasStumpGore,
                Wounds[i].SmallStumpGore);
                DestroyWoundVisuals(Wounds[i]);
                Wounds.RemoveAt(i);
            }
        }

        /// <summary>
        /// Builds a flat splat from a cylinder primitive, parented to the anchor while keeping its
        /// world placement, and sized from severity.
        /// </summary>
        private static GameObject CreateMark(Transform anchor, Vector3 position, Vector3 normal, float severity)
        {
            var mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mark.name = "Ralnoza_WoundMark";
            mark.transform.SetParent(anchor, true);

            // Pointing the forward axis along the normal and adding a 2 mm offset keep the mark
            // just above the body surface.
            Vector3 normalized = normal.sqrMagnitude > 0.001f
                ? normal.normalized
                : Vector3.up;

            // Keep the mark's height perpendicular to the body for a thin marking.
            mark.transform.SetPositionAndRotation(
                position + normalized * 0.002f,
                Quaternion.LookRotation(normalized));

            // Width is WoundMarkSize times the square root of severity, clamped to 1–2.5. For
            // example, severity 4 doubles a size of 0.03 to 0.06, and the result is held to 0.5–10
            // cm.
            float baseWidth = Mathf.Clamp(RalnozaMod.WoundMarkSize * Mathf.Clamp(Mathf.Sqrt(severity), 1f, 2.5f), 0.005f, 0.1f);
            // The length is 0.72–1.44 times the width, so marks vary from squat to elongated.
            float lengthRoll = 0.72f + (float)WoundRandom.NextDouble() * 0.72f;
            mark.transform.localScale = BloodMarkScale.ToLocalScale(
                mark.transform,
                baseWidth,
                baseWidth * lengthRoll);

            // Removing the primitive's collider keeps the mark out of physics and raycasts.
            var collider = mark.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);

            var renderer = mark.GetComponent<Renderer>();
            if (renderer != null)
            {
                // All marks share a single cached material.
                renderer.sharedMaterial = GetMarkMaterial();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return mark;
        }

        /// <summary>
        /// Drops a short-lived blood splat on the ground under a violently bleeding wound. The rate
        /// limit is 0.38 s divided by BleedIntensity, clamped to 0.18–0.45 s. For example, an
        /// intensity of 2 gives 0.19 s, and 0.5 gives 0.76 s, which clamps to 0.45 s.
        /// </summary>
        private static void TryCreateGroundBloodDrop(Wound wound, Vector3 woundPosition)
        {
            if (wound == null || !wound.ViolentBleed || Time.time < wound.NextGroundDropAt)
                return;

            float interval = 0.38f / Mathf.Clamp(RalnozaMod.BleedIntensity, 0.5f, 2f);
            // The timer advances before the cap check, so a full drop list still uses up this
            // interval.
            wound.NextGroundDropAt = Time.time + Mathf.Clamp(interval, 0.18f, 0.45f);
            if (GroundBloodDrops.Count >= MaximumGroundBloodDrops)
                return;

            try
            {
                Vector3 origin = woundPosition + Vector3.up * 0.035f;
                // The ray starts 3.5 cm above the wound and casts 10 m down against every layer
                // except layer 2, ignoring triggers. Only as many hits as the shared buffer holds
                // are considered.
                int hitCount = Physics.RaycastNonAlloc(
                    origin,
                    Vector3.down,
                    GroundBloodRaycastHits,
                    10f,
                    ~4,
                    QueryTriggerInteraction.Ignore);

                float nearestDistance = float.MaxValue;
                RaycastHit closest = default;
                // Picks the nearest hit that is not part of any RigManager, so blood lands on the
                // ground rather than on a player body.
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = GroundBloodRaycastHits[i];
                    if (hit.collider == null || hit.distance >= nearestDistance)
                        continue;

                    bool isRigBody = false;
                    try
                    {
                        isRigBody = hit.collider.GetComponentInParent<RigManager>() != null;
                    }
                    catch
                    {
                    }
                    if (isRigBody)
                        continue;

                    nearestDistance = hit.distance;
                    closest = hit;
                }

                if (closest.collider == null)
                    return;

                GameObject drop = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                drop.name = "Ralnoza_GroundBloodDrop";
                // Sits 3 mm off the surface, facing along the hit normal, with a random spin
                // around it.
                drop.transform.SetPositionAndRotation(
                    closest.point + closest.normal * 0.003f,
                    Quaternion.AngleAxis(RandomRange(0f, 360f), closest.normal) * Quaternion.LookRotation(closest.normal));

                // Base size is 4.5–9 cm, scaled by the square root of severity clamped to 0.8–1.8,
                // with a 0.75–1.35 aspect.
                float dropSize = RandomRange(0.045f, 0.09f) * Mathf.Clamp(Mathf.Sqrt(wound.BleedSeverity), 0.8f, 1.8f);
                drop.transform.localScale = new Vector3(
                    dropSize,
                    dropSize * RandomRange(0.75f, 1.35f),
                    1f);

                Collider collider = drop.GetComponent<Collider>();
                if (collider != null)
                    UnityEngine.Object.Destroy(collider);

                Renderer renderer = drop.GetComponent<Renderer>();
                // Without a renderer or material the drop cannot be drawn, so it is destroyed
                // rather than tracked.
                if (renderer == null || GetMarkMaterial() == null)
                {
                    UnityEngine.Object.Destroy(drop);
                    return;
                }
                renderer.sharedMaterial = GetMarkMaterial();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Sorting order 2 is applied to the drop renderer.
                renderer.sortingOrder = 2;

                GroundBloodDrops.Add(new GroundBloodDrop
                {
                    Object = drop,
                    ExpiresAt = Time.time + GroundBloodDropLifetime
                });
            }
            catch (Exception error)
            {
                MelonLoader.MelonLogger.Warning("Could not create a short-lived ground blood drop: " + error.Message);
            }
        }

        /// <summary>
        /// Destroys expired drops and forgets drops already destroyed elsewhere. The loop runs
        /// backwards so RemoveAt is safe while iterating.
        /// </summary>
        private static void TickGroundBloodDrops()
        {
            for (int i = GroundBloodDrops.Count - 1; i >= 0; i--)
            {
                GroundBloodDrop drop = GroundBloodDrops[i];
                if (drop.Object != null && Time.time < drop.ExpiresAt)
                    continue;

                if (drop.Object != null)
                    UnityEngine.Object.Destroy(drop.Object);
                GroundBloodDrops.RemoveAt(i);
            }
        }

        /// <summary>
        /// Lazily builds the shared splatter material. If none of the three shaders is found it
        /// returns null without caching anything, so later calls try again.
        /// </summary>
        internal static Material GetMarkMaterial()
        {
            if (_markMaterial != null)
                return _markMaterial;

            var shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
                return null;

            _woundTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Ralnoza_WoundSplatterTexture",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // Large-to-small seeded ellipses resemble fractal blood flow/spray.
            var lobes = new Vector3[8];
            // One large central lobe of radius 0.22, plus seven smaller lobes of radius 0.035–0.1
            // placed within 0.25 of the centre. They are generated once, so all marks share the
            // same pattern.
            lobes[0] = new Vector3(0.5f, 0.5f, 0.22f);
            for (int i = 1; i < lobes.Length; i++)
                lobes[i] = new Vector3(0.5f + RandomRange(-0.25f, 0.25f), 0.5f + RandomRange(-0.25f, 0.25f), RandomRange(0.035f, 0.1f));

            var pixels = new Color[_woundTexture.width * _woundTexture.height];
            for (int x = 0; x < _woundTexture.width; x++)
            {
                for (int y = 0; y < _woundTexture.height; y++)
                {
                    float u = (y + 0.5f) / _woundTexture.width;
                    float v = (x + 0.5f) / _woundTexture.height;
                    float alpha = 0f;
                    foreach (Vector3 lobe in lobes)
                    {
                        // Each lobe is an ellipse squashed to 0.78 of its radius in v, with d ≤ 1
                        // inside it.
                        float dx = (u - lobe.x) / lobe.z;
                        float dy = (v - lobe.y) / (lobe.z * 0.78f);
                        float d = dx * dx + dy * dy;
                        // Alpha is the strongest lobe contribution, clamp01((1 − d) × 1.4). For
                        // example, d = 0.5 gives 0.7, and d at or below about 0.29 reaches full
                        // opacity.
                        if (d < 1f)
                            alpha = Mathf.Max(alpha, Mathf.Clamp01((1f - d) * 1.4f));
                    }
                    pixels[x * _woundTexture.width + y] = new Color(0.22f, 0.006f, 0.004f, alpha);
                }
            }
            _woundTexture.SetPixels(pixels);
            _woundTexture.Apply(false, false);

            // A white tint leaves the texture's dark red unchanged. Queue 3200 comes after Unity's
            // default transparent queue of 3000.
            _markMaterial = new Material(shader)
            {
                name = "Ralnoza_WoundSplatterMaterial",
                color = Color.white,
                mainTexture = _woundTexture,
                renderQueue = 3200
            };

            return _markMaterial;
        }

        /// <summary>
        /// Settings of 0 or below never roll a spur and 100 or above always do. Between those, a
        /// chance of 25 succeeds when the stable value falls below 0.25.
        /// </summary>
        private static bool RollBoneProtrusion(uint woundId, byte ownerId, float chancePercent)
        {
            if (chancePercent <= 0f)
                return false;
            if (chancePercent >= 100f)
                return true;

            // Deterministic hash: every player with the same wound ID reaches the same result.
            uint seed = woundId ^ ((uint)ownerId << 24) ^ 0x9E3779B9u;
            return StableRandom01(seed) * 100f < chancePercent;
        }

        /// <summary>
        /// Three xorshift32 steps, keeping the low 24 bits divided by 2^24 − 1, give a value in [0,
        /// 1]. A seed of 0 stays 0 and yields 0.
        /// </summary>
        private static float StableRandom01(uint seed)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            return (seed & 0xFFFFFFu) / 16777215f;
        }

        private static void EnsureBoneSpur(Wound wound)
        {
            // Runs at most once per wound: the attempted flag is set before building, so a failed
            // attempt is not retried.
            if (wound == null || !wound.HasBoneSpur || wound.Anchor == null || wound.BoneSpur != null || wound.BoneSpurAttempted)
                return;
            wound.BoneSpurAttempted = true;

            try
            {
                Mesh mesh = GetBoneSpurMesh();
                Material material = GetBoneSpurMaterial();
                if (mesh == null || material == null)
                    return;

                var spur = new GameObject("Ralnoza_ProtrudingBone");
                spur.transform.SetParent(wound.Anchor, false);

                Vector3 axis = wound.LocalNormal.sqrMagnitude > 0.001f
                    ? wound.LocalNormal.normalized
                    : Vector3.forward;
                // A separate seed constant and the per-value XORs give independent tilt, twist,
                // spin and length, all reproducible from the wound ID and owner ID.
                uint seed = wound.WoundId ^ ((uint)wound.OwnerId << 24) ^ 0xA511E9B3u;
                // Tilt and twist fall within ±17 degrees, and spin anywhere in 0–360 degrees.
                float tilt = (StableRandom01(seed) - 0.5f) * 34f;
                float twist = (StableRandom01(seed ^ 0x68BC21EBu) - 0.5f) * 34f;
                float spin = StableRandom01(seed ^ 0x02E5BE93u) * 360f;
                // The spur base sits 6 mm out along the wound normal in world units, converted
                // into the anchor's local space.
                spur.transform.localPosition = wound.LocalPosition + BloodMarkScale.LocalOffsetForWorldDistance(wound.Anchor, axis, 0.006f);
                spur.transform.localRotation = Quaternion.LookRotation(axis) * Quaternion.Euler(tilt, twist, spin);

                // Recreate the same world-unit size locally rather than
                // letting a fixed child multiply through that hierarchy.
                float forwardLength = 0.8f + StableRandom01(seed ^ 0x967A889Bu) * 0.7f;
                spur.transform.localScale = BloodMarkScale.ToLocal3DScale(
                    spur.transform, new Vector3(0.85f, 0.85f, forwardLength));

                var filter = spur.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var renderer = spur.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // BoneSpur is set only once every component exists, so an exception leaves it
                // null.
                wound.BoneSpur = spur;
            }
            catch (Exception error)
            {
                MelonLogger.Warning("A stump bone detail could not be created: " + error.Message);
            }
        }
    }
}
