/*
 * Replays a text script against one loaded mod. Each line is split into words and dispatched by
 * Execute to a handler. The handler changes the Scene (health, hit receivers, joined players, menu
 * elements, controller buttons) and invokes the BoneLib or Fusion hook that the mod listens to.
 * Report then prints only the sounds and outgoing Fusion messages logged since it last ran. Start
 * must run before anything else, because it builds the Scene and sets _mod, which Frames calls.
 * Bad input is signalled by ArgumentException, which Run catches and prints so the script carries
 * on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using BodyPart = Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

namespace Ralnoza.Example;

/// <summary>
/// Does what MelonLoader and the game would do for the mod: loads it, builds the scene, feeds it
/// frames, hits, menu clicks, controller presses and Fusion players and messages, one command a
/// line, and prints what the mod does.
/// </summary>
public static class Host
{
    /// <summary>
    /// Kept as text so a missing STEP goes through the same Float parsing as a typed one.
    /// </summary>
    private const string DefaultStep = "0.0166667";
    /// <summary>
    /// Null until Start loads the mod; Start's guard and every Frames call depend on it.
    /// </summary>
    private static MelonMod _mod;
    /// <summary>
    /// Index into AudioSource.PlayLog of the next sound Report has not printed; it only moves
    /// forward.
    /// </summary>
    private static int _printedSounds;
    /// <summary>
    /// Index into MessageRelay.Sent for printing. It is kept apart from EchoedMessages, so echoing
    /// a message never stops it from being printed.
    /// </summary>
    private static int _printedMessages;
    /// <summary>How many of the sent messages an echo has handed back already.</summary>
    internal static int EchoedMessages;

    /// <summary>Loads the mod and builds the scene once per process, as the game starts once.</summary>
    public static void Start()
    {
        // A second call returns at once, so the scene is never rebuilt and the mod is never loaded
        // twice.
        if (_mod != null) return;
        // The scene comes first so the Player references it sets already point at the local rig
        // when the mod's OnInitializeMelon runs inside Load.
        Scene.Build();
        _mod = ModLoader.Load(AppContext.BaseDirectory);
        // Prints whatever the mod played or sent while it initialized.
        Report();
    }

    public static void RunScript(TextReader script)
    {
        // Reads until ReadLine returns null at the end of input. Run swallows ArgumentException,
        // so one bad line does not stop the lines after it; any other exception ends the script.
        for (string line = script.ReadLine(); line != null; line = script.ReadLine()) Run(line);
    }

    /// <summary>Runs one command; a wrong one prints why and changes nothing.</summary>
    public static void Run(string line)
    {
        // The comment is cut before splitting, so a '#' ends the line even inside quotes: menu
        // "A#B" on loses everything from the '#'.
        int comment = line.IndexOf('#');
        List<string> words = Split(comment >= 0 ? line.Substring(0, comment) : line);
        // Blank and comment-only lines return before the echo and Report, so they print nothing.
        if (words.Count == 0) return;
        // Echoes the line as written, comment included, so each command's output follows its own
        // line.
        Console.WriteLine("> " + line.Trim());
        try
        {
            // Only the command word is lowercased. Arguments keep their case because Button names
            // are matched exactly, while parts, hands and on/off are matched case-insensitively.
            Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
        }
        catch (ArgumentException ex)
        {
            Console.WriteLine("! " + ex.Message);
        }
        // Report also runs after a failed command, so anything the mod logged before the exception
        // still prints.
        Report();
    }

    private static void Execute(string command, string[] args)
    {
        // Each case calls Need before it indexes args. Every argument is parsed by a helper that
        // throws ArgumentException on bad text, which Run turns into a printed message.
        switch (command)
        {
            case "frames":
                Need(args, 1, "frames N [STEP]");
                // frames 60 runs sixty steps of DefaultStep; frames 30 0.05 runs thirty steps of
                // 0.05 s.
                Frames(Int(args[0]), Float(args.Length > 1 ? args[1] : DefaultStep));
                break;
            case "hit":
                Need(args, 2, "hit PART DAMAGE [X Y Z]");
                // An origin is used only when all three of X Y Z follow the damage (five words).
                // With three or four words the origin is null and Strike picks a point in front of
                // the part.
                HitLocal(Part(args[0]), Float(args[1]), args.Length >= 5 ? new Vector3(Float(args[2]), Float(args[3]), Float(args[4])) : null);
                break;
            case "heal":
                // With an amount, health rises but is capped at the maximum: 40 of 100 healed by
                // 80 gives Min(100, 120) = 100. Without one it is filled. No hook fires either
                // way.
                Scene.Local.Health.curr_Health = args.Length > 0
                    ? Math.Min(Scene.Local.Health.max_Health, Scene.Local.Health.curr_Health + Float(args[0]))
                    : Scene.Local.Health.max_Health;
                break;
            case "fire":
                // Passes the local gun to the post-fire hook; with no subscriber the ?. makes this
                // do nothing.
                Hooking.OnPostFireGun?.Invoke(Scene.Local.Gun);
                break;
            case "menu":
                Need(args, 2, "menu PATH VALUE");
                SetMenu(args[0], args[1]);
                break;
            case "press":
                Need(args, 3, "press left|right BUTTON on|off");
                // The hand is checked before the button is parsed, since arguments are evaluated
                // left to right; a bad hand therefore reports the hand and not the button.
                InputDevices.SetButton(args[0].ToLowerInvariant() switch
                {
                    "left" => XRNode.LeftHand,
                    "right" => XRNode.RightHand,
                    _ => throw new ArgumentException("the hand is left or right")
                }, Button(args[1]), Bool(args[2]));
                break;
            case "join":
                Need(args, 1, "join ID");
                // RemoteId rejects the local id; Join itself rejects an id that has already
                // joined.
                Join(RemoteId(args[0]));
                break;
            case "leave":
                Need(args, 1, "leave ID");
                // Remote throws for an id that has not joined, so Leave is only reached with an id
                // present in Scene.Remote.
                Leave(Remote(args[0]).Id);
                break;
            case "hitplayer":
                Need(args, 3, "hitplayer ID PART DAMAGE");
                HitRemote(Remote(args[0]), Part(args[1]), Float(args[2]));
                break;
            case "hitnpc":
                Need(args, 1, "hitnpc DAMAGE [hand|item]");
                // The weapon defaults to the hand; anything other than hand or item is rejected
                // inside HitNpc.
                HitNpc(Float(args[0]), args.Length > 1 ? args[1].ToLowerInvariant() : "hand");
                break;
            case "echo":
                Need(args, 1, "echo ID");
                // Only the local id is refused, so the echoing id does not have to belong to a
                // joined player.
                Echo(RemoteId(args[0]));
                break;
            case "relation":
                Need(args, 3, "relation OWNER TEAMMATE on|off");
                byte owner = Byte(args[0]);
                // The TeamRelation message is written with owner, teammate and flag, and delivered
                // as though the owner had sent it.
                Deliver(owner, FusionLimbSync.Write(FusionLimbSync.Kind.TeamRelation, owner, Byte(args[1]), Bool(args[2])));
                break;
            case "aimlock":
                Need(args, 1, "aimlock TARGET");
                // The sender is the first joined remote in the dictionary's enumeration order, or
                // 1 when nobody has joined.
                byte sender = Scene.Remote.Keys.DefaultIfEmpty((byte)1).First();
                Deliver(sender, FusionLimbSync.Write(FusionLimbSync.Kind.AimLockCue, Byte(args[0])));
                break;
            case "unload":
                // Only the hook fires; the Scene's objects stay as they are.
                Hooking.OnLevelUnloaded?.Invoke();
                break;
            case "avatar":
                SwitchAvatar();
                break;
            case "resurrect":
                // Health is restored before the hook, so handlers see a full bar.
                Scene.Local.Health.curr_Health = Scene.Local.Health.max_Health;
                Hooking.OnPlayerResurrected?.Invoke(Scene.Local.Rig);
                break;
            case "dump":
                Dump();
                break;
            default:
                // The list mirrors the case labels above and has to be kept in step with them by
                // hand.
                throw new ArgumentException("unknown command " + command
                    + "; commands: frames hit heal fire menu press join leave hitplayer hitnpc echo relation aimlock unload avatar resurrect dump");
        }
    }

    /// <summary>Each frame: time advances, the mod's OnUpdate runs, then each avatar's LateUpdate.</summary>
    public static void Frames(int count, float step)
    {
        // Each step sets deltaTime and unscaledDeltaTime to step and adds step to both clocks, so
        // sixty default steps move Time.time forward by about one second.
        for (int i = 0; i < count; i++)
        {
            Time.deltaTime = Time.unscaledDeltaTime = step;
            Time.time += step;
            Time.unscaledTime += step;
            Time.frameCount++;
            // OnUpdate runs before every avatar's LateUpdate, the order Unity uses within a frame.
            _mod.OnUpdate();
            // Avatars are looked up again every frame, so ones created or destroyed by join, leave
            // or avatar are picked up at once.
            foreach (Avatar avatar in UnityEngine.Object.FindObjectsOfType<Avatar>()) avatar.LateUpdate();
            // Reporting after every frame lists sounds and messages in the frame in which they
            // happened.
            Report();
        }
    }

    /// <summary>As the game delivers a hit: health drops, the part's receiver takes the attack, then BoneLib's hook fires.</summary>
    private static void HitLocal(BodyPart part, float damage, Vector3? origin)
    {
        // Health is clamped at zero and lowered before the receiver and the hook run, so both
        // already see the reduced value: 30 health hit for 50 becomes 0.
        Scene.Local.Health.curr_Health = Math.Max(0f, Scene.Local.Health.curr_Health - damage);
        Strike(Scene.Local.Receivers[part], damage, origin);
        // The hook receives the requested damage, not the amount actually removed, so the
        // 30-health, 50-damage hit reports 50.
        Hooking.OnPlayerDamageReceived?.Invoke(Scene.Local.Rig, damage);
    }

    /// <summary>The local player's right hand lands the blow.</summary>
    private static void HitRemote(PlayerBody target, BodyPart part, float damage)
    {
        // No BoneLib hook fires for a remote body; only its receiver is struck.
        target.Health.curr_Health = Math.Max(0f, target.Health.curr_Health - damage);
        Strike(target.Receivers[part], damage, Scene.Local.RightHand.transform.position);
    }

    /// <summary>The attack comes from in front of the part (or from the given point) toward it.</summary>
    private static void Strike(PlayerDamageReceiver receiver, float damage, Vector3? origin)
    {
        Vector3 center = receiver.transform.position;
        // Without an origin the attack starts 0.4 m along +z from the receiver's centre. For a
        // centre at (0, 1.6, 0) it comes from (0, 1.6, 0.4) and toward becomes (0, 0, -1).
        Vector3 from = origin ?? center + Vector3.forward * 0.4f;
        Vector3 toward = (center - from).normalized;
        // The normal is set to the same vector as the direction.
        receiver.ReceiveAttack(new Attack { damage = damage, origin = from, direction = toward, normal = toward });
    }

    /// <summary>The right hand, or the item it holds, strikes the NPC, which dies at zero health.</summary>
    private static void HitNpc(float damage, string with)
    {
        // item always uses the gun's fire point, whatever the right hand is actually holding.
        Vector3 origin = with switch
        {
            "hand" => Scene.Local.RightHand.transform.position,
            "item" => Scene.Local.Gun.firePointTransform.position,
            _ => throw new ArgumentException("hitnpc strikes with hand or item")
        };
        // NPC health is clamped at zero and lowered before the receiver sees the attack.
        Scene.Npc.curr_Health = Math.Max(0f, Scene.Npc.curr_Health - damage);
        // The direction aims at the receiver's transform, which sits at the NPC root (0, 0, 1.5),
        // not at the middle of its 0.9 m-high box.
        Vector3 toward = (Scene.NpcReceiver.transform.position - origin).normalized;
        Scene.NpcReceiver.ReceiveAttack(new Attack { damage = damage, origin = origin, direction = toward, normal = toward });
    }

    private static void Join(byte id)
    {
        // Checked before any state changes, so a duplicate join leaves the session untouched.
        if (Scene.Remote.ContainsKey(id)) throw new ArgumentException($"player {id} has already joined");
        // The first join starts the session, in which the local player is a network player too.
        if (!NetworkInfo.HasServer)
            NetworkPlayerManager.AddPlayer(new NetworkPlayer(new PlayerID(PlayerIDManager.LocalSmallID, 76561198000000000UL), new RigRefs(Scene.Local.Rig)));
        // Set after the local player is added, so the local network player is added only once, on
        // the first join.
        NetworkInfo.HasServer = true;
        // Players are laid out along x by id, 3 m ahead: id 2 stands at (3, 0, 3).
        PlayerBody body = Scene.BuildPlayer(id, "Player" + id, new Vector3(id * 1.5f, 0f, 3f));
        Scene.Remote[id] = body;
        // The long id is the local player's base value plus the small id, so each joined player's
        // long id differs from the local one and from every other.
        var playerId = new PlayerID(id, 76561198000000000UL + id);
        NetworkPlayerManager.AddPlayer(new NetworkPlayer(playerId, new RigRefs(body.Rig)));
        Console.WriteLine($"player {id} joined");
        // The hook fires only after the player is in Scene.Remote and in the network manager, so
        // handlers can already look the player up.
        MultiplayerHooking.OnPlayerJoined?.Invoke(playerId);
    }

    public static void Leave(byte id)
    {
        // No leave hook is invoked, and HasServer stays true after the last remote leaves.
        // Scene.Remote[id] throws if the id is absent, so callers must pass a joined id.
        NetworkPlayerManager.RemovePlayer(id);
        UnityEngine.Object.Destroy(Scene.Remote[id].Root);
        Scene.Remote.Remove(id);
        Console.WriteLine($"player {id} left");
    }

    /// <summary>Every message sent since the last echo comes back as that player's.</summary>
    private static void Echo(byte id)
    {
        // The end is fixed before the loop, so messages the mod sends while handling an echoed one
        // are left for the next echo rather than looping forever.
        int end = MessageRelay.Sent.Count;
        for (; EchoedMessages < end; EchoedMessages++)
        {
            RelayedMessage message = MessageRelay.Sent[EchoedMessages];
            // Same tag and payload; only the sender becomes id.
            MessageRelay.Receive(id, message.Tag, message.Data);
        }
    }

    /// <summary>
    /// Every delivered payload comes from FusionLimbSync.Write and travels on the mod's own channel
    /// tag.
    /// </summary>
    private static void Deliver(byte sender, byte[] data) => MessageRelay.Receive(sender, "Ralnoza.LimbSync", data);

    private static void SwitchAvatar()
    {
        // The new avatar is assigned to the rig before the hook fires, so handlers see it. The
        // physics joints are not part of the avatar, so StartSprings still describes them.
        UnityEngine.Object.Destroy(Scene.Local.Avatar.gameObject);
        Scene.Local.Rig.avatar = Scene.BuildAvatar(Scene.Local.Root.transform);
        Hooking.OnSwitchAvatarPostfix?.Invoke(Scene.Local.Rig.avatar);
    }

    /// <summary>Finds the element by its page path and sets it as a click or slider would.</summary>
    public static void SetMenu(string path, string value)
    {
        // A path that matches nothing throws before any element is touched.
        Element element = FindElement(Page.Root, path) ?? throw new ArgumentException("no menu element " + path);
        switch (element)
        {
            // Each case prints the value read back from the element after SetValue, so any limit
            // the element applies shows in the output.
            case BoolElement toggle: toggle.SetValue(Bool(value)); Console.WriteLine($"menu {path} = {toggle.Value}"); break;
            case FloatElement slider: slider.SetValue(Float(value)); Console.WriteLine($"menu {path} = {slider.Value:0.###}"); break;
            case IntElement counter: counter.SetValue(Int(value)); Console.WriteLine($"menu {path} = {counter.Value}"); break;
            // Reached by a Page, whose exact name equals the path, and by any other element kind.
            default: throw new ArgumentException(path + " is a page");
        }
    }

    /// <summary>Element names may hold '/', so a page is entered only when the rest of the path goes on past it.</summary>
    private static Element FindElement(Page page, string path)
    {
        foreach (Element element in page.Elements)
        {
            // Example: for path Gore/Blood/Amount, page Gore is entered with Blood/Amount. If
            // nothing there matches, the loop goes on, so a sibling named exactly
            // Gore/Blood/Amount can still match.
            if (element is Page sub && path.StartsWith(sub.ElementName + "/"))
            {
                Element found = FindElement(sub, path.Substring(sub.ElementName.Length + 1));
                if (found != null) return found;
            }
            else if (element.ElementName == path) return element;
        }
        // Null tells SetMenu the path is unknown; a recursive null lets the parent keep scanning.
        return null;
    }

    /// <summary>Prints the sounds played and Fusion messages sent since the last report.</summary>
    private static void Report()
    {
        for (; _printedSounds < AudioSource.PlayLog.Count; _printedSounds++)
        {
            PlayedSound s = AudioSource.PlayLog[_printedSounds];
            // A sound counts as 3D when its SpatialBlend is above zero. Volume is shown to three
            // decimals.
            Console.WriteLine($"sound {s.Clip} volume {s.Volume:0.###} {(s.SpatialBlend > 0f ? "3D" : "2D")} at {s.Position}{(s.Looping ? " looping" : "")}");
        }
        for (; _printedMessages < MessageRelay.Sent.Count; _printedMessages++)
            Console.WriteLine("fusion out " + Describe(MessageRelay.Sent[_printedMessages].Data));
    }

    /// <summary>
    /// Floats print to three decimals in the invariant culture and uints as eight hex digits (255
    /// becomes 0x000000ff). Data FusionLimbSync cannot read shows only its length.
    /// </summary>
    private static string Describe(byte[] data)
        => FusionLimbSync.TryRead(data, out FusionLimbSync.Kind kind, out object[] fields)
            ? kind + " " + string.Join(" ", fields.Select(f => f is float x ? x.ToString("0.###", CultureInfo.InvariantCulture) : f is uint u ? "0x" + u.ToString("x8") : f.ToString()))
            : "unreadable (" + data.Length + " bytes)";

    public static void Dump()
    {
        var text = new StringBuilder();
        // The local player comes first, then remotes in dictionary order.
        var bodies = new List<PlayerBody> { Scene.Local };
        bodies.AddRange(Scene.Remote.Values);
        foreach (PlayerBody body in bodies)
        {
            string who = body == Scene.Local ? "local player" : "player " + body.Id;
            text.AppendLine($"{who}: health {body.Health.curr_Health:0.#}/{body.Health.max_Health:0.#}");
            // BuildAvatar leaves every bone at unit scale, so only bones changed since then are
            // listed.
            foreach (var pair in body.Avatar.animator.boneMap.Where(p => p.Value != null && p.Value.localScale != Vector3.one))
                text.AppendLine($"  bone {pair.Key} scale {pair.Value.localScale}");
            foreach (SkinnedMeshRenderer mesh in body.Avatar.headMeshes.ToArray().Where(m => m != null && !m.enabled))
                text.AppendLine($"  head mesh {mesh.name} disabled");
            // Only joints whose spring has moved more than 0.01 from the value recorded when the
            // joint was built are listed.
            foreach (var joint in body.StartSprings.Where(j => j.Key != null && Math.Abs(j.Key.slerpDrive.positionSpring - j.Value) > 0.01f))
                text.AppendLine($"  joint {joint.Key.name} spring {joint.Key.slerpDrive.positionSpring:0.#} (was {joint.Value:0.#})");
            Rigidbody chest = body.Rig.physicsRig.torso.rbNeck;
            // Prints momentum, velocity times mass: with the 4 kg neck body moving at (0, 0, 2) it
            // shows (0, 0, 8).
            if (chest.velocity != Vector3.zero) text.AppendLine($"  chest impulse {chest.velocity * chest.mass}");
        }
        // One snapshot of every object that has a Transform; Named and the mod-object filter both
        // search it.
        GameObject[] scene = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).ToArray();
        GameObject Named(string name) => scene.FirstOrDefault(g => g.name == name);
        // Only the topmost mod objects are kept: one under a player's bone is listed, but its own
        // ralnoza-named children are not.
        GameObject[] modObjects = scene.Where(IsModObject).Where(g => g.transform.parent == null || !IsModObject(g.transform.parent.gameObject)).ToArray();
        foreach (GameObject g in modObjects)
            text.AppendLine($"object {g.name} under {(g.transform.parent != null ? g.transform.parent.name : "scene")} at {g.transform.position}");
        // Found by exact name among all particle systems; a missing emitter reports zero.
        ParticleSystem blood = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().FirstOrDefault(p => p.name == "Ralnoza_BloodEmitter");
        text.AppendLine($"blood particles emitted {(blood != null ? blood.emittedCount : 0)}");
        // Counted among the topmost mod objects, so drops parented under another mod object are
        // not counted.
        text.AppendLine($"ground drops {modObjects.Count(g => g.name == "Ralnoza_GroundBloodDrop")}");
        UnityEngine.UI.RawImage overlay = Named("Ralnoza_DamageVisionImage")?.GetComponent<UnityEngine.UI.RawImage>();
        if (overlay != null)
            text.AppendLine($"damage overlay alpha {overlay.color.a:0.###}, {(overlay.texture as Texture2D)?.GetPixels().Count(p => p.a > 0f) ?? 0} pixels not clear");
        AudioSource ring = Named("Ralnoza_Tinnitus")?.GetComponent<AudioSource>();
        if (ring != null) text.AppendLine($"tinnitus volume {ring.volume:0.####} {(ring.isPlaying ? "playing" : "silent")}");
        Light light = Named("RalnoZa_NightVisionLight")?.GetComponent<Light>();
        UnityEngine.UI.RawImage tint = Named("GreenNightVisionTint")?.GetComponent<UnityEngine.UI.RawImage>();
        // Printed when either part exists; the missing one shows as zero.
        if (light != null || tint != null)
            text.AppendLine($"night vision light {(light != null ? light.intensity : 0f):0.###}, tint alpha {(tint != null ? tint.color.a : 0f):0.###}");
        foreach (GameObject marker in modObjects.Where(g => g.name == "RalnoZa_TeammateMarker"))
            text.AppendLine($"teammate marker over {MarkedPlayer(marker, bodies)}");
        string prefs = MelonPreferences.FilePath;
        // Shows the whole saved preferences file, so changes made through the menu can be checked.
        text.AppendLine(File.Exists(prefs) ? "saved preferences " + prefs + ":\n" + File.ReadAllText(prefs).TrimEnd() : "no saved preferences");
        Console.Write(text);
    }

    /// <summary>
    /// The prefix test ignores case, so Ralnoza_ and RalnoZa_ names both count as mod objects.
    /// </summary>
    private static bool IsModObject(GameObject g) => g.name.StartsWith("ralnoza", StringComparison.OrdinalIgnoreCase);

    private static string MarkedPlayer(GameObject marker, List<PlayerBody> bodies)
    {
        // Ranked by squared distance to the head bone; First cannot fail because bodies always
        // holds the local player.
        PlayerBody nearest = bodies.OrderBy(b => (b.Avatar.animator.GetBoneTransform(HumanBodyBones.Head).position - marker.transform.position).sqrMagnitude).First();
        return nearest == Scene.Local ? "the local player" : "player " + nearest.Id;
    }

    /// <summary>
    /// Splits on whitespace, with double quotes grouping words and then being dropped: menu "Blood
    /// Amount" 0.5 gives menu, Blood Amount, 0.5. A pair of empty quotes yields an empty word, and
    /// an unclosed quote runs to the end of the line.
    /// </summary>
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(c); any = true; }
        }
        if (any) words.Add(current.ToString());
        return words;
    }

    private static void Need(string[] args, int count, string usage)
    {
        // Only a minimum is enforced; extra words are ignored.
        if (args.Length < count) throw new ArgumentException("usage: " + usage);
    }

    /// <summary>
    /// The invariant culture always reads "0.5" with a dot, and NumberStyles.Float also accepts
    /// exponents such as 1e3.
    /// </summary>
    private static float Float(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new ArgumentException("not a number: " + s);
    private static int Int(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : throw new ArgumentException("not a whole number: " + s);
    /// <summary>
    /// Anything outside 0 to 255, or not a whole number, fails to parse.
    /// </summary>
    private static byte Byte(string s) => byte.TryParse(s, out byte b) ? b : throw new ArgumentException("not a player id (0-255): " + s);

    private static bool Bool(string s) => s.ToLowerInvariant() switch
    {
        "true" or "on" or "1" => true,
        "false" or "off" or "0" => false,
        _ => throw new ArgumentException("not on/off: " + s)
    };

    /// <summary>
    /// Enum.TryParse also accepts numbers, so "999" parses to an undefined value; IsDefined rejects
    /// that.
    /// </summary>
    private static BodyPart Part(string s) => Enum.TryParse(s, true, out BodyPart part) && Enum.IsDefined(part)
        ? part : throw new ArgumentException("no body part " + s + "; parts: " + string.Join(" ", Enum.GetNames<BodyPart>()));

    /// <summary>
    /// Button names must match exactly, capitals included.
    /// </summary>
    private static InputFeatureUsage<bool> Button(string s) => s switch
    {
        "primaryButton" => CommonUsages.primaryButton,
        "secondaryButton" => CommonUsages.secondaryButton,
        "primary2DAxisClick" => CommonUsages.primary2DAxisClick,
        "gripButton" => CommonUsages.gripButton,
        "triggerButton" => CommonUsages.triggerButton,
        "menuButton" => CommonUsages.menuButton,
        _ => throw new ArgumentException("no button " + s + "; buttons: primaryButton secondaryButton primary2DAxisClick gripButton triggerButton menuButton")
    };

    private static byte RemoteId(string s)
    {
        byte id = Byte(s);
        // The local player's small id is reserved and cannot be used for a remote player.
        if (id == PlayerIDManager.LocalSmallID) throw new ArgumentException($"{id} is the local player's id");
        return id;
    }

    private static PlayerBody Remote(string s)
        => Scene.Remote.TryGetValue(Byte(s), out PlayerBody body) ? body : throw new ArgumentException($"player {s} has not joined");
}
