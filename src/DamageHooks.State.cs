using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Ralnoza;

/// <summary>
/// The injury state that the other DamageHooks files share: the local player's limbs, parts,
/// digits and wounds, and what is shown on other Fusion players.
/// </summary>
internal static partial class DamageHooks
{
    /// <summary>
    /// Indices below 4 are the limbs that are synced over Fusion and get physics overrides; Chest and
    /// Head are local only. The values index Injuries and travel on the wire.
    /// </summary>
    internal enum LimbGroup
    {
        LeftArm = 0,
        RightArm = 1,
        LeftLeg = 2,
        RightLeg = 3,
        Chest = 4,
        Head = 5
    }

    private static readonly Harmony _harmony = new Harmony("com.ralnoza.damagehooks");

    /// <summary>One entry per LimbGroup, so Injuries[5] is the head.</summary>
    private static readonly Injury[] Injuries = { new(), new(), new(), new(), new(), new() };
    private static readonly Dictionary<PlayerDamageReceiver.BodyPart, PartInjury> PartInjuries = new();
    private static readonly Dictionary<HumanBodyBones, DigitInjury> DigitInjuries = new();
    /// <summary>Local wounds in the order they were made, so index 0 is the oldest.</summary>
    private static readonly List<Wound> Wounds = new();
    private static readonly List<Wound> RemoteWounds = new();
    /// <summary>Keyed by ownerId * 4 + group.</summary>
    private static readonly Dictionary<int, RemoteLimbInjury> RemoteInjuries = new();
    /// <summary>Keyed by ownerId * 128 + bone id.</summary>
    private static readonly Dictionary<int, RemoteBoneInjury> RemoteBoneInjuries = new();
    private static readonly Dictionary<LimbGroup, LimbPhysicsOverride> LocalLimbPhysics = new();
    private static readonly Dictionary<int, RemoteDamageDose> RemotePartDamage = new();
    private static readonly Dictionary<int, RemoteDamageDose> RemoteLimbDamage = new();
    private static readonly Dictionary<int, RemoteDamageDose> RemoteDigitDamage = new();
    private static readonly HashSet<long> ReceivedRemoteHitIds = new();
    private static readonly Queue<long> ReceivedRemoteHitOrder = new();
    /// <summary>Fusion small id of each remote rig, keyed by the rig's instance id.</summary>
    private static readonly Dictionary<int, byte> RemoteOwnerIdsByRig = new();
    /// <summary>Platform ids of Fusion players whose death was already confirmed.</summary>
    private static readonly HashSet<ulong> ConfirmedRemotePlayerKills = new();
    private static readonly List<HeadMeshState> HiddenHeadMeshes = new();
    private static readonly List<GroundBloodDrop> GroundBloodDrops = new();
    private static readonly RaycastHit[] GroundBloodRaycastHits = new RaycastHit[16];
    private static readonly System.Random WoundRandom = new();
    /// <summary>-1 so the first emission of the first frame starts a fresh burst count.</summary>
    private static int _bloodEmissionFrame = -1;

    private static readonly HumanBodyBones[] LeftFingerBones =
    {
        HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal
    };

    private static readonly HumanBodyBones[] RightFingerBones =
    {
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal
    };

    /// <summary>A limb's hits and damage, and whether it is limp, broken or gone.</summary>
    private sealed class Injury
    {
        public float Damage;
        public int HitCount;
        public bool Limp;
        public bool Broken;
        public bool Detached;
        public float ExpiresAt;
        public float RecoveryStartsAt;
    }

    /// <summary>A limb section, hand or core part that may be hidden, with the bones it scaled away.</summary>
    private sealed class PartInjury
    {
        public float Damage;
        public bool Hidden;
        public float ExpiresAt;
        public float HideAnimationStartedAt;
        public float HideAnimationEndsAt;
        public readonly List<BoneScaleState> ScaledBones = new();
    }

    private sealed class DigitInjury
    {
        public Transform Bone;
        public Vector3 OriginalScale;
        public PlayerDamageReceiver.BodyPart HandPart;
        public float Damage;
        public bool Hidden;
        public float ExpiresAt;
        public float HideAnimationStartedAt;
        public float HideAnimationEndsAt;
    }

    private sealed class BoneScaleState
    {
        public Transform Bone;
        public Vector3 OriginalScale;
    }

    /// <summary>
    /// A wound on the local avatar or, in RemoteWounds, on another player's. Anchor and the local
    /// values place it here; FusionBoneId and the Fusion values place it on any copy of the avatar.
    /// </summary>
    private sealed class Wound
    {
        public uint WoundId;
        public byte OwnerId;
        public GameObject Mark;
        public Renderer MarkRenderer;
        public MaterialPropertyBlock MarkFadeProperties;
        public Transform Anchor;
        public Vector3 LocalPosition;
        public Vector3 LocalNormal;
        public int FusionBoneId = (int)HumanBodyBones.LastBone;
        public Vector3 FusionLocalPosition;
        public Vector3 FusionLocalNormal = Vector3.up;
        public int BoundAvatarId;
        public float CreatedAt;
        public float ExpiresAt;
        public float NextBleedAt;
        public float NextGroundDropAt;
        public float BleedSeverity = 1f;
        public bool Persistent;
        public bool ViolentBleed;
        public bool HasBoneSpur;
        public bool HasStumpGore;
        public bool SmallStumpGore;
        public bool SyncToFusion;
        public bool SyntheticDamageHit;
        public bool InitialBurstEmitted;
        public PlayerDamageReceiver.BodyPart? SourcePart;
        public HumanBodyBones? SourceDigit;
        public GameObject BoneSpur;
        public bool BoneSpurAttempted;
        public GameObject StumpGore;
        public bool StumpGoreAttempted;
        public bool Fading;
        public float FadeStartedAt;
        public float FadeDuration;
        public bool MarkOnly;
        public bool BleedingStopped;
    }

    /// <summary>A limb state received from another player. State bits: 1 limp, 2 broken, 4 detached.</summary>
    private sealed class RemoteLimbInjury
    {
        public byte OwnerId;
        public byte GroupId;
        public byte State;
        public float ExpiresAt;
        public int AvatarInstanceId;
        public Transform HiddenBone;
        public Vector3 OriginalScale;
        public int HiddenAvatarId;
        public int PoseAvatarId;
        public readonly List<RemoteLimbPoseBone> PoseBones = new();
    }

    private sealed class RemoteLimbPoseBone
    {
        public Transform Bone;
        public Quaternion BaseOffset;
        public Quaternion LastAppliedOffset;
        public Quaternion LastAppliedRotation;
        public bool HasApplied;
    }

    private sealed class RemoteBoneInjury
    {
        public byte OwnerId;
        public int BoneId;
        public bool Hidden;
        public float ExpiresAt;
        public float AnimationEndsAt;
        public Transform HiddenBone;
        public Vector3 OriginalScale;
        public int HiddenAvatarId;
        public readonly List<HeadMeshState> HiddenHeadMeshes = new();
    }

    private sealed class HeadMeshState
    {
        public SkinnedMeshRenderer Renderer;
        public bool WasEnabled;
    }

    /// <summary>Damage and hits that one remote part, limb or digit took within the current window.</summary>
    private sealed class RemoteDamageDose
    {
        public float Damage;
        public int HitCount;
        public float ExpiresAt;
        public bool HideApplied;
        public bool SnapPlayed;
    }

    /// <summary>The local limb's original muscles or joint drives, restored when the injury ends.</summary>
    private sealed class LimbPhysicsOverride
    {
        public RigManager Rig;
        public PuppetMaster Puppet;
        public bool UsesPhysicsRigJoints;
        public bool Broken;
        public readonly List<LimbMuscleSnapshot> Muscles = new();
        public readonly List<LimbJointSnapshot> Joints = new();
    }

    private sealed class LimbMuscleSnapshot
    {
        public HumanBodyBones Bone;
        public Muscle Muscle;
        public Muscle.Props Props;
        public Muscle.State State;
    }

    private sealed class LimbJointSnapshot
    {
        public ConfigurableJoint Joint;
        public JointDrive SlerpDrive;
        public JointDrive AngularXDrive;
        public JointDrive AngularYZDrive;
        public JointDrive XDrive;
        public JointDrive YDrive;
        public JointDrive ZDrive;
    }

    private sealed class GroundBloodDrop
    {
        public GameObject Object;
        public float ExpiresAt;
    }
}
