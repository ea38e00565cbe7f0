/*
 * Turns hits on a player's body sections and fingers into hidden bones. Damage for each section or
 * finger adds up until a configured threshold; then the matching humanoid bones are scaled to zero
 * after a short snap, sounds play, the state is broadcast by bone index, and a bleeding wound is
 * attached at the stump. PartInjuries keeps, for each section, every bone it zeroed and that
 * bone's original scale. Chest and hip sections hide bones that limb sections also hide, so every
 * restore and snap step first asks FindScaledBone whether another record still holds the bone.
 * UpdatePartSnap and UpdateDigitSnap set the snap scale for the current time on each call.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.AI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.VFX;
using Il2CppSLZ.VRMK;

namespace Ralnoza;

internal static partial class DamageHooks
{
    /// <summary>
    /// Adds one hit to a section's running total and hides the section on the hit that crosses its
    /// threshold. It returns true only for that crossing hit; earlier hits and all later hits while
    /// hidden return false.
    /// </summary>
    private static bool RegisterPartDamage(RigManager rig, PlayerDamageReceiver.BodyPart part, float damage)
    {
        // Only limb sections and core (chest or hip) sections are tracked; anything else, or the
        // feature being off, leaves PartInjuries untouched.
        if (!RalnozaMod.HideLimbPartsOnSevere || (!IsHideablePart(part) && !IsCorePart(part)))
            return false;

        // A record is created on first damage and reused afterward, so damage accumulates per
        // section.
        if (!PartInjuries.TryGetValue(part, out PartInjury? injury))
        {
            injury = new PartInjury();
            PartInjuries.Add(part, injury);
        }

        // Negative damage is clamped to zero, so a hit can never lower the total.
        injury.Damage += Mathf.Max(0f, damage);
        // Example: with a threshold of 30, hits of 20 and 15 bring the total to 35, so the second
        // hit hides the section; a third hit returns here because Hidden is already set.
        if (injury.Hidden || injury.Damage < GetPartHideThreshold(part))
            return false;

        injury.Hidden = true;
        injury.ExpiresAt = Time.time + RalnozaMod.InjuryDuration;
        // ApplyPartHide must run before StartPartSnap, because it fills ScaledBones, which the
        // snap then scales up to 1.18 times.
        ApplyPartHide(rig != null ? rig.avatar : null, part, injury);
        StartPartSnap(injury);
        Transform? partBone = GetPartBone(rig != null ? rig.avatar : null, part);
        // The sound position falls back from the hidden bone to the rig root, and to the world
        // origin when there is no rig.
        AudioFeedback.EmitBoneSnap(partBone != null ? partBone.position : (rig != null ? rig.transform.position : Vector3.zero));
        AudioFeedback.EmitLimbLoss(partBone != null ? partBone.position : (rig != null ? rig.transform.position : Vector3.zero));
        // The remaining time sent equals InjuryDuration, since ExpiresAt was set from the same
        // Time.time just above.
        BroadcastPartBoneState(part, true, injury.ExpiresAt - Time.time);

        Il2CppSLZ.VRMK.Avatar? sourceAvatar = rig != null ? rig.avatar : null;
        // The anchor falls back from the stump joint to the avatar root and then the rig root;
        // with none of them, no wound is added.
        Transform? anchor = GetStumpAnchor(sourceAvatar, part) ?? (sourceAvatar != null ? sourceAvatar.transform : (rig != null ? rig.transform : null));
        if (anchor != null)
        {
            Transform? dismemberedBone = GetPartBone(sourceAvatar, part);
            Vector3 woundPosition = dismemberedBone != null ? dismemberedBone.position : anchor.position;
            Transform forwardRoot = sourceAvatar != null ? sourceAvatar.transform : anchor;
            // The normal points from the avatar root out to the wound, so a limb wound faces away
            // from the body.
            Vector3 woundNormal = (woundPosition - forwardRoot.position).normalized;
            // When the wound sits on the avatar root the difference is zero and normalizing gives
            // a zero vector, so the anchor's up axis is used instead.
            if (woundNormal.sqrMagnitude < 0.001f)
                woundNormal = anchor.up;

            AddWoundAt(anchor, woundPosition, woundNormal, true, Time.time + RalnozaMod.SeveredBleedDuration, true, part, 7f, null, true, true);
        }

        return true;
    }

    private static bool IsHandPart(PlayerDamageReceiver.BodyPart part)
    {
        return part == PlayerDamageReceiver.BodyPart.Hand_Left ||
            part == PlayerDamageReceiver.BodyPart.Hand_Right;
    }

    /// <summary>
    /// Returns true for upper and lower arm and leg sections and both feet; hands, head, neck and
    /// core sections return false.
    /// </summary>
    private static bool ShouldLimpOnSectionLoss(PlayerDamageReceiver.BodyPart part)
    {
        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Foot_Left:
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Foot_Right:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Hands use their own threshold and core sections use the whole-limb threshold; every other
    /// section uses the limb-section threshold.
    /// </summary>
    private static float GetPartHideThreshold(PlayerDamageReceiver.BodyPart part)
    {
        return IsHandPart(part) ? RalnozaMod.HandHideThreshold :
            IsCorePart(part) ? RalnozaMod.WholeLimbHideThreshold :
            RalnozaMod.LimbPartHideThreshold;
    }

    /// <summary>
    /// Finds the finger bone nearest the hit on the given hand and accumulates damage on it. It
    /// hides that finger when the total reaches FingerBreakThreshold and returns true only on that
    /// breaking hit.
    /// </summary>
    private static bool RegisterDigitDamage(RigManager rig, PlayerDamageReceiver receiver, PlayerDamageReceiver.BodyPart handPart, Attack attack)
    {
        if (rig == null || rig.avatar == null || rig.avatar.animator == null || receiver == null || attack == null)
            return false;

        HumanBodyBones parentBone = handPart == PlayerDamageReceiver.BodyPart.Hand_Left ?
            HumanBodyBones.LeftHand : HumanBodyBones.RightHand;
        HumanBodyBones[] fingerBones = handPart == PlayerDamageReceiver.BodyPart.Hand_Left ?
            LeftFingerBones : RightFingerBones;
        Collider? handCollider = receiver.GetComponent<Collider>();
        // The hit is projected onto the hand's collider, so the nearest finger is measured from
        // the hand surface rather than from the attack origin. Without a collider, the receiver's
        // position is used.
        Vector3 attackPoint = handCollider != null ? handCollider.ClosestPoint(attack.origin) : receiver.transform.position;
        Transform? closestBone = null;
        HumanBodyBones closestBoneType = HumanBodyBones.LastBone;
        // Distances are compared squared, which keeps the same ordering without a square root.
        float closestDistance = float.MaxValue;
        foreach (HumanBodyBones boneType in fingerBones)
        {
            Transform? candidate;
            try
            {
                // A failing bone lookup skips that finger instead of aborting the search; missing
                // optional finger bones give null and are skipped below.
                candidate = rig.avatar.animator.GetBoneTransform(boneType);
            }
            catch
            {
                continue;
            }

            if (candidate == null)
                continue;

            float distanceSqr = (candidate.position - attackPoint).sqrMagnitude;
            if (distanceSqr >= closestDistance)
                continue;

            closestDistance = distanceSqr;
            closestBone = candidate;
            closestBoneType = boneType;
        }

        if (closestBone == null)
            return false;

        // Records are keyed by bone type, so one finger keeps its damage even if its Transform
        // changes.
        if (!DigitInjuries.TryGetValue(closestBoneType, out DigitInjury? injury))
        {
            injury = new DigitInjury
            {
                Bone = closestBone,
                OriginalScale = closestBone.localScale,
                HandPart = handPart
            };
            DigitInjuries.Add(closestBoneType, injury);
        }
        else if (injury.Bone != closestBone)
        {
            // When the bone type now resolves to a different Transform, the old bone gets its
            // scale back and the record moves to the new bone. The new bone is zeroed at once if
            // the finger was already hidden.
            if (injury.Bone != null && injury.Hidden)
                injury.Bone.localScale = injury.OriginalScale;

            injury.Bone = closestBone;
            injury.OriginalScale = closestBone.localScale;
            if (injury.Hidden)
                closestBone.localScale = Vector3.zero;
        }

        injury.HandPart = handPart;
        injury.Damage += Mathf.Max(0f, attack.damage);
        // Expiry is pushed forward on every hit, even hits that do not break the finger.
        injury.ExpiresAt = Time.time + RalnozaMod.InjuryDuration;
        if (injury.Hidden || injury.Damage < RalnozaMod.FingerBreakThreshold)
            return false;

        injury.Hidden = true;
        AudioFeedback.EmitBoneSnap(closestBone.position);
        AudioFeedback.EmitLimbLoss(closestBone.position);
        // The snap runs for 0.16 seconds; UpdateDigitSnap shrinks the bone from this 1.18 times
        // scale to zero.
        injury.HideAnimationStartedAt = Time.time;
        injury.HideAnimationEndsAt = Time.time + 0.16f;
        injury.Bone.localScale = injury.OriginalScale * 1.18f;
        // The finger's HumanBodyBones value goes out as an int on the same channel that section
        // bones use.
        FusionLimbSync.BroadcastBoneState((int)closestBoneType, true, RalnozaMod.InjuryDuration);

        Transform handBone = rig.avatar.animator.GetBoneTransform(parentBone);
        // The wound is parented to the finger's parent bone, falling back to the hand bone and
        // then to the finger itself.
        Transform anchor = closestBone.parent != null ? closestBone.parent : (handBone != null ? handBone : closestBone);
        // The normal runs from the hand bone to the finger. When the two coincide, the finger's
        // forward axis is used instead.
        Vector3 woundNormal = handBone != null ? closestBone.position - handBone.position : closestBone.forward;
        if (woundNormal.sqrMagnitude < 0.001f)
            woundNormal = closestBone.forward;

        woundNormal.Normalize();
        // The wound is pushed 8 mm outward along the normal, past the finger's pivot.
        Vector3 woundPosition = closestBone.position + woundNormal * 0.008f;
        AddWoundAt(anchor, woundPosition, woundNormal, true, Time.time + RalnozaMod.SeveredBleedDuration, true, handPart, 8f, closestBoneType, true, true);

        return true;
    }
    /// <summary>
    /// The twelve arm, hand, leg and foot sections that hide by a single bone through GetHideBone.
    /// </summary>
    private static bool IsHideablePart(PlayerDamageReceiver.BodyPart part)
    {
        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Hand_Left:
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Hand_Right:
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Foot_Left:
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Foot_Right:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps each limb group to its upper section, whose bone carries the whole limb. Any other
    /// group falls back to the left upper arm.
    /// </summary>
    private static PlayerDamageReceiver.BodyPart GetLimbRootPart(LimbGroup group)
    {
        switch (group)
        {
            case LimbGroup.LeftArm: return PlayerDamageReceiver.BodyPart.Arm_Upper_Left;
            case LimbGroup.RightArm: return PlayerDamageReceiver.BodyPart.Arm_Upper_Right;
            case LimbGroup.LeftLeg: return PlayerDamageReceiver.BodyPart.Leg_Upper_Left;
            case LimbGroup.RightLeg: return PlayerDamageReceiver.BodyPart.Leg_Upper_Right;
            default: return PlayerDamageReceiver.BodyPart.Arm_Upper_Left;
        }
    }

    /// <summary>
    /// Hides an entire limb by hiding its root section with a caller-supplied expiry. Past the
    /// guards it always returns true, because Hidden is either already set or set here.
    /// </summary>
    private static bool HideWholeLimb(RigManager rig, LimbGroup group, float expiresAt)
    {
        if (!RalnozaMod.HideLimbPartsOnSevere || !RalnozaMod.WholeLimbLossEnabled ||
            !IsSyncableLimb(group) || rig == null || rig.avatar == null || rig.avatar.animator == null)
            return false;

        PlayerDamageReceiver.BodyPart rootPart = GetLimbRootPart(group);
        if (!PartInjuries.TryGetValue(rootPart, out PartInjury? injury))
        {
            injury = new PartInjury();
            PartInjuries.Add(rootPart, injury);
        }

        // Hide, sounds, broadcast and wound happen only on the first call; later calls keep the
        // existing expiry.
        bool alreadyHidden = injury.Hidden;
        if (!alreadyHidden)
        {
            // Damage is raised to at least the limb-section threshold; any higher total already
            // accumulated is kept.
            injury.Damage = Mathf.Max(injury.Damage, RalnozaMod.LimbPartHideThreshold);
            injury.Hidden = true;
            injury.ExpiresAt = expiresAt;
            ApplyPartHide(rig.avatar, rootPart, injury);
            StartPartSnap(injury);
            Transform? rootBone = GetPartBone(rig.avatar, rootPart);
            Vector3 snapPos = rootBone != null ? rootBone.position : rig.transform.position;
            AudioFeedback.EmitBoneSnap(snapPos);
            AudioFeedback.EmitLimbLoss(snapPos);
            BroadcastPartBoneState(rootPart, true, expiresAt - Time.time);
        }

        // The anchor falls back to the root bone's parent, then to the avatar root. A failing
        // lookup leaves it null, and the avatar root is used below.
        Transform anchor = GetStumpAnchor(rig.avatar, rootPart);
        if (anchor == null)
        {
            try
            {
                Transform hideBoneForAnchor = rig.avatar.animator.GetBoneTransform(GetHideBone(rootPart));
                anchor = (hideBoneForAnchor != null && hideBoneForAnchor.parent != null)
                    ? hideBoneForAnchor.parent
                    : rig.avatar.transform;
            }
            catch
            {
            }
        }

        if (anchor == null)
            anchor = rig.avatar.transform;

        // Only seed a dismember emitter on first hide; repeated ticks must not respawn a fresh stream.
        if (!alreadyHidden && anchor != null)
        {
            Transform forwardRoot = rig.avatar.transform;
            Transform? dismemberedBone = GetPartBone(rig.avatar, rootPart);
            Vector3 woundPosition = dismemberedBone != null ? dismemberedBone.position : anchor.position;
            Vector3 woundNormal = (woundPosition - forwardRoot.position).normalized;
            if (woundNormal.sqrMagnitude < 0.001f)
                woundNormal = anchor.up;

            AddWoundAt(anchor, woundPosition, woundNormal, true, Time.time + RalnozaMod.SeveredBleedDuration, true, rootPart, 8f, null, true, true);
        }

        // This is true on every path that reaches here.
        return injury.Hidden;
    }

    /// <summary>
    /// Maps each limb section to the one humanoid bone that is zeroed to hide it; every other part
    /// maps to LastBone.
    /// </summary>
    private static HumanBodyBones GetHideBone(PlayerDamageReceiver.BodyPart part)
    {
        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left: return HumanBodyBones.LeftUpperArm;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left: return HumanBodyBones.LeftLowerArm;
            case PlayerDamageReceiver.BodyPart.Hand_Left: return HumanBodyBones.LeftHand;
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right: return HumanBodyBones.RightUpperArm;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right: return HumanBodyBones.RightLowerArm;
            case PlayerDamageReceiver.BodyPart.Hand_Right: return HumanBodyBones.RightHand;
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left: return HumanBodyBones.LeftUpperLeg;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left: return HumanBodyBones.LeftLowerLeg;
            case PlayerDamageReceiver.BodyPart.Foot_Left: return HumanBodyBones.LeftFoot;
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right: return HumanBodyBones.RightUpperLeg;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right: return HumanBodyBones.RightLowerLeg;
            case PlayerDamageReceiver.BodyPart.Foot_Right: return HumanBodyBones.RightFoot;
            default: return HumanBodyBones.LastBone;
        }
    }

    /// <summary>
    /// Like GetHideBone, except that upper arms map to the shoulder, so their stump fallback sits
    /// one joint closer to the torso.
    /// </summary>
    private static HumanBodyBones GetJointBone(PlayerDamageReceiver.BodyPart part)
    {
        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left: return HumanBodyBones.LeftShoulder;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left: return HumanBodyBones.LeftLowerArm;
            case PlayerDamageReceiver.BodyPart.Hand_Left: return HumanBodyBones.LeftHand;
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right: return HumanBodyBones.RightShoulder;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right: return HumanBodyBones.RightLowerArm;
            case PlayerDamageReceiver.BodyPart.Hand_Right: return HumanBodyBones.RightHand;
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left: return HumanBodyBones.LeftUpperLeg;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left: return HumanBodyBones.LeftLowerLeg;
            case PlayerDamageReceiver.BodyPart.Foot_Left: return HumanBodyBones.LeftFoot;
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right: return HumanBodyBones.RightUpperLeg;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right: return HumanBodyBones.RightLowerLeg;
            case PlayerDamageReceiver.BodyPart.Foot_Right: return HumanBodyBones.RightFoot;
            default: return HumanBodyBones.LastBone;
        }
    }

    // Wound origin: the proximal joint the missing part hangs off, so blood sprays out of the
    // stump and the VFX emitter (parented to that joint) tracks the limb as the player moves.
    private static Transform? GetStumpAnchor(global::Il2CppSLZ.VRMK.Avatar? avatar, PlayerDamageReceiver.BodyPart part)
    {
        if (avatar == null || avatar.animator == null)
            return null;

        try
        {
            // Prefer parenting the emitter to the hidden bone's parent so blood follows the stump everywhere.
            Transform? dismemberedBone = GetPartBone(avatar, part);
            if (dismemberedBone != null && dismemberedBone.parent != null)
                return dismemberedBone.parent;

            // This branch is reached only when the core bone has no parent or was not found. It
            // then returns the core bone itself, or null.
            if (IsCorePart(part))
            {
                Transform? coreBone = GetCoreStumpBone(avatar, part);
                return coreBone != null && coreBone.parent != null ? coreBone.parent : coreBone;
            }

            // On a standard humanoid hierarchy this gives the parent of the joint bone, with the
            // joint and then the hidden bone as fallbacks.
            Transform joint = avatar.animator.GetBoneTransform(GetJointBone(part));
            return joint != null && joint.parent != null ? joint.parent : (joint ?? dismemberedBone);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the bone that is visibly lost for a part: the core stump bone for chest and hip
    /// sections, otherwise the single hide bone. A failing lookup gives null.
    /// </summary>
    private static Transform? GetPartBone(global::Il2CppSLZ.VRMK.Avatar? avatar, PlayerDamageReceiver.BodyPart part)
    {
        if (avatar == null || avatar.animator == null)
            return null;

        if (IsCorePart(part))
            return GetCoreStumpBone(avatar, part);

        try
        {
            return avatar.animator.GetBoneTransform(GetHideBone(part));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Chest sections prefer UpperChest, which is optional in humanoid rigs, and fall back to
    /// Chest; hip sections use Hips. Any other part gives null.
    /// </summary>
    private static Transform? GetCoreStumpBone(global::Il2CppSLZ.VRMK.Avatar? avatar, PlayerDamageReceiver.BodyPart part)
    {
        if (avatar == null || avatar.animator == null)
            return null;

        try
        {
            if (IsChestCorePart(part))
                return avatar.animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                    avatar.animator.GetBoneTransform(HumanBodyBones.Chest);

            if (IsHipCorePart(part))
                return avatar.animator.GetBoneTransform(HumanBodyBones.Hips);
        }
        catch
        {
        }

        return null;
    }

    private static void ApplyPartHide(global::Il2CppSLZ.VRMK.Avatar? avatar, PlayerDamageReceiver.BodyPart part, PartInjury injury)
    {
        // Restore before re-hiding so a bone already at zero scale is never recorded as its
        // original scale, and so ScaledBones does not collect duplicate entries. A bone that
        // another part already hides takes that part's recorded scale.
        RestoreScaledBones(injury);

        // This check comes after the restore, so a section's old bones get their scale back even
        // when no avatar is available now.
        if (avatar == null || avatar.animator == null)
            return;

        try
        {
            // Core sections hide a list of bones: the whole upper body or both legs. Limb sections
            // hide one bone.
            HumanBodyBones[] bonesToHide = IsCorePart(part)
                ? GetCoreHideBones(part)
                : new[] { GetHideBone(part) };

            foreach (HumanBodyBones boneType in bonesToHide)
            {
                Transform bone = avatar.animator.GetBoneTransform(boneType);
                if (bone == null)
                    continue;

                // The bone is recorded before it is zeroed. If another section already holds it at
                // zero, that section's recorded scale is reused, so zero is never stored as an
                // original.
                injury.ScaledBones.Add(new BoneScaleState
                {
                    Bone = bone,
                    OriginalScale = FindScaledBone(bone, injury)?.OriginalScale ?? bone.localScale
                });

                bone.localScale = Vector3.zero;
            }
        }
        catch (Exception ex)
        {
            // On an exception, bones handled before it stay recorded and zeroed, and the rest of
            // this section stays visible.
            MelonLogger.Warning($"Could not hide damaged {part} section on this avatar: {ex.Message}");
        }
    }

    /// <summary>
    /// Bones that another part still hides are left to that part: they stay at zero, through
    /// either part's snap, until the last part holding them is restored.
    /// </summary>
    private static void RestoreScaledBones(PartInjury injury)
    {
        foreach (BoneScaleState scaleState in injury.ScaledBones)
        {
            if (scaleState.Bone != null && FindScaledBone(scaleState.Bone, injury) == null)
                scaleState.Bone.localScale = scaleState.OriginalScale;
        }

        // The list is emptied even for bones left to another section, so this record no longer
        // claims them.
        injury.ScaledBones.Clear();
    }

    /// <summary>
    /// Searches every other section's record for the bone and returns the first match, or null.
    /// Digit records are not searched.
    /// </summary>
    private static BoneScaleState? FindScaledBone(Transform bone, PartInjury except)
    {
        foreach (PartInjury other in PartInjuries.Values)
        {
            if (other == except)
                continue;
            foreach (BoneScaleState scaleState in other.ScaledBones)
            {
                if (scaleState.Bone == bone)
                    return scaleState;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets a 0.16 second snap window and pops each bone this record alone holds to 1.18 times its
    /// original scale. This replaces the zero scale ApplyPartHide just set.
    /// </summary>
    private static void StartPartSnap(PartInjury injury)
    {
        injury.HideAnimationStartedAt = Time.time;
        injury.HideAnimationEndsAt = Time.time + 0.16f;
        foreach (BoneScaleState scaleState in injury.ScaledBones)
        {
            if (scaleState.Bone != null && FindScaledBone(scaleState.Bone, injury) == null)
                scaleState.Bone.localScale = scaleState.OriginalScale * 1.18f;
        }
    }

    private static void UpdatePartSnap(PartInjury injury)
    {
        // A non-positive end time means no snap has been started on this record.
        if (injury.HideAnimationEndsAt <= 0f)
            return;

        // The duration is floored at 0.01 seconds, so a zero-length window cannot divide by zero.
        float duration = Mathf.Max(0.01f, injury.HideAnimationEndsAt - injury.HideAnimationStartedAt);
        float normalized = Mathf.Clamp01((Time.time - injury.HideAnimationStartedAt) / duration);
        // Example: started at 10.00 and ending at 10.16, a call at 10.08 gives 0.5 and a scale of
        // 0.59 times. From 10.16 on, each call keeps writing zero.
        float scale = Mathf.Lerp(1.18f, 0f, normalized);
        foreach (BoneScaleState scaleState in injury.ScaledBones)
        {
            if (scaleState.Bone != null && FindScaledBone(scaleState.Bone, injury) == null)
                scaleState.Bone.localScale = scaleState.OriginalScale * scale;
        }
    }

    /// <summary>
    /// Same timing as UpdatePartSnap, applied to the single finger bone with no check for other
    /// holders.
    /// </summary>
    private static void UpdateDigitSnap(DigitInjury injury)
    {
        if (injury.HideAnimationEndsAt <= 0f || injury.Bone == null)
            return;

        float duration = Mathf.Max(0.01f, injury.HideAnimationEndsAt - injury.HideAnimationStartedAt);
        float normalized = Mathf.Clamp01((Time.time - injury.HideAnimationStartedAt) / duration);
        injury.Bone.localScale = injury.OriginalScale * Mathf.Lerp(1.18f, 0f, normalized);
    }

    /// <summary>
    /// Decides by the enum's lowercase name rather than by specific members. Names containing
    /// chest, torso or stomach count, and so does the exact name body.
    /// </summary>
    private static bool IsChestCorePart(PlayerDamageReceiver.BodyPart part)
    {
        string lowerName = part.ToString().ToLowerInvariant();
        return lowerName.Contains("chest") || lowerName.Contains("torso") || lowerName.Contains("stomach") || lowerName == "body";
    }

    /// <summary>
    /// Matches names containing hip, pelvis or waist. A name matching both tests is treated as
    /// chest wherever the chest test runs first.
    /// </summary>
    private static bool IsHipCorePart(PlayerDamageReceiver.BodyPart part)
    {
        string lowerName = part.ToString().ToLowerInvariant();
        return lowerName.Contains("hip") || lowerName.Contains("pelvis") || lowerName.Contains("waist");
    }

    private static bool IsCorePart(PlayerDamageReceiver.BodyPart part)
    {
        return IsChestCorePart(part) || IsHipCorePart(part);
    }

    /// <summary>
    /// Chest hides twelve bones from the chest up, including the head and both arms; hips hide
    /// eight bones of both legs, including the toes. Other parts hide nothing.
    /// </summary>
    private static HumanBodyBones[] GetCoreHideBones(PlayerDamageReceiver.BodyPart part)
    {
        if (IsChestCorePart(part))
        {
            return new[]
            {
                HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
                HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                HumanBodyBones.LeftHand, HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm,
                HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
            };
        }

        if (IsHipCorePart(part))
        {
            return new[]
            {
                HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
                HumanBodyBones.LeftToes, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
                HumanBodyBones.RightFoot, HumanBodyBones.RightToes
            };
        }

        return Array.Empty<HumanBodyBones>();
    }

    /// <summary>
    /// Limb sections send their single hide bone. Core sections send one message per core bone, and
    /// other parts send nothing because their core list is empty.
    /// </summary>
    private static void BroadcastPartBoneState(PlayerDamageReceiver.BodyPart part, bool hidden, float remainingSeconds)
    {
        if (IsHideablePart(part))
        {
            FusionLimbSync.BroadcastBoneState((int)GetHideBone(part), hidden, remainingSeconds);
            return;
        }

        foreach (HumanBodyBones boneType in GetCoreHideBones(part))
            FusionLimbSync.BroadcastBoneState((int)boneType, hidden, remainingSeconds);
    }

    /// <summary>
    /// Groups limb sections by side and limb, and neck and head into Head.
    /// </summary>
    private static LimbGroup MapPart(PlayerDamageReceiver.BodyPart part)
    {
        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Hand_Left:
                return LimbGroup.LeftArm;

            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Hand_Right:
                return LimbGroup.RightArm;

            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left:
            case PlayerDamageReceiver.BodyPart.Foot_Left:
                return LimbGroup.LeftLeg;

            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right:
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right:
            case PlayerDamageReceiver.BodyPart.Foot_Right:
                return LimbGroup.RightLeg;

            case PlayerDamageReceiver.BodyPart.Neck:
            case PlayerDamageReceiver.BodyPart.Head:
                return LimbGroup.Head;

            // Every part not listed, including any chest or hip section, maps to Chest.
            default:
                return LimbGroup.Chest;
        }
    }

}
