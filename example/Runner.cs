/*
 * Drives a simulated game from a line-based command script. Each line loses any text after '#' and
 * is split into words, and the first word picks an action: setting up the world, pressing keys,
 * moving players, grabbing or dropping items, hurting the enemy, or printing status. The runner
 * carries state from line to line. Floors and remote players wait for the next "level", dropped
 * items are watched until they land, and a jump keeps the player airborne for a count of frames.
 * "wait" advances time through Frame, one 0.02-second step per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bibliothecaire;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Example;

/// <summary>Runs the command script against a fresh game world; the log goes to standard output.</summary>
public class Runner
{
    /// <summary>
    /// Eight hex digits of a new GUID make the folder unique per run, so config written by one run
    /// never reaches another.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "bibliothecaire-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Remote players as name, x and z. This list is never cleared, so every "level" gets all
    /// players declared so far.
    /// </summary>
    readonly List<(string, float, float)> remotes = new();
    /// <summary>
    /// Floors declared since the last "level". That level swaps them into NavMesh.Floors, and a
    /// level with none declared keeps the previous layout.
    /// </summary>
    readonly List<NavMesh.Floor> floors = new();
    readonly List<PhysGrabObject> falling = new();
    int airFrames;

    public string ConfigPath => Path.Combine(folder, "BepInEx", "config", Plugin.GUID + ".cfg");

    public Runner()
    {
        // Resetting first gives each runner an empty world, and seed 1 makes random values repeat
        // until a "seed" line changes it.
        World.Reset();
        UnityEngine.Random.InitState(1);
        Directory.CreateDirectory(folder);
        Console.WriteLine("Game folder: " + folder);
    }

    public void Run(TextReader input)
    {
        for (string line; (line = input.ReadLine()) != null;) Do(line);
    }

    public void Do(string line)
    {
        // Example: "move Ann 3 4 # door" gives move, Ann, 3, 4. A blank or comment-only line gives
        // no words and is skipped.
        var w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // Invariant culture makes "1.5" parse the same under every system locale.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        bool On(int i) => w[i] == "on";
        PlayerAvatar P(int i) => Game.Players.First(p => p.playerName == w[i]);
        switch (w[0])
        {
            case "seed": UnityEngine.Random.InitState(int.Parse(w[1])); break;
            case "config": EditConfig(w[1], w[2], string.Join(' ', w.Skip(3))); break;
            case "start":
                // Harmony patches left under the plugin's GUID by an earlier start are removed
                // before the assemblies load again, so patches do not stack.
                new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
                Game.Start(folder, typeof(Plugin).Assembly, typeof(REPOLib.LibraryPlugin).Assembly);
                break;
            case "multiplayer": Game.Multiplayer = true; PhotonNetwork.OfflineMode = false; break;
            case "locale": LocalizationSettings.SelectedLocale = Locale.CreateLocale(w[1]); break;
            case "floor": floors.Add(new NavMesh.Floor { x1 = F(1), z1 = F(2), x2 = F(3), z2 = F(4), y = w.Length > 5 ? F(5) : 0f }); break;
            case "player": remotes.Add((w[1], F(2), F(3))); break;
            case "level":
                if (floors.Count > 0) { NavMesh.Floors.Clear(); NavMesh.Floors.AddRange(floors); floors.Clear(); }
                Game.NewLevel(remotes);
                break;
            // Seconds become frames: "wait 0.5" runs 25 frames, and very short waits round to zero
            // frames.
            case "wait": for (int n = (int)Math.Round(F(1) / 0.02f); n > 0; n--) Frame(); break;
            case "key": World.PressKey(Enum.Parse<KeyCode>(w[1])); break;
            case "hold": World.HoldKey(Enum.Parse<KeyCode>(w[1])); break;
            // A key name releases that key. Any other word is taken as a player name and ends that
            // player's grab, so this guarded case must stay above the plain one.
            case "release" when Enum.TryParse<KeyCode>(w[1], out var k): World.ReleaseKey(k); break;
            case "release": P(1).physGrabber.Release(); break;
            case "voice": PlayerAvatar.instance.voiceChat.clipLoudnessNoTTS = F(1); break;
            case "sprint": PlayerController.instance.sprinting = PlayerController.instance.moving = On(1); break;
            case "crouch": PlayerController.instance.Crouching = PlayerAvatar.instance.isCrouching = On(1); break;
            // Airborne for 25 frames, half a simulated second; Frame sets Grounded back.
            case "jump": PlayerCollisionGrounded.instance.Grounded = false; airFrames = 25; break;
            case "move":
                // Without a height, y comes from NavMesh.FloorUnder probing down from 100 at the
                // same x and z.
                P(1).transform.position = new Vector3(F(2), w.Length > 4 ? F(4) : NavMesh.FloorUnder(new Vector3(F(2), 100f, F(3))), F(3));
                break;
            case "grab":
                // Without an item name, the player grabs the first librarian's own grab object.
                var what = w.Length > 2 ? Item(w[2]) : Librarian().GetComponentInChildren<EnemyRigidbody>().physGrabObject;
                if (!P(1).physGrabber.Grab(what)) Console.WriteLine($"[Game] {w[1]} can't grab {what.name} yet");
                break;
            case "drop":
                // A size is used only when words 4 to 6 are all present; otherwise the item is 0.3
                // by 0.4 by 0.3.
                var size = w.Length > 6 ? new Vector3(F(4), F(5), F(6)) : new Vector3(0.3f, 0.4f, 0.3f);
                falling.Add(Game.DropItem(w[1], F(2), F(3), size, w.Length > 7 ? F(7) : 1f));
                break;
            case "hit": Librarian().GetComponentInChildren<EnemyHealth>().HurtByObject(int.Parse(w[2]), P(1)); break;
            case "shove": Librarian().GetComponentInChildren<Enemy>().EnemyTeleported(new Vector3(F(1), F(2), F(3))); break;
            case "status": Status(); break;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
    }

    void Frame()
    {
        World.Frame();
        // Counting down only while positive sets Grounded once, on the frame the count reaches
        // zero; jumping again restarts it at 25.
        if (airFrames > 0 && --airFrames == 0) PlayerCollisionGrounded.instance.Grounded = true;
        foreach (var o in falling.ToList())
        {
            if (!o) { falling.Remove(o); continue; }
            // A positive landedSpeed means the item landed. Each item triggers EnemyInvestigate
            // once and is then forgotten, and destroyed items are dropped unannounced.
            if (o.rb.landedSpeed <= 0f) continue;
            falling.Remove(o);
            o.GetComponent<PhysGrabObjectImpactDetector>().EnemyInvestigate(10f, o.midPoint);
        }
    }

    /// <summary>
    /// The AI is searched for among inactive children too, so a librarian is found even while its
    /// AI object is inactive.
    /// </summary>
    static IEnumerable<EnemyParent> Librarians() =>
        UnityEngine.Object.FindObjectsOfType<EnemyParent>().Where(p => p.GetComponentInChildren<BiblioAI>(true) != null);

    static GameObject Librarian() => Librarians().FirstOrDefault()?.gameObject;

    static PhysGrabObject Item(string name) => UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().First(o => o.name == name);

    // as a user would: the value replaces the key's line in its section, or is added
    void EditConfig(string section, string key, string value)
    {
        var lines = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath).ToList() : new List<string>();
        int s = lines.IndexOf("[" + section + "]");
        if (s < 0) { lines.Add("[" + section + "]"); s = lines.Count - 1; }
        // The section runs to the next line that starts with '['. Example: for lines "[A]", "x =
        // 1", "[B]" and section A, s is 0 and end is 2.
        int end = lines.FindIndex(s + 1, l => l.StartsWith("["));
        if (end < 0) end = lines.Count;
        // Only lines between the header and end are searched, matching the trimmed text before
        // '='. In that example, key y is not found, so "y = value" is inserted at 2, just before
        // "[B]".
        int at = lines.FindIndex(s + 1, end - s - 1, l => l.Split('=')[0].Trim() == key);
        if (at >= 0) lines[at] = key + " = " + value; else lines.Insert(end, key + " = " + value);
        // The folder may not exist yet when config lines come before start.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, lines);
    }

    void Status()
    {
        foreach (var parent in Librarians())
        {
            var ai = parent.GetComponentInChildren<BiblioAI>(true);
            var h = ai.GetComponent<EnemyHealth>();
            var f = ai.transform.forward;
            // Facing is yaw in whole degrees: forward along +z gives 0, and forward along +x gives
            // 90.
            Console.WriteLine(parent.Spawned
                ? $"[Status] {parent.enemyName}: {ai.state} at {ai.transform.position} facing {Mathf.RoundToInt(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg)} health {h.healthCurrent}/{h.health}"
                : $"[Status] {parent.enemyName}: despawned");
        }
        // Watched falling items plus every active valuable; Distinct prints an item found in both
        // once.
        foreach (var o in falling.Concat(UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Where(o => o.GetComponent<ValuableObject>())).Distinct())
            Console.WriteLine($"[Status] {o.name} at {o.transform.position} scale {o.transform.localScale.x:0.00} zero-gravity {o.zeroGravityTimer:0.00} s unbreakable {o.indestructibleTimer:0.00} s");
        foreach (var p in Game.Players)
            Console.WriteLine($"[Status] {p.playerName} health {p.playerHealth.health}{(p.deadSet ? " dead" : "")} mute {p.voiceChat.overrideMuteTimer:0.0} s");
    }
}
