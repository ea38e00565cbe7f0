/*
 * Pins down the rules the features depend on: hit and damage thresholds, restoring overlapping
 * losses, finger choice, mirrored sides, wound caps and expiry, de-duplication of remote hits,
 * deterministic bone spurs, message filtering, clamping of preferences, and when cues and effects
 * stop. Each test sets only the menu values it needs, and relies on ModTest to put back everything
 * else, as well as the level and the players, before the next test. Thresholds are probed from
 * both sides, one damage point or one hit below and then at the limit, so an off-by-one shows up
 * as a failure.
 */
using System;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Network;
using Ralnoza.Example;
using UnityEngine;
using Xunit;
using BodyPart = Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;
using Kind = Ralnoza.FusionLimbSync.Kind;

namespace Ralnoza.Tests;

/// <summary>The rules that the jobs rest on, where a fault would hide.</summary>
public sealed class RuleTests : ModTest
{
    [Fact]
    public void BreakComesByHitsOrDamageWhicheverFirstAndNeedsOneHitMoreThanWeakening()
    {
        // Weaken after 3 hits and break after 2: because breaking needs one hit more than
        // weakening, the break comes on hit 4 and not hit 2.
        Menu("Hits to weaken a limb", 3);
        Menu("Hits to break a limb", 2);
        Run("hit Arm_Upper_Left 1", "hit Arm_Upper_Left 1", "frames 1");
        Assert.Equal(1800f, Spring("LeftUpperArm"));
        Run("hit Arm_Upper_Left 1", "frames 1");
        // The third hit weakens the arm to 0.82 of 1800, that is 1476.
        Assert.Equal(1800f * 0.82f, Spring("LeftUpperArm"), 1);
        Run("hit Arm_Upper_Left 1", "frames 1");
        Assert.Equal(0f, Spring("LeftUpperArm"));

        // Damage alone breaks the leg at 24, with no hit count involved.
        Run("hit Leg_Upper_Left 24", "frames 1");
        Assert.Equal(0f, Spring("LeftUpperLeg"));
    }

    [Fact]
    public void EachKindOfPartHidesAtItsOwnThreshold()
    {
        (string Part, float Below, HumanBodyBones Bone)[] cases =
        {
            ("Hand_Left", 27f, HumanBodyBones.LeftHand),
            ("Arm_Lower_Right", 34f, HumanBodyBones.RightLowerArm),
            ("Leg_Lower_Left", 64f, HumanBodyBones.LeftUpperLeg),
            ("Torso", 64f, HumanBodyBones.Chest)
        };
        // Each part survives the listed damage and hides after one more point, since damage adds
        // up: 28 for a hand, 35 for a lower arm, 65 for a lower leg or the torso. Unload clears
        // the damage between cases.
        foreach (var (part, below, bone) in cases)
        {
            Run($"hit {part} {below}", "frames 12");
            Assert.Equal(Vector3.one, Scale(bone));
            Run($"hit {part} 1", "frames 12");
            Assert.True(Hidden(bone), part);
            Run("unload");
        }

        // The head is not scaled; its meshes are switched off at 75 total damage instead.
        Run("hit Head 74", "frames 1");
        Assert.All(Scene.Local.Avatar.headMeshes.ToArray(), m => Assert.True(m.enabled));
        Run("hit Head 1", "frames 1");
        Assert.All(Scene.Local.Avatar.headMeshes.ToArray(), m => Assert.False(m.enabled));
    }

    [Fact]
    public void BonesHiddenByASectionAndItsCoreComeBackWhicheverWasLostFirst()
    {
        Menu("Restore at full health", false);
        // Section lost first, then the torso core; resurrection must bring back the bones of both.
        Run("hit Arm_Lower_Left 40", "frames 20", "hit Torso 70", "frames 1");
        Assert.True(Hidden(HumanBodyBones.LeftLowerArm));
        Run("resurrect", "frames 1");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
        // Core first, then the section; an unload must restore the section's bones too.
        Run("hit Hip 70", "frames 20", "hit Leg_Lower_Right 40", "frames 20", "unload");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.RightLowerLeg));

        // After 10.5 seconds the hip core is back, yet the lower leg lost 20 frames later stays
        // hidden, so restoring one loss leaves the other's bones alone.
        Run("hit Hip 70", "frames 20", "hit Leg_Lower_Right 40");
        Wait(10.5f);
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.RightUpperLeg));
        Assert.True(Hidden(HumanBodyBones.RightLowerLeg));
    }

    [Fact]
    public void HandHitTakesTheFingerNearestTheHit()
    {
        // The hit point is given in world space; this one lies nearest the thumb, so only the
        // thumb goes and the index finger stays.
        Run("hit Hand_Left 10 -0.79 1.45 0.09", "frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftThumbDistal));
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftIndexProximal));

        // A point nearer the little finger takes that finger, and the hand itself stays.
        Run("hit Hand_Left 10 -0.84 1.45 -0.2", "frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftLittleDistal));
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftHand));
    }

    [Fact]
    public void InvertedSidesMirrorEveryArmAndLegPart()
    {
        Menu("Invert left/right hit-side mapping", true);
        (BodyPart Part, HumanBodyBones Bone)[] left =
        {
            (BodyPart.Arm_Upper_Left, HumanBodyBones.LeftUpperArm), (BodyPart.Arm_Lower_Left, HumanBodyBones.LeftLowerArm),
            (BodyPart.Hand_Left, HumanBodyBones.LeftHand), (BodyPart.Leg_Upper_Left, HumanBodyBones.LeftUpperLeg),
            (BodyPart.Leg_Lower_Left, HumanBodyBones.LeftLowerLeg), (BodyPart.Foot_Left, HumanBodyBones.LeftFoot)
        };
        foreach (var (part, bone) in left)
        {
            // The right-side names are built by string replacement on the enum names, so both
            // enums need matching Left and Right members.
            var rightPart = Enum.Parse<BodyPart>(part.ToString().Replace("Left", "Right"));
            var rightBone = Enum.Parse<HumanBodyBones>(bone.ToString().Replace("Left", "Right"));
            // Every pair is tried in both directions: a hit on one side must hide the opposite
            // bone and keep the same-side bone.
            foreach (var (hit, hidden, kept) in new[] { (part, rightBone, bone), (rightPart, bone, rightBone) })
            {
                Run($"hit {hit} 40", "frames 12");
                Assert.True(Hidden(hidden), hit.ToString());
                Assert.False(Hidden(kept), hit.ToString());
                Run("unload");
            }
        }
    }

    [Fact]
    public void WoundCapDropsTheOldestAndExpiredWoundsKeepOnlyTheirMark()
    {
        Menu("Maximum visible wounds", 2);
        // Three wounds at x of -0.1, 0 and 0.1 with a cap of 2; the oldest, at -0.1, is dropped.
        Run("hit Torso 5 -0.1 1.2 0.5", "hit Torso 5 0 1.3 0.5", "hit Torso 5 0.1 1.4 0.5", "frames 1");
        GameObject[] marks = Objects("Ralnoza_WoundMark");
        Assert.Equal(2, marks.Length);
        Assert.DoesNotContain(marks, m => m.transform.position.x < -0.05f);

        // By 12.5 seconds the wounds have expired; over the next 3 seconds no blood is emitted,
        // but both marks remain.
        Wait(12.5f);
        int blood = BloodEmitted;
        Wait(3f);
        Assert.Equal(2, Objects("Ralnoza_WoundMark").Length);
        Assert.Equal(blood, BloodEmitted);
    }

    [Fact]
    public void RemoteHitsDropRepeatsAndRestartTheirDoseAfterTheWindow()
    {
        PlayerBody five = Join(5);
        Join(6);
        void Hit(uint eventId, BodyPart part, HumanBodyBones bone)
            => Deliver(6, Kind.DamageHit, (byte)5, eventId, (byte)part, 20f, (int)bone, Vector3.zero, Vector3.forward);

        // The repeated event id is dropped, so the hand has 20 damage, below its 28, and stays.
        Hit(1_000_001u, BodyPart.Hand_Left, HumanBodyBones.LeftHand);
        Hit(1_000_001u, BodyPart.Hand_Left, HumanBodyBones.LeftHand);
        Run("frames 12");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftHand, five));
        // A new id brings the total to 40, enough to hide the hand.
        Hit(1_000_002u, BodyPart.Hand_Left, HumanBodyBones.LeftHand);
        Run("frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftHand, five));

        Hit(1_000_003u, BodyPart.Arm_Upper_Right, HumanBodyBones.RightUpperArm);
        Wait(12.5f);
        // The second 20-damage hit comes after the window has passed, so the total starts over and
        // the arm stays.
        Hit(1_000_004u, BodyPart.Arm_Upper_Right, HumanBodyBones.RightUpperArm);
        Run("frames 12");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.RightUpperArm, five));
    }

    [Fact]
    public void RealRemoteWoundReplacesASyntheticOneNearby()
    {
        PlayerBody five = Join(5);
        Join(6);
        // Player 6's hit on player 5 makes a wound of its own on player 5's avatar.
        Deliver(6, Kind.DamageHit, (byte)5, 2_000_001u, (byte)BodyPart.Torso, 5f, (int)HumanBodyBones.Neck, new Vector3(0f, 0f, 0.1f), Vector3.forward);
        Run("frames 1");
        Assert.Single(ObjectsUnder("Ralnoza_WoundMark", five));

        // Player 5's own wound at the same spot replaces that one, so the count stays at one.
        Deliver(5, Kind.Wound, 77u, (int)HumanBodyBones.Neck, new Vector3(0f, 0f, 0.1f), Vector3.forward, 2f, 5f, false);
        Run("frames 1");
        Assert.Single(ObjectsUnder("Ralnoza_WoundMark", five));
    }

    [Fact]
    public void RemoteWoundFadesWhenItsOwnerRegenerates()
    {
        PlayerBody two = Join(2);
        Run("hit Torso 20", "echo 2", "frames 2");
        Assert.Single(ObjectsUnder("Ralnoza_WoundMark", two));

        // The owner's regeneration, echoed as player 2, fades the copy of the wound on that avatar
        // within 3 seconds.
        Run("heal 10", "frames 1", "echo 2");
        Wait(3f);
        Assert.Empty(ObjectsUnder("Ralnoza_WoundMark", two));
    }

    [Fact]
    public void BoneSpurRollsNeverAtZeroAlwaysAtHundredAndAlikeForOneId()
    {
        Menu("Chance of bone protruding from a lost part (%)", 0);
        Run("hit Arm_Lower_Left 40", "frames 2");
        Assert.Empty(Objects("Ralnoza_ProtrudingBone"));
        Run("unload");
        Menu("Chance of bone protruding from a lost part (%)", 100);
        Run("hit Arm_Lower_Left 40", "frames 2");
        Assert.NotEmpty(Objects("Ralnoza_ProtrudingBone"));

        // The roll is private and static, so it is reached through reflection; its arguments are
        // an event id, a byte and a chance in percent.
        MethodInfo roll = typeof(DamageHooks).GetMethod("RollBoneProtrusion", BindingFlags.Static | BindingFlags.NonPublic);
        bool[] first = Enumerable.Range(1, 200).Select(id => (bool)roll.Invoke(null, new object[] { (uint)id, (byte)3, 35f })).ToArray();
        bool[] again = Enumerable.Range(1, 200).Select(id => (bool)roll.Invoke(null, new object[] { (uint)id, (byte)3, 35f })).ToArray();
        // The same ids give the same results on a second run, so the roll depends only on its
        // inputs.
        Assert.Equal(first, again);
        // At 35 percent over 200 ids about 70 should come up; the range 40 to 100 allows for
        // spread.
        Assert.InRange(first.Count(b => b), 40, 100);
    }

    [Fact]
    public void FusionIgnoresOwnAndMalformedMessagesAndSendsNothingWithoutASession()
    {
        int mark = MessageMark;
        Run("hit Arm_Lower_Left 40");
        Assert.Empty(MessagesSince(mark));
        Run("unload");

        PlayerBody two = Join(2);
        // A message claiming sender 0 counts as the player's own and is ignored.
        Deliver(0, Kind.BoneState, (int)HumanBodyBones.RightLowerArm, true, 5f);
        // A truncated BoneState, an unknown kind of 200 and an empty payload must all be dropped
        // without effect.
        MessageRelay.Receive(2, Tag, new byte[] { (byte)Kind.BoneState, 1, 0 });
        MessageRelay.Receive(2, Tag, new byte[] { 200, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        MessageRelay.Receive(2, Tag, new byte[0]);
        Run("frames 12");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.RightLowerArm));
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.RightLowerArm, two));

        // A well-formed message from player 2 hides the bone on player 2's avatar only.
        Deliver(2, Kind.BoneState, (int)HumanBodyBones.RightLowerArm, true, 5f);
        Run("frames 12");
        Assert.True(Hidden(HumanBodyBones.RightLowerArm, two));
    }

    [Fact]
    public void JoiningPlayerIsSentTheStandingInjuries()
    {
        // The injury happens before any session, so only the join can cause it to be sent.
        Run("hit Arm_Lower_Left 40");
        int mark = MessageMark;
        Join(2);
        var sent = MessagesSince(mark);
        Assert.Contains(sent, m => m.Kind == Kind.BoneState && (int)m.Fields[0] == (int)HumanBodyBones.LeftLowerArm);
        Assert.Contains(sent, m => m.Kind == Kind.LimbState && (byte)m.Fields[0] == 0);
        Assert.Contains(sent, m => m.Kind == Kind.Wound);
    }

    [Fact]
    public void HandEditedPreferencesAreHeldToTheGettersRange()
    {
        // The loaded 40 and 99 come back as 12 and 10, the upper ends of their ranges.
        Assert.Equal(12, LoadedBinding);
        Assert.Equal(10, LoadedBreakHits);
    }

    [Fact]
    public void EarsRingOnlyWhileHearingEffectsAreOn()
    {
        Menu("Local tinnitus effect (no volume reduction)", false);
        Run("hit Torso 30", "frames 2");
        Assert.DoesNotContain(Objects("Ralnoza_Tinnitus"), g => g.GetComponent<AudioSource>().isPlaying);

        Menu("Local tinnitus effect (no volume reduction)", true);
        Run("frames 2");
        AudioSource ring = Objects("Ralnoza_Tinnitus").Single().GetComponent<AudioSource>();
        Assert.True(ring.isPlaying && ring.volume > 0f);

        Menu("Local tinnitus effect (no volume reduction)", false);
        Run("frames 2");
        Assert.False(ring.isPlaying);
    }

    [Fact]
    public void MasterSwitchOffClearsEffectsAndStopsInjuries()
    {
        // A torso hit raises the overlay and a punch leaves a mark, so both have something to
        // clear.
        Run("hit Torso 30", "hitnpc 10 hand", "frames 2");
        Assert.NotEmpty(Objects("Ralnoza_ImpactBloodMark"));
        Menu("Enabled", false);
        Run("frames 2");
        Assert.Empty(Objects("Ralnoza_ImpactBloodMark"));
        Assert.Empty(Objects("Ralnoza_DamageVisionOverlay"));

        int sounds = SoundMark;
        // After the switch goes off, hits neither injure nor play sounds.
        Run("hit Arm_Lower_Left 40", "frames 12");
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
        Assert.Empty(SoundsSince(sounds));
    }

    [Fact]
    public void ImpactMarksAreCappedExpireAndNeedAHandOrItemInRange()
    {
        Menu("Maximum impact blood marks", 2);
        Run("hitnpc 10 hand", "frames 1", "hitnpc 10 hand", "frames 1", "hitnpc 10 hand");
        // Three punches with a cap of 2 leave two marks.
        Assert.Equal(2, Objects("Ralnoza_ImpactBloodMark").Length);

        Menu("Impact blood mark lifetime (seconds)", 5);
        Wait(5.2f);
        Assert.Empty(Objects("Ralnoza_ImpactBloodMark"));

        Vector3 far = Scene.Npc.transform.position + Vector3.up;
        // An attack whose origin is a unit above the NPC is out of range of both the hand and the
        // gun, so it leaves no mark.
        Scene.NpcReceiver.ReceiveAttack(new Attack { damage = 10f, origin = far, direction = Vector3.forward, normal = Vector3.forward });
        Assert.Empty(Objects("Ralnoza_ImpactBloodMark"));
    }

    [Fact]
    public void KillCuePlaysOncePerNpcOrPlayerUntilTrackingClears()
    {
        int mark = SoundMark;
        // The 100-damage punch kills the NPC; a later punch on the dead NPC plays no second cue.
        Run("hitnpc 100 hand", "frames 60", "hitnpc 10 hand", "frames 60");
        Assert.Single(SoundsSince(mark), s => s.Clip == "RalnoZa_KillConfirm");
        // Unload clears kill tracking, so the next punch on the still-dead NPC plays the cue
        // again.
        Run("unload", "hitnpc 10 hand");
        Assert.Equal(2, SoundsSince(mark).Count(s => s.Clip == "RalnoZa_KillConfirm"));

        Join(2);
        mark = SoundMark;
        // 60 damage does not kill player 2; the second 60 does, and the hit after that adds no
        // cue.
        Run("hitplayer 2 Torso 60", "frames 60");
        Assert.Empty(SoundsSince(mark));
        Run("hitplayer 2 Torso 60", "frames 60", "hitplayer 2 Torso 10");
        Assert.Single(SoundsSince(mark), s => s.Clip == "RalnoZa_KillConfirm");
    }
}
