/*
 * Shared base for every test class. Its static constructor runs once per process: it writes a
 * preferences file with values out of range into a fresh temporary folder, starts the example host
 * there, and records the loaded settings and every menu value. The instance constructor then
 * returns the shared static scene to that baseline before each test, which is why parallel test
 * runs are disabled for the assembly. The helpers turn host commands and scene queries into
 * one-line calls, and the sound and message marks let a test look only at what happened after a
 * given point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using Ralnoza.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnoza.Tests;

/// <summary>
/// The mod is loaded once per process by the example host, into a working folder whose preferences
/// file was edited by hand beforehand. Each test starts from a clean state: players gone, earlier
/// messages out of the echo, menu values as loaded, the mod switched off and on, the local player
/// resurrected and the level unloaded.
/// </summary>
public abstract class ModTest
{
    /// <summary>
    /// Must equal the tag the mod registers with the relay; JobTests proves the registration by
    /// registering this tag a second time.
    /// </summary>
    protected const string Tag = "Ralnoza.LimbSync";
    /// <summary>
    /// Value of every leaf menu element right after load, used to put back any setting an earlier
    /// test changed.
    /// </summary>
    private static readonly Dictionary<Element, object> LoadedMenu = new();
    protected static readonly bool LoadedRecoil;
    protected static readonly int LoadedBinding;
    protected static readonly int LoadedBreakHits;

    static ModTest()
    {
        // A new GUID per process keeps files from earlier runs out of this run.
        string folder = Path.Combine(Path.GetTempPath(), "ralnoza-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "UserData"));
        // The binding of 40 and the hit count of 99 are out of range; RuleTests expects them to
        // load as 12 and 10.
        File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"),
            "[RalnoZa]\nBodyRecoilEnabledV1 = true\nNightVisionControllerBindingV1 = 40\nLimbBreakAfterHitsV1 = 99\n");
        // The working directory is set before the host starts, so the file written above is the
        // one that gets loaded.
        Directory.SetCurrentDirectory(folder);
        Host.Start();
        // These values are read straight after load, before any test can change them through the
        // menu.
        LoadedRecoil = RalnozaMod.BodyRecoilEnabled;
        LoadedBinding = RalnozaMod.NightVisionBinding;
        LoadedBreakHits = RalnozaMod.BreakAfterHits;
        foreach (Element element in Elements(Page.Root)) LoadedMenu[element] = Value(element);
    }

    protected ModTest()
    {
        // The keys are copied first because leaving removes entries from the dictionary being
        // looped over.
        foreach (byte id in Scene.Remote.Keys.ToList()) Host.Leave(id);
        NetworkPlayerManager.RemovePlayer(PlayerIDManager.LocalSmallID);
        // Removing the local player and the server ends any session, so nothing is sent until a
        // test joins a player.
        NetworkInfo.HasServer = false;
        // The echo starts after every message sent so far, so "echo" replays only what the current
        // test sends.
        Host.EchoedMessages = MessageRelay.Sent.Count;
        Scene.Npc.curr_Health = Scene.Npc.max_Health;
        // Puts the gun back in the right hand for any test that emptied it.
        Scene.Local.RightHand.m_CurrentAttachedGO = Scene.Local.Gun.gameObject;
        foreach (var (element, value) in LoadedMenu)
        {
            // Only changed values are set, so untouched settings fire none of their side effects.
            // Elements of any other kind were recorded as null, compare equal here and are
            // skipped.
            if (Equals(Value(element), value)) continue;
            if (element is BoolElement b) b.SetValue((bool)value);
            else if (element is FloatElement f) f.SetValue((float)value);
            else ((IntElement)element).SetValue((int)value);
        }
        // Switching the mod off and on clears what a level unload leaves, such as impact blood.
        Menu("Enabled", false);
        Menu("Enabled", true);
        // Runs after the switch so that resurrection and unload clear injuries under the current
        // settings.
        Run("resurrect", "unload", "frames 1");
    }

    /// <summary>
    /// Flattens the menu tree depth first, keeping leaves only.
    /// </summary>
    private static IEnumerable<Element> Elements(Page page)
        => page.Elements.SelectMany(e => e is Page sub ? Elements(sub) : new[] { e });

    private static object Value(Element element) => element switch
    {
        BoolElement b => b.Value,
        FloatElement f => f.Value,
        IntElement i => (object)i.Value,
        _ => null
    };

    protected static void Run(params string[] lines)
    {
        foreach (string line in lines) Host.Run(line);
    }

    /// <summary>Waits this many seconds of game time, in tenths.</summary>
    protected static void Wait(float seconds) => Run($"frames {Mathf.RoundToInt(seconds * 10f)} 0.1");

    /// <summary>
    /// The invariant culture keeps a decimal point in floats whatever the machine's locale is.
    /// </summary>
    protected static void Menu(string path, object value)
        => Host.SetMenu("RalnoZa/" + path, Convert.ToString(value, CultureInfo.InvariantCulture));

    private protected static PlayerBody Join(byte id)
    {
        Run("join " + id);
        return Scene.Remote[id];
    }

    private protected static Vector3 Scale(HumanBodyBones bone, PlayerBody body = null)
        => (body ?? Scene.Local).Avatar.animator.GetBoneTransform(bone).localScale;

    private protected static bool Hidden(HumanBodyBones bone, PlayerBody body = null) => Scale(bone, body) == Vector3.zero;

    /// <summary>
    /// FindObjectsOfType returns only active objects, so a deactivated effect counts as gone.
    /// </summary>
    protected static GameObject[] Objects(string name)
        => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToArray();

    private protected static GameObject[] ObjectsUnder(string name, PlayerBody body)
        => Objects(name).Where(g => g.transform.IsChildOf(body.Root.transform)).ToArray();

    /// <summary>
    /// First throws if no joint in the start-spring table has this name.
    /// </summary>
    protected static float Spring(string joint)
        => Scene.Local.StartSprings.Keys.First(j => j.name == joint).slerpDrive.positionSpring;

    protected static int SoundMark => AudioSource.PlayLog.Count;

    protected static List<PlayedSound> SoundsSince(int mark) => AudioSource.PlayLog.Skip(mark).ToList();

    protected static int MessageMark => MessageRelay.Sent.Count;

    /// <summary>
    /// Any sent message that does not decode fails the test at once.
    /// </summary>
    private protected static List<(FusionLimbSync.Kind Kind, object[] Fields)> MessagesSince(int mark)
        => MessageRelay.Sent.Skip(mark).Select(m =>
        {
            Assert.True(FusionLimbSync.TryRead(m.Data, out FusionLimbSync.Kind kind, out object[] fields));
            return (kind, fields);
        }).ToList();

    /// <summary>
    /// Messages are encoded with the mod's own writer and fed in as though the given player had
    /// sent them under Tag.
    /// </summary>
    private protected static void Deliver(byte sender, FusionLimbSync.Kind kind, params object[] fields)
        => MessageRelay.Receive(sender, Tag, FusionLimbSync.Write(kind, fields));

    /// <summary>
    /// DefaultIfEmpty makes the total 0 when no emitter exists yet.
    /// </summary>
    protected static int BloodEmitted
        => Objects("Ralnoza_BloodEmitter").Select(g => g.GetComponent<ParticleSystem>().emittedCount).DefaultIfEmpty(0).Sum();
}
