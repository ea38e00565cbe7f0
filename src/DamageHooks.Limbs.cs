/*
 * Turns hits on the local player into per-limb injury state: damage and hit counts build up until
 * limbs limp, break or are hidden, with sounds and Fusion broadcasts along the way. Limp physics
 * works by snapshotting either PuppetMaster muscles or physics-rig ConfigurableJoint drives into a
 * per-group override cached in LocalLimbPhysics. That override is weakened when the injury is
 * applied, ramped back during recovery, and written back from the snapshot when the injury
 * expires. Tick runs with the player's Health: it detects healing to start wound fades, resets
 * injuries at full health, expires limb, part and digit injuries, and drives wound bleeding and
 * fade visuals.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Player;
using MelonLoader;
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace Ralnoza;

internal static partial class DamageHooks
{
    /// <summary>
    /// When InvertLimbSides is on, swaps left and right for upper arm, lower arm, hand, upper leg,
    /// lower leg and foot, so Hand_Left comes back as Hand_Right; any other part, or any part with
    /// the option off, is returned unchanged.
    /// </summary>
    private static PlayerDamageReceiver.BodyPart MapHitPart(PlayerDamageReceiver.BodyPart part)
    {
        if (!RalnozaMod.InvertLimbSides) return part;
        PlayerDamageReceiver.BodyPart mapped;

        switch (part)
        {
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Left: mapped = PlayerDamageReceiver.BodyPart.Arm_Upper_Right; break;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Left: mapped = PlayerDamageReceiver.BodyPart.Arm_Lower_Right; break;
            case PlayerDamageReceiver.BodyPart.Hand_Left: mapped = PlayerDamageReceiver.BodyPart.Hand_Right; break;
            case PlayerDamageReceiver.BodyPart.Arm_Upper_Right: mapped = PlayerDamageReceiver.BodyPart.Arm_Upper_Left; break;
            case PlayerDamageReceiver.BodyPart.Arm_Lower_Right: mapped = PlayerDamageReceiver.BodyPart.Arm_Lower_Left; break;
            case PlayerDamageReceiver.BodyPart.Hand_Right: mapped = PlayerDamageReceiver.BodyPart.Hand_Left; break;

            case PlayerDamageReceiver.BodyPart.Leg_Upper_Left: mapped = PlayerDamageReceiver.BodyPart.Leg_Upper_Right; break;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Left: mapped = PlayerDamageReceiver.BodyPart.Leg_Lower_Right; break;
            case PlayerDamageReceiver.BodyPart.Foot_Left: mapped = PlayerDamageReceiver.BodyPart.Foot_Right; break;
            case PlayerDamageReceiver.BodyPart.Leg_Upper_Right: mapped = PlayerDamageReceiver.BodyPart.Leg_Upper_Left; break;
            case PlayerDamageReceiver.BodyPart.Leg_Lower_Right: mapped = PlayerDamageReceiver.BodyPart.Leg_Lower_Left; break;
            case PlayerDamageReceiver.BodyPart.Foot_Right: mapped = PlayerDamageReceiver.BodyPart.Foot_Left; break;
            default: mapped = part; break;
        }
        return mapped;
    }

    /// <summary>
    /// Returns true only for a severe result: a head or chest hit at or past its threshold, or a
    /// whole-limb loss that has left the limb detached. Negative damage adds nothing but still
    /// counts as a hit.
    /// </summary>
    private static bool RegisterLimbDamage(RigManager rig, LimbGroup group, float damage, bool allowVisualEffects)
    {
        Injury injury = Injuries[(int)group];
        bool wasBroken = injury.Broken;
        injury.Damage += Mathf.Max(0f, damage);
        injury.HitCount++;
        // Each hit pushes the expiry forward from the current time, so repeated hits keep the
        // injury alive. A syncable limb that is already broken goes through
        // ScheduleBrokenLimbRecovery instead.
        if (IsSyncableLimb(group) && injury.Broken) ScheduleBrokenLimbRecovery(injury);
        else injury.ExpiresAt = Time.time + (IsSyncableLimb(group) ? RalnozaMod.LimpDuration : RalnozaMod.InjuryDuration);
        if (group == LimbGroup.Head)
        {
            if (injury.Damage >= RalnozaMod.HeadHideThreshold)
            {
                injury.Broken = true; injury.Limp = true;
                injury.ExpiresAt = Time.time + RalnozaMod.InjuryDuration;
                // Short-circuiting means HideHead is only called when visual effects are allowed
                // and HideHeadOnSevere is set, and visibleLoss needs HideHead to report success.
                bool visibleLoss = allowVisualEffects && RalnozaMod.HideHeadOnSevere && HideHead(rig.avatar);
                // The snap sound plays only on the transition to broken, so later hits on a broken
                // head stay silent; the branch still returns true on each hit at or past the
                // threshold.
                if (!wasBroken) AudioFeedback.EmitBoneSnap(GetLimbSoundPosition(rig, group));
                if (visibleLoss) AudioFeedback.EmitLimbLoss(GetLimbSoundPosition(rig, group));
                if (visibleLoss) FusionLimbSync.BroadcastBoneState((int)HumanBodyBones.Head, true, RalnozaMod.InjuryDuration);
                injury.Detached |= visibleLoss; return true;
            }
        }
        else if (group == LimbGroup.Chest)
        {
            if (injury.Damage >= RalnozaMod.SevereThreshold)
            {
                injury.Broken = true; injury.ExpiresAt = Time.time + RalnozaMod.InjuryDuration;
                if (!wasBroken) AudioFeedback.EmitBoneSnap(GetLimbSoundPosition(rig, group));
                return true;
            }
        }
        else
        {
            // A limb goes limp after LimpAfterHits hits and breaks after BreakAfterHits hits or
            // once accumulated damage reaches LimbBreakDamageThreshold, whichever comes first. For
            // example, with BreakAfterHits at 3, the third hit breaks the limb even if each hit
            // did little damage.
            if (!injury.Limp && injury.HitCount >= RalnozaMod.LimpAfterHits) { injury.Limp = true; injury.ExpiresAt = Time.time + RalnozaMod.LimpDuration; }
            if (!injury.Broken && (injury.HitCount >= RalnozaMod.BreakAfterHits || injury.Damage >= RalnozaMod.LimbBreakDamageThreshold))
            { injury.Broken = true; injury.Limp = true; ScheduleBrokenLimbRecovery(injury); AudioFeedback.EmitBoneSnap(GetLimbSoundPosition(rig, group)); }
            // Detached is OR-ed in, so the return value is true if this call or any earlier one
            // hid the limb, even when HideWholeLimb fails now.
            if (allowVisualEffects && RalnozaMod.WholeLimbLossEnabled && injury.Damage >= RalnozaMod.WholeLimbHideThreshold)
            { injury.Broken = true; injury.Limp = true; ScheduleBrokenLimbRecovery(injury); injury.Detached |= HideWholeLimb(rig, group, injury.ExpiresAt); return injury.Detached; }
        }
        return false;
    }


    /// <summary>
    /// Arms and legs use their upper bone, the head its head bone, and anything else the chest. If
    /// no bone can be found, or the lookup throws, it falls back to the rig position, then the
    /// player head, then the world origin.
    /// </summary>
    private static Vector3 GetLimbSoundPosition(RigManager rig, LimbGroup group)
    {
        try
        {
            if (rig != null && rig.avatar != null && rig.avatar.animator != null)
            {
                HumanBodyBones bone = group switch
                {
                    LimbGroup.LeftArm => HumanBodyBones.LeftUpperArm,
                    LimbGroup.RightArm => HumanBodyBones.RightUpperArm,
                    LimbGroup.LeftLeg => HumanBodyBones.LeftUpperLeg,
                    LimbGroup.RightLeg => HumanBodyBones.RightUpperLeg,
                    LimbGroup.Head => HumanBodyBones.Head,
                    _ => HumanBodyBones.Chest
                };
                var t = rig.avatar.animator.GetBoneTransform(bone);
                if (t != null) return t.position;
            }
        }
        catch { }
        return rig != null ? rig.transform.position : (Player.Head != null ? Player.Head.position : Vector3.zero);
    }

    /// <summary>
    /// Legs include the toes and arms end at the hand. Head, chest and any other group get an empty
    /// array, so no puppet muscles are ever captured for them.
    /// </summary>
    private static HumanBodyBones[] GetPuppetBones(LimbGroup group)
    {
        return group switch
        {
            LimbGroup.LeftArm => new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand },
            LimbGroup.RightArm => new[] { HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand },
            LimbGroup.LeftLeg => new[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes },
            LimbGroup.RightLeg => new[] { HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes },
            _ => Array.Empty<HumanBodyBones>()
        };
    }

    /// <summary>
    /// Builds or reuses the cached override for a group, then sets its limp or broken strength.
    /// Groups that are disabled or not syncable have any earlier override restored instead.
    /// </summary>
    private static void ApplyLimbPhysics(RigManager rig, LimbGroup group, bool broken)
    {
        if (!RalnozaMod.LimbDamageLimpPhysicsEnabled || !IsSyncableLimb(group)) { RestoreLimbPhysics(group); return; }

        if (rig == null) return;
        PuppetMaster puppet = AvatarPuppetLookup.FindLocalPuppet(rig);
        Animator puppetAnimator = puppet != null ? puppet.targetAnimator : null;
        Animator avatarAnimator = rig.avatar != null ? rig.avatar.animator : null;
        // The puppet counts only if its target animator is the avatar's animator, or their
        // transforms are the same or one is nested in the other.
        bool puppetMatchesAvatar = puppetAnimator != null && avatarAnimator != null
            && (puppetAnimator == avatarAnimator
                || puppetAnimator.transform == avatarAnimator.transform
                || puppetAnimator.transform.IsChildOf(avatarAnimator.transform)
                || avatarAnimator.transform.IsChildOf(puppetAnimator.transform));
        Transform playerHead = Player.Head;
        Transform puppetHead = puppetAnimator != null ? puppetAnimator.GetBoneTransform(HumanBodyBones.Head) : null;
        // As a second test, the puppet's head bone must be within 0.7 m of the player head (0.49
        // is that distance squared). A puppet that passes neither test is dropped, and the
        // physics-rig joints are used instead.
        bool puppetIsOurBody = playerHead != null && puppetHead != null
            && (playerHead.position - puppetHead.position).sqrMagnitude <= 0.49f; // 0.7 m
        if (!puppetMatchesAvatar && !puppetIsOurBody) puppet = null;

        // A cached override made for another rig, another puppet or the other kind of target is
        // restored first. That way the new snapshot records original values rather than already
        // weakened ones.
        if (LocalLimbPhysics.TryGetValue(group, out var cached)
            && (cached.Rig != rig || cached.Puppet != puppet || cached.UsesPhysicsRigJoints != (puppet == null)))
        { RestoreLimbPhysics(group); cached = null; }

        if (cached == null)
        {
            cached = new LimbPhysicsOverride { Rig = rig, Puppet = puppet, UsesPhysicsRigJoints = puppet == null };
            // Each muscle's props and state are recorded before anything is changed, so
            // RestoreLimbPhysics can put them back exactly.
            if (puppet != null)
            {
                Animator bonesAnimator = puppet.targetAnimator;
                if (bonesAnimator == null && rig.avatar != null) bonesAnimator = rig.avatar.animator;
                foreach (var bone in GetPuppetBones(group))
                {
                    try
                    {
                        Transform boneTransform = bonesAnimator != null ? bonesAnimator.GetBoneTransform(bone) : null;
                        if (boneTransform == null) continue;
                        Muscle muscle = puppet.GetMuscle(boneTransform);
                        if (muscle == null) continue;
                        cached.Muscles.Add(new LimbMuscleSnapshot { Bone = bone, Muscle = muscle, Props = muscle.props, State = muscle.state });
                    }
                    catch { }
                }
            }

            // Physics-rig joints are captured only when no puppet muscles were found, so one limb
            // never has both kinds of override, and then they are the ones weakened.
            if (cached.Muscles.Count == 0) { cached.UsesPhysicsRigJoints = true; CapturePhysicsRigJoints(rig, group, cached); }
            // When neither muscles nor joints are found, nothing is cached and the warning is
            // throttled to once every 5 seconds of unscaled time. The same timestamp also holds
            // back UpdateLimbPhysics from retrying the capture.
            if (cached.Muscles.Count == 0 && cached.Joints.Count == 0)
            {
                if (Time.unscaledTime >= _nextLimbPhysicsWarning)
                {
                    MelonLogger.Warning($"Could not find {group} joints on the local physics rig; no other limbs were changed.");
                    _nextLimbPhysicsWarning = Time.unscaledTime + 5f;
                }
                return;
            }

            LocalLimbPhysics[group] = cached;
            if (cached.UsesPhysicsRigJoints && Time.unscaledTime >= _nextLimbPhysicsWarning)
            {
                MelonLogger.Msg($"Using the local physics-rig joints for {group} injury limp.");
                _nextLimbPhysicsWarning = Time.unscaledTime + 5f;
            }
        }

        cached.Broken = broken;
        // A broken limb gets zero weight and damper, so it goes fully slack; a limb that is only
        // limping keeps 0.82.
        float weight = broken ? 0f : 0.82f;
        float damper = broken ? 0f : 0.82f;
        foreach (var item in cached.Muscles)
        {
            try
            {
                cached.Puppet.SetMuscleWeights(item.Bone, weight, 0f, 0f, damper);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Could not apply injury physics to {group}: {ex.Message}");
                _nextLimbPhysicsWarning = Time.unscaledTime + 5f;
                RestoreLimbPhysics(group);
                return;
            }
        }

        if (cached.UsesPhysicsRigJoints) ApplyPhysicsRigJointWeight(cached, weight);
    }

    #region Physics-rig limb support

    /// <summary>
    /// Arms use the matching hand's upper-arm and forearm joints. Every other group is treated as a
    /// leg and uses the ConfigurableJoint found on its upper, lower and end rigidbodies. Errors are
    /// logged and leave whatever was captured so far.
    /// </summary>
    private static void CapturePhysicsRigJoints(RigManager rig, LimbGroup group, LimbPhysicsOverride active)
    {
        if (rig == null || rig.physicsRig == null || active == null) return;
        try
        {
            if (group == LimbGroup.LeftArm || group == LimbGroup.RightArm)
            {
                Hand hand = group == LimbGroup.LeftArm ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                if (hand != null)
                {
                    AddJointSnapshot(active, hand._upperarmJoint);
                    AddJointSnapshot(active, hand._forearmJoint);
                }
            }
            else
            {
                PhysLimb leg = group == LimbGroup.LeftLeg ? rig.physicsRig.legLf : rig.physicsRig.legRt;
                if (leg != null)
                {
                    AddJointOnBody(active, leg.rbUpper);
                    AddJointOnBody(active, leg.rbLower);
                    AddJointOnBody(active, leg.rbEnd);
                }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Could not read the local {group} physics-rig joints: {ex.Message}");
        }
    }

    private static void AddJointOnBody(LimbPhysicsOverride active, Rigidbody body)
    {
        if (body == null) return;
        try { AddJointSnapshot(active, body.GetComponent<ConfigurableJoint>()); } catch { }
    }

    /// <summary>
    /// Skips joints that are already recorded, so a joint reached twice is snapshotted only once,
    /// and stores all six drives so they can be restored together.
    /// </summary>
    private static void AddJointSnapshot(LimbPhysicsOverride active, ConfigurableJoint joint)
    {
        if (active == null || joint == null) return;
        foreach (var s in active.Joints) if (s.Joint == joint) return;
        active.Joints.Add(new LimbJointSnapshot
        {
            Joint = joint,
            SlerpDrive = joint.slerpDrive,
            AngularXDrive = joint.angularXDrive,
            AngularYZDrive = joint.angularYZDrive,
            XDrive = joint.xDrive,
            YDrive = joint.yDrive,
            ZDrive = joint.zDrive
        });
    }

    /// <summary>
    /// Only spring and damper are scaled; maximumForce is left as it is. JointDrive is a struct, so
    /// only the copy passed in changes: a spring of 1000 at weight 0.82 becomes 820.
    /// </summary>
    private static JointDrive ScaleJointDrive(JointDrive drive, float weight)
    {
        drive.positionSpring *= weight;
        drive.positionDamper *= weight;
        return drive;
    }

    /// <summary>
    /// Scaling always starts from the snapshot rather than the joint's current drive, so repeated
    /// calls each frame do not compound the weakening.
    /// </summary>
    private static void ApplyPhysicsRigJointWeight(LimbPhysicsOverride active, float weight)
    {
        foreach (var item in active.Joints)
        {
            try
            {
                if (item.Joint == null) continue;
                item.Joint.slerpDrive = ScaleJointDrive(item.SlerpDrive, weight);
                item.Joint.angularXDrive = ScaleJointDrive(item.AngularXDrive, weight);
                item.Joint.angularYZDrive = ScaleJointDrive(item.AngularYZDrive, weight);
                item.Joint.xDrive = ScaleJointDrive(item.XDrive, weight);
                item.Joint.yDrive = ScaleJointDrive(item.YDrive, weight);
                item.Joint.zDrive = ScaleJointDrive(item.ZDrive, weight);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not update a local limb joint: " + ex.Message);
            }
        }
    }
    #endregion

    /// <summary>
    /// Runs each frame for a limping limb. It rebuilds the override if it has gone stale, then sets
    /// the weights from the injury's recovery progress.
    /// </summary>
    private static void UpdateLimbPhysics(LimbGroup group, Injury injury)
    {
        if (!RalnozaMod.LimbDamageLimpPhysicsEnabled) { RestoreLimbPhysics(group); return; }

        // A cache is stale when the player's rig has changed, or when it is in puppet mode but its
        // puppet is gone.
        if (LocalLimbPhysics.TryGetValue(group, out var cached) && (cached.Rig != Player.RigManager || (!cached.UsesPhysicsRigJoints && cached.Puppet == null)))
        {
            RestoreLimbPhysics(group);
            cached = null;
        }
        if (cached == null)
        {
            // A missing override is rebuilt only once the warning delay has passed, so failed
            // captures are retried at most every 5 seconds.
            if (Time.unscaledTime < _nextLimbPhysicsWarning) return;
            ApplyLimbPhysics(Player.RigManager, group, injury.Broken);
            if (!LocalLimbPhysics.TryGetValue(group, out cached)) return;
        }

        // Recovery of -1 means the limb is limping but not broken. A value of 0 means broken
        // before recovery starts, and 0 to 1 is a smoothstep ramp after RecoveryStartsAt. For
        // example, with a 4 s duration, 2 s in gives a clamp of 0.5 and a smoothstep of 0.5.
        float recovery = 0f;
        if (injury.Broken && Time.time >= injury.RecoveryStartsAt)
        {
            // The duration is floored at 0.25 s so the division can never be by zero or blow up.
            float duration = Mathf.Max(0.25f, RalnozaMod.BrokenLimbRecoveryDuration);
            recovery = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - injury.RecoveryStartsAt) / duration));
        }
        else if (!injury.Broken) recovery = -1f;
        foreach (var item in cached.Muscles)
        {
            try
            {
                if (item.Muscle == null) continue;
                // Post-break recovery ramps from 0 up to the muscle's original
                // weights over BrokenLimbRecoveryDuration.
                float weight = recovery < 0f ? 0.82f : Mathf.Lerp(0f, item.Props.muscleWeight, recovery);
                float damper = recovery < 0f ? 0f : Mathf.Lerp(0f, item.Props.muscleDamper, recovery);
                float blend = recovery < 0f ? 0f : Mathf.Lerp(0f, item.Props.mappingWeight, recovery);
                // A limping limb keeps 0.82 here, while a broken one follows the raw recovery
                // fraction.
                float positionWeight = recovery < 0f ? 0.82f : recovery;
                cached.Puppet.SetMuscleWeights(item.Bone, weight, damper, blend, positionWeight);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Could not update injury physics for {group}: {ex.Message}");
                _nextLimbPhysicsWarning = Time.unscaledTime + 5f;
                RestoreLimbPhysics(group);
                return;
            }
        }

        // Joints use 0.82 while limping, and while broken 0 up to 1 of the snapshot as recovery
        // ramps; recovery never exceeds 1, so they never go past their original strength.
        if (cached.UsesPhysicsRigJoints) ApplyPhysicsRigJointWeight(cached, recovery < 0f ? 0.82f : recovery);
    }

    /// <summary>
    /// Writes the snapshotted muscle props, state and joint drives back, skipping destroyed
    /// objects, then drops the cache entry. It does nothing when the group has no entry.
    /// </summary>
    private static void RestoreLimbPhysics(LimbGroup group)
    {
        if (!LocalLimbPhysics.TryGetValue(group, out var cached)) return;
        foreach (var item in cached.Muscles)
        {
            try
            {
                if (item.Muscle == null) continue;
                item.Muscle.props = item.Props;
                item.Muscle.state = item.State;
            }
            catch { }
        }
        foreach (var item in cached.Joints)
        {
            try
            {
                if (item.Joint == null) continue;
                item.Joint.slerpDrive = item.SlerpDrive;
                item.Joint.angularXDrive = item.AngularXDrive;
                item.Joint.angularYZDrive = item.AngularYZDrive;
                item.Joint.xDrive = item.XDrive;
                item.Joint.yDrive = item.YDrive;
                item.Joint.zDrive = item.ZDrive;
            }
            catch { }
        }
        LocalLimbPhysics.Remove(group);
    }

    /// <summary>
    /// The keys are copied first because RestoreLimbPhysics removes entries from LocalLimbPhysics
    /// while the loop runs.
    /// </summary>
    private static void RestoreAllLimbPhysics()
    {
        var groups = new List<LimbGroup>(LocalLimbPhysics.Keys);
        foreach (var group in groups) RestoreLimbPhysics(group);
    }

    /// <summary>
    /// Per-frame driver, which returns at once when health is null.
    /// </summary>
    public static void Tick(Health health)
    {
        if (health == null) return;

        if (health.max_Health > 0f)
        {
            float current = health.curr_Health;
            // A rise in health while it was below max, with tolerances of 0.01 and 0.001, counts
            // as regeneration and starts fading every wound. The first observation only records a
            // baseline.
            if (_hasObservedHealth && _lastObservedHealth < health.max_Health - 0.01f
                && current > _lastObservedHealth + 0.001f)
                BeginRegenerationFade();
            _lastObservedHealth = current;
            _hasObservedHealth = true;
        }

        bool anyActive = false;
        for (int i = 0; i < Injuries.Length; i++)
            anyActive |= Injuries[i].Damage > 0 || Injuries[i].Limp || Injuries[i].Broken || Injuries[i].Detached;
        foreach (var item in PartInjuries.Values) anyActive |= item.Hidden;
        foreach (var item in DigitInjuries.Values) anyActive |= item.Hidden || item.Damage > 0;
        // Reaching full health clears all injuries, but only when tracking and RestoreAtFullHealth
        // are on and something is actually active.
        if (RalnozaMod.InjuryStateTrackingEnabled && anyActive
            && RalnozaMod.RestoreAtFullHealth && health.max_Health > 0
            && health.curr_Health >= health.max_Health - 0.01f)
        {
            ResetInjuries(true);
        }

        for (int i = 0; i < Injuries.Length; i++)
        {
            Injury injury = Injuries[i];
            if (injury.Damage <= 0f && !injury.Limp && !injury.Broken && !injury.Detached) continue;
            // Limp physics is updated only for the first four groups and only until the injury
            // expires.
            if (i < 4 && injury.Limp && Time.time < injury.ExpiresAt) UpdateLimbPhysics((LimbGroup)i, injury);
            // Expiry clears every field on the injury. The head also gets its visuals restored,
            // and the first four groups have their physics restored and their cleared state
            // broadcast.
            if (Time.time >= injury.ExpiresAt)
            {
                if (i == (int)LimbGroup.Head) RestoreHead();
                if (i < 4) RestoreLimbPhysics((LimbGroup)i);
                injury.Limp = false; injury.Broken = false; injury.Detached = false;
                injury.HitCount = 0; injury.Damage = 0f; injury.RecoveryStartsAt = 0f;
                if (i < 4) BroadcastLimbState((LimbGroup)i);
            }

        }

        // Hidden parts keep their snap updated until they expire. Then their scaled bones are
        // restored, the shown state is broadcast and their wounds are removed.
        foreach (var pair in PartInjuries)
        {
            PartInjury item = pair.Value;
            if (!item.Hidden) continue;
            UpdatePartSnap(item);
            if (Time.time < item.ExpiresAt) continue;
            RestoreScaledBones(item); item.Hidden = false; item.Damage = 0f; item.ExpiresAt = 0f;
            BroadcastPartBoneState(pair.Key, false, 0f);
            RemovePartWounds(pair.Key);
        }

        // A digit expires when it is hidden or still damaged; its scale is reset only if it was
        // hidden, but a cleared bone state is broadcast either way.
        foreach (var pair in DigitInjuries)
        {
            DigitInjury item = pair.Value;
            if (item.Hidden && item.Bone != null) UpdateDigitSnap(item);
            if ((item.Damage > 0f || item.Hidden) && Time.time >= item.ExpiresAt)
            {
                if (item.Bone != null && item.Hidden) item.Bone.localScale = item.OriginalScale;
                FusionLimbSync.BroadcastBoneState((int)pair.Key, false, 0f);
                item.Hidden = false; item.Damage = 0f; item.ExpiresAt = 0f;
                RemoveDigitWounds(pair.Key);
            }

        }

        // The loop runs backwards so RemoveAt does not skip the next wound.
        for (int i = Wounds.Count - 1; i >= 0; i--)
        {
            Wound wound = Wounds[i];
            // A wound whose anchor is gone is dropped at once, with the same removal broadcast
            // used on expiry when it is synced.
            if (wound.Anchor == null) { if (wound.SyncToFusion) FusionLimbSync.BroadcastWound(wound.WoundId, wound.FusionBoneId, wound.FusionLocalPosition, wound.FusionLocalNormal, wound.BleedSeverity, 0f, true, wound.HasBoneSpur, wound.HasStumpGore, wound.SmallStumpGore); DestroyWoundVisuals(wound); Wounds.RemoveAt(i); continue; }
            if (Time.time >= wound.ExpiresAt)
            {
                // On first expiry, a normal wound with a mark turns into a mark that never expires
                // by time. Fading, mark-only, persistent, stump-gore and markless wounds are
                // removed instead.
                if (!wound.Fading && !wound.MarkOnly && !wound.Persistent && !wound.HasStumpGore && wound.Mark != null)
                {
                    // Expired wounds stop bleeding and keep only their mark.
                    wound.MarkOnly = true;
                    wound.BleedingStopped = true;
                    wound.ExpiresAt = float.PositiveInfinity;
                }
                else
                {
                    if (wound.SyncToFusion) FusionLimbSync.BroadcastWound(wound.WoundId, wound.FusionBoneId, wound.FusionLocalPosition, wound.FusionLocalNormal, wound.BleedSeverity, 0f, true, wound.HasBoneSpur, wound.HasStumpGore, wound.SmallStumpGore);
                    DestroyWoundVisuals(wound);
                    Wounds.RemoveAt(i);
                    continue;
                }
            }
            EnsureBoneSpur(wound);
            EnsureStumpGore(wound);
            UpdateWoundFadeVisual(wound);
            // Bleed interval: the base is 0.22 s for a violent bleed or 0.8 s otherwise, divided
            // by BleedIntensity (floored at 0.1), kept at 0.12 s or more, then scaled by a jitter
            // of 0.8 to 1.2. At intensity 2 a normal wound bleeds every 0.4 s, so 0.32 to 0.48 s.
            if (!wound.Fading && !wound.BleedingStopped && RalnozaMod.BleedingEnabled && Time.time >= wound.NextBleedAt)
            {
                Vector3 pos = wound.Anchor.TransformPoint(wound.LocalPosition);
                EmitBlood(pos, wound.Anchor.TransformDirection(wound.LocalNormal), wound.BleedSeverity, wound.ViolentBleed);
                if (wound.ViolentBleed) TryCreateGroundBloodDrop(wound, pos);
                float baseInterval = wound.ViolentBleed ? 0.22f : 0.8f;
                float interval = Mathf.Max(0.12f, baseInterval / Mathf.Max(0.1f, RalnozaMod.BleedIntensity));
                float jitter = 0.8f + (float)WoundRandom.NextDouble() * 0.4f;
                wound.NextBleedAt = Time.time + (interval * jitter);
            }
        }
    }

    /// <summary>
    /// StartWoundFade skips persistent wounds and ones already fading, so only the rest begin to
    /// fade.
    /// </summary>
    private static void BeginRegenerationFade()
    {
        float fade = RalnozaMod.WoundMarkFadeAfterRegenSeconds;
        for (int i = 0; i < Wounds.Count; i++) StartWoundFade(Wounds[i], fade, true);
    }

    /// <summary>
    /// The fade length is clamped to 0.25 to 10 s, and ExpiresAt is set to its end, so Tick removes
    /// the wound once the fade finishes.
    /// </summary>
    private static void StartWoundFade(Wound wound, float fadeSeconds, bool broadcast, bool allowPersistent = false)
    {
        if (wound == null || wound.Fading || (wound.Persistent && !allowPersistent)) return;
        wound.Fading = true;
        wound.FadeStartedAt = Time.time;
        wound.FadeDuration = Mathf.Clamp(fadeSeconds, 0.25f, 10f);
        wound.ExpiresAt = Time.time + wound.FadeDuration;
        if (broadcast && wound.SyncToFusion)
            FusionLimbSync.BroadcastWoundFade(wound.WoundId, wound.FadeDuration);
    }

    /// <summary>
    /// Ignores fades that carry the local player's own id, strips the wire flag bits before
    /// matching, and fades remote persistent wounds too, without broadcasting again.
    /// </summary>
    public static void ReceiveNetworkWoundFade(byte ownerId, uint woundId, float remainingSeconds)
    {
        if (ownerId == PlayerIDManager.LocalSmallID) return;
        woundId &= ~WoundWireFlags;
        Wound wound = RemoteWounds.Find(candidate =>
            candidate.OwnerId == ownerId && candidate.WoundId == woundId);
        if (wound == null) return;
        StartWoundFade(wound, remainingSeconds, false, true);
    }

    /// <summary>
    /// The renderer and property block are fetched once and cached on the wound. Alpha falls
    /// linearly from 1 to 0 over the fade, and is written to both _Color and _BaseColor so shaders
    /// using either property name pick it up.
    /// </summary>
    private static void UpdateWoundFadeVisual(Wound wound)
    {
        if (wound == null || !wound.Fading || wound.Mark == null) return;
        if (wound.MarkRenderer == null) wound.MarkRenderer = wound.Mark.GetComponent<Renderer>();
        if (wound.MarkRenderer == null) return;
        if (wound.MarkFadeProperties == null) wound.MarkFadeProperties = new MaterialPropertyBlock();
        float alpha = 1f - Mathf.Clamp01((Time.time - wound.FadeStartedAt) / Mathf.Max(0.25f, wound.FadeDuration));
        Color color = new Color(1f, 1f, 1f, alpha);
        wound.MarkFadeProperties.SetColor("_Color", color);
        wound.MarkFadeProperties.SetColor("_BaseColor", color);
        wound.MarkRenderer.SetPropertyBlock(wound.MarkFadeProperties);
    }

}
