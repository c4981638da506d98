// The start: plays the host around the plug-in. BepInEx's part loads Plugin as the loader does; the
// game's part starts a round with two players, spawns one Forest Keeper from the stand-in prefab and
// steps the engine at 60 frames a second through one short scene, printing what the host sees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Main plays the scene as a row of phases. Each phase is one RunUntil that steps the engine a
/// frame at a time and lets an optional host action move the players before each frame. Report runs
/// after every frame and prints only what changed since the frame before.
/// </summary>
internal static class Program
{
    /// <summary>
    /// One frame's time. Walk moves a player speed times this each frame, so 3 m/s is 0.05 m a
    /// frame.
    /// </summary>
    private const float Frame = 1f / 60f;
    private static readonly Vector3 Ship = new Vector3(0f, 0f, -40f);

    private static ForestGiantAI giant;
    private static PlayerControllerB[] players;

    // What the host saw last frame, to print only what changed.
    private static int lastState = -1;
    /// <summary>
    /// Engine time at which the next chase speed line may print. With the two fields below it, this
    /// limits each kind of line: speed and distance lines print at most once a second, height lines
    /// once every half second, shared across all players.
    /// </summary>
    private static float nextSpeedLine;
    private static float nextHeightLine;
    private static float nextDistanceLine;
    /// <summary>
    /// How many entries of the HUD's shake list are already printed. Report prints from here to the
    /// end of the list and leaves it at the count.
    /// </summary>
    private static int shakes;
    /// <summary>
    /// Per source, the one-shots already printed and whether it was looping. A source not seen
    /// before reads as (0, false), so all its shots so far print the first time.
    /// </summary>
    private static readonly Dictionary<AudioSource, (int shots, bool playing)> sources = new Dictionary<AudioSource, (int, bool)>();
    /// <summary>
    /// Per player, the last fear and death seen. The (0, false) default means a fear of 0 is not
    /// printed on the first frame.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, (float fear, bool dead)> seen = new Dictionary<PlayerControllerB, (float, bool)>();

    private static void Main()
    {
        // BepInEx's part: the config folder, then the plug-in on a GameObject (Awake runs).
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        // This must follow the ConfigPath line, because the plug-in base constructor builds the
        // config file path from Paths.ConfigPath.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<SirenHead.Plugin>();
        Console.WriteLine("config: " + plugin.Config.ConfigFilePath);

        // The game's part. A fixed seed makes every run of the scene the same.
        UnityEngine.Random.InitState(7);
        players = Round.Begin(Ship, new Vector3(40f, 0f, 0f));
        players[0].isInHangarShipRoom = true;
        players[1].isInsideFactory = true;
        giant = ForestKeeper.Spawn(Vector3.zero);
        Step();
        var scanNode = giant.GetComponentInChildren<ScanNodeProperties>();
        Say($"scan node: \"{scanNode.headerText}\" / \"{scanNode.subText}\"");

        Say("host: Player0 waits in the ship while the giant roams");
        // Ends once more than 10 s of engine time have passed, some source has played a Wail or
        // Radio clip and the giant is over 34 m from Player0, or after 60 s.
        RunUntil(() => Time.time > 10f && HeardAmbient() && Distance(players[0]) > 34f, 60f);

        Say("host: Player0 steps out of the ship and walks toward the giant");
        players[0].isInHangarShipRoom = false;
        // Before each frame the host moves Player0 at 3 m/s toward where the giant is now, until
        // the giant's state index turns 1.
        RunUntil(() => giant.currentBehaviourStateIndex == 1, 20f, () => Walk(players[0], giant.transform.position, 3f));

        Say("host: Player0 runs back to the ship");
        RunUntil(() => giant.currentBehaviourStateIndex == 0, 20f, () =>
        {
            Walk(players[0], Ship, 7f);
            // Walk's last step lands on the target exactly, so this turns true only once Player0
            // reaches the ship.
            players[0].isInHangarShipRoom = Vector3.Distance(players[0].transform.position, Ship) < 0.1f;
        });

        Say("host: Player1 comes out of the factory and walks in while the giant cools down");
        players[1].isInsideFactory = false;
        RunUntil(() => giant.currentBehaviourStateIndex == 1, 30f, () => Walk(players[1], giant.transform.position, 5f));

        Say("host: Player1 freezes");
        RunUntil(() => players[1].isPlayerDead, 30f);

        Say("host: Player1 is gone; the giant roams on");
        // The 8 s minimum keeps this phase running at least that long, even if the condition
        // already holds when it starts.
        RunUntil(() => Distance(players[0]) < 50f && giant.currentBehaviourStateIndex == 0, 30f, minimum: 8f);

        Say("host: the giant is killed");
        giant.isEnemyDead = true;
        // A condition that never holds runs the full 4 s.
        RunUntil(() => false, 4f);
        Say("end of the scene");
    }

    /// <summary>Steps frames until the condition holds (after the minimum) or the time is up.</summary>
    private static void RunUntil(Func<bool> done, float maxSeconds, Action host = null, float minimum = 0f)
    {
        float start = Time.time;
        // The condition is asked only once the minimum has passed, and it is checked before each
        // frame. With minimum 0, a condition already true steps no frame; otherwise the loop ends
        // when maxSeconds run out.
        while (Time.time - start < maxSeconds && !(Time.time - start >= minimum && done()))
        {
            // The host acts before the frame, so the condition next sees that frame's result.
            host?.Invoke();
            Step();
        }
    }

    private static void Step()
    {
        Engine.Step(Frame);
        Report();
    }

    private static void Report()
    {
        if (giant.currentBehaviourStateIndex != lastState)
        {
            lastState = giant.currentBehaviourStateIndex;
            // Any state index other than 1 prints as searching.
            Say(lastState == 1 ? $"state: chasing {giant.chasingPlayer?.name}, {Distance(giant.chasingPlayer):F1} m away" : "state: searching");
        }
        if (lastState == 1 && !giant.isEnemyDead && Time.time >= nextSpeedLine)
        {
            nextSpeedLine = Time.time + 1f;
            Say($"agent speed {giant.agent.speed:F2}");
        }

        foreach (AudioSource source in Engine.All<AudioSource>())
        {
            sources.TryGetValue(source, out var was);
            // Skip leaves out the one-shots already printed, so only those played since the last
            // frame print.
            foreach (var (clip, volume, pitch) in source.OneShots.Skip(was.shots))
            {
                Say($"sound: {source.gameObject.name} plays {clip?.name} at volume {volume:F2}, pitch {pitch:F2}");
            }
            if (source.isPlaying != was.playing)
            {
                Say($"sound: {source.gameObject.name} {(source.isPlaying ? "starts looping" : "stops")} {source.clip?.name}");
            }
            sources[source] = (source.OneShots.Count, source.isPlaying);
        }

        foreach (PlayerControllerB player in players)
        {
            seen.TryGetValue(player, out var was);
            if (player.fearLevel != was.fear) Say($"fear: {player.name} {player.fearLevel:F2}");
            if (player.isPlayerDead && !was.dead) Say($"kill: {player.name} is dead");
            seen[player] = (player.fearLevel, player.isPlayerDead);
            // Throttled to one line each half second across both players, not one per player.
            if (player.inAnimationWithEnemy != null && Time.time >= nextHeightLine)
            {
                nextHeightLine = Time.time + 0.5f;
                Say($"{player.name} held at height {player.transform.position.y:F1} m");
            }
        }

        List<ScreenShakeType> shaken = HUDManager.Instance.Shakes;
        // Every shake is printed as Player0's.
        for (; shakes < shaken.Count; shakes++) Say($"shake: {shaken[shakes]} for {players[0].name}");
    }

    /// <summary>
    /// Looks through every one-shot any source has ever played, not only recent ones.
    /// </summary>
    private static bool HeardAmbient() =>
        Engine.All<AudioSource>().Any(s => s.OneShots.Any(o => o.clip.name.Contains("Wail") || o.clip.name.Contains("Radio")));

    private static float Distance(PlayerControllerB player) => Vector3.Distance(player.transform.position, giant.transform.position);

    private static void Walk(PlayerControllerB player, Vector3 toward, float speed)
    {
        Vector3 to = toward - player.transform.position;
        to.y = 0f;
        // Only the horizontal offset is used. Each step is at most speed times Frame; when less is
        // left, e.g. 0.03 m at 3 m/s against 0.05 m, the player moves exactly onto the target.
        player.transform.position += to.magnitude <= speed * Frame ? to : to.normalized * (speed * Frame);
        if (Time.time >= nextDistanceLine)
        {
            nextDistanceLine = Time.time + 1f;
            Say($"host: {player.name} is {Distance(player):F1} m from the giant");
        }
    }

    /// <summary>
    /// Each line is stamped with engine time, six wide with two decimals, e.g. "[ 12.50 s]".
    /// </summary>
    private static void Say(string text) => Console.WriteLine($"[{Time.time,6:F2} s] {text}");
}
