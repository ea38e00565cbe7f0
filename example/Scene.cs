/*
 * Builds the game scene in code: a floor, a local player holding a gun, an NPC, and remote player
 * bodies on request. BuildPlayer gives each body a rig root with health, an avatar from
 * BuildAvatar, and a physics rig whose parts are placed at the avatar's bone positions. Box hit
 * receivers are sized between pairs of bones. Bone offsets come from the Skeleton and Fingers
 * tables, with the right side mirrored from the left. Every joint's starting spring is recorded in
 * the body's StartSprings, so later changes to a joint can be measured.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.AI;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using BodyPart = Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

namespace Ralnoza.Example;

/// <summary>One player's body as the game builds it: rig, health, avatar, physics rig and hit receivers.</summary>
internal sealed class PlayerBody
{
    /// <summary>
    /// The local body is built with 0; remote bodies use their small id.
    /// </summary>
    public byte Id;
    /// <summary>
    /// Parent of the avatar and the physics rig, and of the gun on the local body. Leave destroys
    /// it to remove the whole body.
    /// </summary>
    public GameObject Root;
    public RigManager Rig;
    public Health Health;
    public Transform Head;
    public Hand LeftHand;
    public Hand RightHand;
    public Gun Gun;
    /// <summary>
    /// One receiver per HitBoxes entry, keyed by its part.
    /// </summary>
    public readonly Dictionary<BodyPart, PlayerDamageReceiver> Receivers = new();
    /// <summary>Each joint's slerp spring when the rig was built.</summary>
    public readonly Dictionary<ConfigurableJoint, float> StartSprings = new();
    /// <summary>
    /// Read through the rig, so it returns the new avatar after a switch.
    /// </summary>
    public Avatar Avatar => Rig.avatar;
}

/// <summary>The scene that the game would hold: a floor, the local player, an NPC and the remote players.</summary>
internal static class Scene
{
    /// <summary>
    /// Set once by Build.
    /// </summary>
    public static PlayerBody Local;
    /// <summary>
    /// Keyed by small id and filled by the host when a player joins.
    /// </summary>
    public static readonly Dictionary<byte, PlayerBody> Remote = new();
    public static AIBrain Npc;
    /// <summary>
    /// Sits on the NPC's body child, not on the brain's object.
    /// </summary>
    public static ImpactProperties NpcReceiver;

    /// <summary>Left side of the skeleton (parent, offset from parent); the right side mirrors it.</summary>
    private static readonly (HumanBodyBones Bone, HumanBodyBones Parent, Vector3 Offset)[] Skeleton =
    {
        (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0f, 1f, 0f)),
        (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 0.1f, 0f)),
        (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 0.15f, 0f)),
        (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0f, 0.12f, 0f)),
        (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0f, 0.13f, 0f)),
        (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 0.1f, 0f)),
        (HumanBodyBones.Jaw, HumanBodyBones.Head, new Vector3(0f, -0.03f, 0.06f)),
        (HumanBodyBones.LeftEye, HumanBodyBones.Head, new Vector3(-0.03f, 0.07f, 0.08f)),
        (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, new Vector3(-0.05f, 0.08f, 0f)),
        (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, new Vector3(-0.12f, 0f, 0f)),
        (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.28f, 0f, 0f)),
        (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0f, 0f)),
        (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0f)),
        (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.42f, 0f)),
        (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.43f, 0f)),
        (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, new Vector3(0f, -0.05f, 0.12f))
    };

    /// <summary>Each finger's root on the hand (sideways, forward); its three bones run outward.</summary>
    private static readonly (string Finger, float Out, float Forward)[] Fingers =
    {
        ("Thumb", 0.03f, 0.04f), ("Index", 0.09f, 0.03f), ("Middle", 0.095f, 0.01f), ("Ring", 0.09f, -0.01f), ("Little", 0.08f, -0.03f)
    };

    /// <summary>Each hit receiver's box runs from one bone to the next, this thick.</summary>
    private static readonly (BodyPart Part, HumanBodyBones From, HumanBodyBones To, float Thickness)[] HitBoxes =
    {
        (BodyPart.Head, HumanBodyBones.Head, HumanBodyBones.LeftEye, 0.2f),
        (BodyPart.Neck, HumanBodyBones.Neck, HumanBodyBones.Head, 0.1f),
        (BodyPart.Torso, HumanBodyBones.Spine, HumanBodyBones.Neck, 0.3f),
        (BodyPart.Hip, HumanBodyBones.Hips, HumanBodyBones.Spine, 0.32f),
        (BodyPart.Arm_Upper_Left, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, 0.1f),
        (BodyPart.Arm_Lower_Left, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, 0.08f),
        (BodyPart.Hand_Left, HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleDistal, 0.09f),
        (BodyPart.Leg_Upper_Left, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, 0.14f),
        (BodyPart.Leg_Lower_Left, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, 0.11f),
        (BodyPart.Foot_Left, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes, 0.1f),
        (BodyPart.Arm_Upper_Right, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, 0.1f),
        (BodyPart.Arm_Lower_Right, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 0.08f),
        (BodyPart.Hand_Right, HumanBodyBones.RightHand, HumanBodyBones.RightMiddleDistal, 0.09f),
        (BodyPart.Leg_Upper_Right, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, 0.14f),
        (BodyPart.Leg_Lower_Right, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, 0.11f),
        (BodyPart.Foot_Right, HumanBodyBones.RightFoot, HumanBodyBones.RightToes, 0.1f)
    };

    public static void Build()
    {
        var floor = new GameObject("Floor");
        // A 1 m-thick box centred at -0.5 puts the floor's top surface at y = 0, where players
        // stand.
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);

        Local = BuildPlayer(0, "LocalPlayer", Vector3.zero);
        var gunObject = new GameObject("Gun");
        gunObject.transform.SetParent(Local.Root.transform, false);
        // The gun starts 0.1 m along +z from the right hand.
        gunObject.transform.position = Local.RightHand.transform.position + new Vector3(0f, 0f, 0.1f);
        var gunBox = gunObject.AddComponent<BoxCollider>();
        gunBox.size = new Vector3(0.04f, 0.14f, 0.26f);
        gunBox.center = new Vector3(0f, 0f, 0.05f);
        var firePoint = new GameObject("FirePoint");
        firePoint.transform.SetParent(gunObject.transform, false);
        firePoint.transform.localPosition = new Vector3(0f, 0.03f, 0.18f);
        Local.Gun = gunObject.AddComponent<Gun>();
        Local.Gun.firePointTransform = firePoint.transform;
        // Makes the right hand count as holding the gun.
        Local.RightHand.m_CurrentAttachedGO = gunObject;

        // Points BoneLib's static Player references at the local body, so code that reads them
        // finds this rig.
        Player.RigManager = Local.Rig;
        Player.Head = Local.Head;
        Player.LeftHand = Local.LeftHand;
        Player.RightHand = Local.RightHand;

        var npc = new GameObject("NPC");
        npc.transform.position = new Vector3(0f, 0f, 1.5f);
        Npc = npc.AddComponent<AIBrain>();
        var body = new GameObject("NPC_Body");
        body.transform.SetParent(npc.transform, false);
        var npcBox = body.AddComponent<BoxCollider>();
        npcBox.size = new Vector3(0.5f, 1.8f, 0.3f);
        // The 1.8 m-high box is lifted by 0.9, so it spans from the NPC's feet at y = 0 upward.
        npcBox.center = new Vector3(0f, 0.9f, 0f);
        NpcReceiver = body.AddComponent<ImpactProperties>();
    }

    public static PlayerBody BuildPlayer(byte id, string name, Vector3 origin)
    {
        var body = new PlayerBody { Id = id, Root = new GameObject(name) };
        body.Root.transform.position = origin;
        body.Rig = body.Root.AddComponent<RigManager>();
        body.Health = body.Root.AddComponent<Health>();
        // The rig and every hit receiver share this one Health.
        body.Rig.health = body.Health;
        // The avatar is built first because every physics part below is positioned from its bone
        // transforms.
        body.Rig.avatar = BuildAvatar(body.Root.transform);
        Animator animator = body.Avatar.animator;

        var physics = new GameObject("PhysicsRig");
        physics.transform.SetParent(body.Root.transform, false);
        PhysicsRig physicsRig = body.Rig.physicsRig = physics.AddComponent<PhysicsRig>();
        var torso = Child(physics.transform, "Torso", animator.GetBoneTransform(HumanBodyBones.Chest).position);
        physicsRig.torso = torso.AddComponent<PhysTorso>();
        // The only body with its mass set, 4; the host's dump reads this body's velocity and mass.
        physicsRig.torso.rbNeck = Child(torso.transform, "Neck", animator.GetBoneTransform(HumanBodyBones.Neck).position).AddComponent<Rigidbody>();
        physicsRig.torso.rbNeck.mass = 4f;
        body.Head = Child(physics.transform, "Head", animator.GetBoneTransform(HumanBodyBones.Head).position).transform;
        // The sign puts each hand 5 cm to the outer side of its hand bone.
        physicsRig.leftHand = body.LeftHand = BuildArm(body, physics.transform, animator, "Left", -1f);
        physicsRig.rightHand = body.RightHand = BuildArm(body, physics.transform, animator, "Right", 1f);
        physicsRig.legLf = BuildLeg(body, physics.transform, animator, "Left");
        physicsRig.legRt = BuildLeg(body, physics.transform, animator, "Right");

        // Boxes are placed once from the bone positions at build time and are parented to the
        // physics rig, not to the bones.
        foreach (var (part, from, to, thickness) in HitBoxes)
        {
            Vector3 a = animator.GetBoneTransform(from).position, b = animator.GetBoneTransform(to).position;
            GameObject box = Child(physics.transform, "Hitbox_" + part, (a + b) / 2f);
            box.AddComponent<BoxCollider>().size = new Vector3(Math.Abs(b.x - a.x) + thickness, Math.Abs(b.y - a.y) + thickness, Math.Abs(b.z - a.z) + thickness);
            var receiver = box.AddComponent<PlayerDamageReceiver>();
            receiver.bodyPart = part;
            receiver.health = body.Health;
            body.Receivers[part] = receiver;
        }
        return body;
    }

    /// <summary>A humanoid at human proportions: hips 1 m up, head 1.6 m, fifteen finger bones a hand.</summary>
    public static Avatar BuildAvatar(Transform rigRoot)
    {
        var root = new GameObject("Avatar");
        root.transform.SetParent(rigRoot, false);
        Avatar avatar = root.AddComponent<Avatar>();
        Animator animator = avatar.animator = root.AddComponent<Animator>();
        // The order matters: each bone is parented through boneMap below, so its parent must come
        // earlier in the list. Skeleton lists parents first, its mirrored copies follow it, and
        // fingers come last.
        var bones = new List<(HumanBodyBones, HumanBodyBones, Vector3)>(Skeleton);
        foreach (var (bone, parent, offset) in Skeleton)
        {
            // Only Left bones are copied; centre bones from Hips to Jaw appear once.
            if (!bone.ToString().StartsWith("Left")) continue;
            // The parent is mirrored only when it is itself left-sided, and x is negated:
            // LeftShoulder (-0.05, 0.08, 0) under UpperChest becomes RightShoulder (0.05, 0.08, 0)
            // under UpperChest.
            bones.Add((Mirror(bone), parent.ToString().StartsWith("Left") ? Mirror(parent) : parent, new Vector3(-offset.x, offset.y, offset.z)));
        }
        foreach (string side in new[] { "Left", "Right" })
        {
            float sign = side == "Left" ? -1f : 1f;
            foreach (var (finger, outward, forward) in Fingers)
            {
                // The chain restarts from the hand for each finger, then each segment becomes the
                // next one's parent.
                HumanBodyBones parent = Enum.Parse<HumanBodyBones>(side + "Hand");
                string[] segments = { "Proximal", "Intermediate", "Distal" };
                for (int i = 0; i < 3; i++)
                {
                    var bone = Enum.Parse<HumanBodyBones>(side + finger + segments[i]);
                    bones.Add((bone, parent, i == 0 ? new Vector3(sign * outward, 0f, forward) : new Vector3(sign * 0.03f, 0f, 0f)));
                    parent = bone;
                }
            }
        }
        foreach (var (bone, parent, offset) in bones)
        {
            var boneObject = new GameObject(bone.ToString());
            // The LastBone marker puts the hips under the avatar root; every other bone goes under
            // a transform already in boneMap.
            boneObject.transform.SetParent(parent == HumanBodyBones.LastBone ? root.transform : animator.boneMap[parent], false);
            boneObject.transform.localPosition = offset;
            animator.boneMap[bone] = boneObject.transform;
        }
        var meshes = new List<SkinnedMeshRenderer>();
        foreach (string mesh in new[] { "HeadMesh", "HairMesh" })
        {
            var meshObject = new GameObject(mesh);
            meshObject.transform.SetParent(root.transform, false);
            meshes.Add(meshObject.AddComponent<SkinnedMeshRenderer>());
        }
        // Both meshes are stored in the Il2Cpp array type that headMeshes holds.
        avatar.headMeshes = new Il2CppReferenceArray<SkinnedMeshRenderer>(meshes.ToArray());
        return avatar;
    }

    /// <summary>
    /// Drops the leading "Left" and adds "Right": LeftUpperArm becomes RightUpperArm. The name must
    /// begin with Left.
    /// </summary>
    private static HumanBodyBones Mirror(HumanBodyBones bone) => Enum.Parse<HumanBodyBones>("Right" + bone.ToString().Substring(4));

    private static Hand BuildArm(PlayerBody body, Transform physics, Animator animator, string side, float sign)
    {
        var upper = Child(physics, side + "UpperArm", animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + "UpperArm")).position);
        var fore = Child(physics, side + "Forearm", animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + "LowerArm")).position);
        var handObject = Child(physics, side + "Hand", animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + "Hand")).position + new Vector3(sign * 0.05f, 0f, 0f));
        handObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.04f, 0.1f);
        Hand hand = handObject.AddComponent<Hand>();
        // The upper-arm spring is stiffer than the forearm's, 1800 against 1200.
        hand._upperarmJoint = Joint(body, upper, 1800f);
        hand._forearmJoint = Joint(body, fore, 1200f);
        return hand;
    }

    private static PhysLimb BuildLeg(PlayerBody body, Transform physics, Animator animator, string side)
    {
        var leg = Child(physics, side + "Leg", animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + "UpperLeg")).position);
        PhysLimb limb = leg.AddComponent<PhysLimb>();
        // Creates a leg segment at its bone position under the leg object, adds a joint with the
        // given spring, then adds the segment's Rigidbody. Springs soften down the leg: 3000,
        // 2400, 1500.
        Rigidbody Segment(string bone, float spring)
        {
            GameObject segment = Child(leg.transform, side + bone, animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + bone)).position);
            Joint(body, segment, spring);
            return segment.AddComponent<Rigidbody>();
        }
        limb.rbUpper = Segment("UpperLeg", 3000f);
        limb.rbLower = Segment("LowerLeg", 2400f);
        limb.rbEnd = Segment("Foot", 1500f);
        return limb;
    }

    private static ConfigurableJoint Joint(PlayerBody body, GameObject owner, float spring)
    {
        var joint = owner.AddComponent<ConfigurableJoint>();
        // The damper is a twentieth of the spring, so 1800 gives 90.
        var drive = new JointDrive { positionSpring = spring, positionDamper = spring / 20f, maximumForce = 1e6f };
        // One drive is applied to the slerp drive and to every axis drive alike.
        joint.slerpDrive = joint.angularXDrive = joint.angularYZDrive = joint.xDrive = joint.yDrive = joint.zDrive = drive;
        // Records the build-time spring so later changes to the joint can be measured against it.
        body.StartSprings[joint] = spring;
        return joint;
    }

    private static GameObject Child(Transform parent, string name, Vector3 worldPosition)
    {
        var child = new GameObject(name);
        // Parenting without keeping the world position and then setting the world position places
        // the child at worldPosition, whatever its parent.
        child.transform.SetParent(parent, false);
        child.transform.position = worldPosition;
        return child;
    }
}
