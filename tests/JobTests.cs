/*
 * Drives each feature of the mod end to end by feeding command lines to the example host through
 * the ModTest helpers, then reading the scene back: joint springs, bone scales, named objects, the
 * sound log and the relay's sent messages. Every test relies on the base constructor having reset
 * things first, so each one starts with a lone local player holding the gun, a full-health NPC,
 * loaded menu values and an unloaded level. Menu paths are element names under the mod's page, so
 * renaming a menu entry breaks the matching string here.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Network;
using MelonLoader;
using Ralnoza.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Kind = Ralnoza.FusionLimbSync.Kind;

namespace Ralnoza.Tests;

/// <summary>One short test for each job of the mod, driven through the example host.</summary>
public sealed class JobTests : ModTest
{
    [Fact]
    public void LoadReadsPreferencesBuildsTheMenuAndInstallsTheHooks()
    {
        // The preferences file written before load sets recoil on while the menu label calls it
        // off by default, so a true value shows the file was read at load.
        Assert.True(LoadedRecoil);
        // Single throws if the root page holds no page of this name or more than one, so a second
        // build of the menu fails here too.
        var page = (Page)Page.Root.Elements.Single(e => e.ElementName == "RalnoZa");
        Assert.Contains(page.Elements, e => e.ElementName == "Night vision");
        // Each hooked method must carry exactly one postfix; installing the hooks twice would show
        // two and fail these checks.
        Assert.Single(Harmony.GetPatchInfo(typeof(PlayerDamageReceiver).GetMethod("ReceiveAttack")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(typeof(ImpactProperties).GetMethod("ReceiveAttack")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(typeof(Avatar).GetMethod("LateUpdate")).Postfixes);
        // Registering a second handler under the same tag throws, which proves the mod already
        // registered one for Tag.
        Assert.Throws<InvalidOperationException>(() => MessageRelay.RegisterHandler(Tag, (_, _) => { }));
        Assert.NotNull(Hooking.OnLevelUnloaded);
    }

    [Fact]
    public void MenuSettingIsSavedAndRunsItsSideEffect()
    {
        // Twelve frames let the snapped section go from its brief swell to fully hidden before the
        // option is switched off.
        Run("hit Arm_Lower_Left 40", "frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftLowerArm));

        // Switching the option off has to restore the section that is already hidden, not only
        // spare later hits.
        Menu("Hide damaged limb section", false);

        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
        // MelonPreferences.FilePath lies in the temporary working folder made by the ModTest
        // static constructor, so the saved value is read back from there.
        Assert.Contains("HideLimbPartOnSevereHit = false", File.ReadAllText(MelonPreferences.FilePath));
    }

    [Fact]
    public void LimbGoesLimpThenBreaksByHitsAndByDamageThenRecovers()
    {
        // Lowering the break count from the loaded 10 to 2 lets two 5-damage hits break the arm,
        // since 5 damage alone is far too little to break it by damage.
        Menu("Hits to break a limb", 2);
        Run("hit Arm_Upper_Left 5", "frames 1");
        // One hit weakens the limb: its starting spring of 1800 times 0.82 gives 1476, checked to
        // one decimal place.
        Assert.Equal(1800f * 0.82f, Spring("LeftUpperArm"), 1);
        Run("hit Arm_Upper_Left 5", "frames 1");
        Assert.Equal(0f, Spring("LeftUpperArm"));

        // A single 30-damage hit breaks the leg by damage alone, with no hit count reached.
        Run("hit Leg_Upper_Right 30", "frames 1");
        Assert.Equal(0f, Spring("RightUpperLeg"));

        // After 11 seconds the leg is partway back, above 0 and below its full 3000; by 12.5
        // seconds both limbs are at their starting springs.
        Wait(11f);
        Assert.InRange(Spring("RightUpperLeg"), 1f, 2999f);
        Wait(1.5f);
        Assert.Equal(3000f, Spring("RightUpperLeg"));
        Assert.Equal(1800f, Spring("LeftUpperArm"));

        // A full heal restores a broken limb at once, before its recovery timer runs out.
        Run("hit Arm_Upper_Left 30", "frames 1", "heal", "frames 1");
        Assert.Equal(1800f, Spring("LeftUpperArm"));

        // A puppet on the avatar with no muscle for the limb leaves the physics-rig joints to weaken.
        var puppet = Scene.Local.Avatar.gameObject.AddComponent<PuppetMaster>();
        // Pointing the puppet at the avatar's animator ties it to this avatar, so the mod sees a
        // puppet that has no muscle for the leg.
        puppet.targetAnimator = Scene.Local.Avatar.animator;
        Run("hit Leg_Upper_Right 30", "frames 1");
        // The puppet is destroyed before the check, so later tests, which share the local avatar,
        // never see it.
        UnityEngine.Object.Destroy(puppet);
        Assert.Equal(0f, Spring("RightUpperLeg"));
    }

    [Fact]
    public void SectionSnapsAwayAndReturnsAfterItsTime()
    {
        // SoundMark is the current length of the play log, so only sounds from this hit are
        // counted.
        int sounds = SoundMark;
        Run("hit Arm_Lower_Left 40");
        // Right after the hit, with no frame run yet, the lower arm is scaled to 1.18 on x, a
        // swell before it snaps to zero.
        Assert.Equal(1.18f, Scale(HumanBodyBones.LeftLowerArm).x, 3);
        Run("frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftLowerArm));
        Assert.Contains(SoundsSince(sounds), s => s.Clip == "RalnoZa_LimbLoss");
        Assert.NotEmpty(Objects("Ralnoza_RedStumpGore"));
        Assert.NotEmpty(Objects("Ralnoza_GroundBloodDrop"));

        // At 11 seconds the section is still gone; by 12.5 seconds it is back to unit scale.
        Wait(11f);
        Assert.True(Hidden(HumanBodyBones.LeftLowerArm));
        Wait(1.5f);
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
    }

    [Fact]
    public void WoundBleedsAndItsMarkFadesOnRegeneration()
    {
        // BloodEmitted sums the emitted counts of every blood emitter, so any rise shows that the
        // new wound started bleeding.
        int blood = BloodEmitted;
        Run("hit Torso 20", "frames 2");
        // Assert.Single checks there is exactly one mark and returns it for the fade check.
        GameObject mark = Assert.Single(Objects("Ralnoza_WoundMark"));
        Assert.True(BloodEmitted > blood);

        // A partial heal starts regeneration; after 60 frames the mark's alpha must lie strictly
        // between 0.01 and 0.99, that is, partway through its fade.
        Run("heal 10", "frames 60");
        var fade = new MaterialPropertyBlock();
        // The fade is read from the renderer's property block rather than its material, because
        // that is where this check expects the alpha to be set.
        mark.GetComponent<Renderer>().GetPropertyBlock(fade);
        Assert.InRange(fade.GetColor("_Color").a, 0.01f, 0.99f);
        Wait(2f);
        Assert.Empty(Objects("Ralnoza_WoundMark"));
    }

    [Fact]
    public void DamageOverlayRisesAndFadesAfterFullHealth()
    {
        Run("hit Torso 40", "frames 1");
        RawImage overlay = Objects("Ralnoza_DamageVisionImage").Single().GetComponent<RawImage>();
        Assert.True(overlay.color.a > 0.9f);
        // At least one pixel with alpha above zero shows that the overlay draws an image rather
        // than a blank texture that is merely tinted.
        Assert.Contains(((Texture2D)overlay.texture).GetPixels(), p => p.a > 0f);

        // One frame after a full heal the overlay is still above half alpha; it only reaches zero
        // after 8.5 seconds, so the fade begins at full health and takes time.
        Run("heal", "frames 1");
        Assert.True(overlay.color.a > 0.5f);
        Wait(8.5f);
        Assert.Equal(0f, overlay.color.a);
    }

    [Fact]
    public void NightVisionFollowsTheMenuAndTheControllerPressEdge()
    {
        Menu("Night vision/Enable night vision", true);
        Run("frames 30");
        // A slash in the menu path reaches an element on a subpage; once enabled, the light burns
        // at an intensity of 2.2.
        Assert.Equal(2.2f, Objects("RalnoZa_NightVisionLight").Single().GetComponent<Light>().intensity, 3);

        Menu("Night vision/Controller toggle (0 off; 1-3 left stick/primary/secondary; 4-6 right stick/primary/secondary; 7-8 left grip/trigger; 9-10 right grip/trigger; 11-12 left/right menu)", 9);
        // Binding 9 is the right grip, per the label. The first press turns the light off even
        // though the menu enabled it, because a press toggles the requested state.
        Run("press right gripButton on", "frames 30");
        Assert.False(RalnozaMod.NightVisionRequested);
        Assert.Equal(0f, Objects("RalnoZa_NightVisionLight").Single().GetComponent<Light>().intensity);
        // Release, press, release gives one more off-to-on edge, which turns the light back on;
        // holding the button or letting it go never toggles.
        Run("press right gripButton off", "frames 1", "press right gripButton on", "frames 1", "press right gripButton off");
        Assert.True(RalnozaMod.NightVisionRequested);
    }

    [Fact]
    public void RecoilPushesTheChestOnlyForAHeldGun()
    {
        Menu("Body recoil/Apply recoil to body (off by default)", true);
        Rigidbody chest = Scene.Local.Rig.physicsRig.torso.rbNeck;
        Vector3 before = chest.velocity;
        Run("fire");
        // The change in velocity times the mass is the impulse: a shot must push the chest by
        // exactly -0.8 along z.
        Assert.Equal(-0.8f, (chest.velocity - before).z * chest.mass, 3);

        // With nothing attached to the right hand there is no held gun, so firing must leave the
        // chest velocity untouched.
        Scene.Local.RightHand.m_CurrentAttachedGO = null;
        before = chest.velocity;
        Run("fire");
        Assert.Equal(before, chest.velocity);
    }

    [Fact]
    public void PunchLeavesBloodOnTheHandButNotBelowTheMinimumDamage()
    {
        Run("hitnpc 10 hand");
        GameObject mark = Assert.Single(Objects("Ralnoza_ImpactBloodMark"));
        Assert.Same(Scene.Local.RightHand.transform, mark.transform.parent);

        // One point of damage is below the minimum, so the single mark from the first punch stays
        // alone.
        Run("hitnpc 1 hand");
        Assert.Single(Objects("Ralnoza_ImpactBloodMark"));

        // When the hit comes through an item, the mark is parented to the gun instead of the hand.
        Run("hitnpc 10 item");
        Assert.Contains(Objects("Ralnoza_ImpactBloodMark"), m => m.transform.parent == Scene.Local.Gun.transform);

        Join(2);
        // Hitting a remote player also marks the hand, which raises the count of hand marks to
        // two.
        Run("hitplayer 2 Torso 10");
        Assert.Equal(2, Objects("Ralnoza_ImpactBloodMark").Count(m => m.transform.parent == Scene.Local.RightHand.transform));
    }

    [Fact]
    public void CuesPlayOnceWithinTheirThrottleAndNotWhenSwitchedOff()
    {
        int mark = SoundMark;
        Run("hit Arm_Lower_Left 40");
        var sounds = SoundsSince(mark);
        // One severe hit plays each cue exactly once and in this order, with the bone snap first.
        Assert.Equal(new[] { "RalnoZa_BoneSnap", "RalnoZa_LimbLoss" }, sounds.Select(s => s.Clip));
        // A spatial blend of 1 makes every cue fully 3D at its position.
        Assert.All(sounds, s => Assert.Equal(1f, s.SpatialBlend));

        Menu("Sound effects/Play impact and limb injury sounds", false);
        mark = SoundMark;
        // The other arm is hit so that an empty log can only come from the switch, and not from
        // the left arm already being lost.
        Run("hit Arm_Lower_Right 40");
        Assert.Empty(SoundsSince(mark));
    }

    [Fact]
    public void LocalHitIsBroadcastAndHitsOnOthersAreSent()
    {
        // Joining a second player opens a session; without one, the mod sends nothing, as
        // RuleTests checks.
        Join(2);
        int mark = MessageMark;
        Run("hit Arm_Lower_Left 40");
        var sent = MessagesSince(mark);
        // BoneState carries the bone id and a hidden flag; this one reports the left lower arm as
        // hidden.
        Assert.Contains(sent, m => m.Kind == Kind.BoneState && (int)m.Fields[0] == (int)HumanBodyBones.LeftLowerArm && (bool)m.Fields[1]);
        // The expected LimbState has 0 in its first field and 3 in its second for this hit.
        Assert.Contains(sent, m => m.Kind == Kind.LimbState && (byte)m.Fields[0] == 0 && (byte)m.Fields[1] == 3);
        Assert.Contains(sent, m => m.Kind == Kind.Wound && ((uint)m.Fields[0] & DamageHooks.StumpGoreWoundFlag) != 0);
        Assert.Contains(sent, m => m.Kind == Kind.Sound);

        mark = MessageMark;
        Run("hitplayer 2 Arm_Upper_Right 10");
        // Exactly one DamageHit goes out; its first field is the target id 2 and its third is the
        // body part, sent as a byte.
        var hit = Assert.Single(MessagesSince(mark), m => m.Kind == Kind.DamageHit);
        Assert.Equal((byte)2, hit.Fields[0]);
        Assert.Equal((byte)PlayerDamageReceiver.BodyPart.Arm_Upper_Right, hit.Fields[2]);
    }

    [Fact]
    public void ReceivedMessagesInjurePlayerTwosAvatar()
    {
        PlayerBody two = Join(2);
        Join(3);
        // Here "echo 2" replays what the local player sent as though player 2 had sent it, so
        // player 2's avatar takes the same injury.
        Run("hit Arm_Lower_Left 40", "echo 2", "frames 12");
        Assert.True(Hidden(HumanBodyBones.LeftLowerArm, two));
        Assert.NotEmpty(ObjectsUnder("Ralnoza_WoundMark", two));
        Quaternion bent = two.Avatar.animator.GetBoneTransform(HumanBodyBones.LeftUpperArm).localRotation;
        // The remote upper arm is bent between 21 and 23 degrees away from its rest rotation.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, bent), 21f, 23f);

        Run("hitplayer 2 Leg_Lower_Right 40", "echo 3", "frames 12");
        Assert.True(Hidden(HumanBodyBones.RightLowerLeg, two));

        // Player 2's own update for the wound that player 3's hit made there keeps that wound.
        int marks = ObjectsUnder("Ralnoza_WoundMark", two).Length;
        // Player 3's hit on player 2, event 1000, first adds a wound on player 2's avatar from the
        // hit itself.
        Deliver(3, Kind.DamageHit, (byte)2, 1000u, (byte)PlayerDamageReceiver.BodyPart.Torso, 10f, (int)HumanBodyBones.Chest, Vector3.zero, Vector3.forward);
        // Player 2's own wound id puts the hitter in the top byte: 3 shifted left by 24 is
        // 50331648, and XOR with 1000 gives 50332648. A count of one more than before shows this
        // update took the place of the hit's wound rather than adding a second one.
        Deliver(2, Kind.Wound, 1000u ^ (3u << 24), (int)HumanBodyBones.Chest, Vector3.zero, Vector3.forward, 2f, 5f, false);
        Run("frames 1");
        Assert.Equal(marks + 1, ObjectsUnder("Ralnoza_WoundMark", two).Length);
    }

    [Fact]
    public void TeamRelationPutsMarkersOverTeammatesAndAimLockWarns()
    {
        Join(2);
        Join(3);
        // Making players 2 and 3 teammates puts a marker over each of them, which gives two
        // markers.
        Run("relation 2 3 on", "frames 2");
        var markers = Objects("RalnoZa_TeammateMarker");
        Assert.Equal(2, markers.Length);
        Vector3 head = Scene.Remote[3].Avatar.animator.GetBoneTransform(HumanBodyBones.Head).position;
        // Player 3's marker must sit 0.24 above that player's head bone, within a thousandth.
        Assert.Contains(markers, m => (m.transform.position - (head + Vector3.up * 0.24f)).magnitude < 0.001f);

        int mark = SoundMark;
        // An aim lock plays exactly one warning cue.
        Run("aimlock 0");
        Assert.Equal("RalnoZa_AimLock", Assert.Single(SoundsSince(mark)).Clip);
    }

    [Fact]
    public void UnloadAvatarSwitchResurrectionAndMasterSwitchEachReset()
    {
        // With restore at full health off, the resurrection's full health cannot be the cause, so
        // each reset has to restore on its own.
        Menu("Restore at full health", false);
        foreach (string reset in new[] { "unload", "avatar", "resurrect" })
        {
            Run("hit Arm_Lower_Left 40", "frames 12");
            Assert.True(Hidden(HumanBodyBones.LeftLowerArm));
            Run(reset, "frames 1");
            Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
            // Each reset also clears the weakening from the hit, bringing the upper arm back to
            // its starting spring of 1800.
            Assert.Equal(1800f, Spring("LeftUpperArm"));
        }

        Run("hit Arm_Lower_Left 40", "frames 12");
        // Turning the master switch off restores a standing injury and removes the damage overlay.
        Menu("Enabled", false);
        Assert.Equal(Vector3.one, Scale(HumanBodyBones.LeftLowerArm));
        Assert.Empty(Objects("Ralnoza_DamageVisionOverlay"));
    }
}
