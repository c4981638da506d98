// Stand-in for the game's round, network, HUD and player classes (StartOfRound, GameNetworkManager,
// HUDManager, ScanNodeProperties, GameNetcodeStuff.PlayerControllerB), and Round, which sets up a
// round with its players as the game does, for the example and tests.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isCrouching;
        public Camera gameplayCamera;
        public AudioSource movementAudio;
        public EnemyAI inAnimationWithEnemy;
        public float fearLevel;

        private void Awake()
        {
            var eyes = new GameObject("PlayerCamera");
            eyes.transform.SetParent(transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            gameplayCamera = eyes.AddComponent<Camera>();
            movementAudio = gameObject.AddComponent<AudioSource>();
            movementAudio.outputAudioMixerGroup = new AudioMixerGroup { name = "Players" };
        }

        public void JumpToFearLevel(float targetFearLevel)
        {
            fearLevel = targetFearLevel;
        }
    }
}

public enum ScreenShakeType
{
    Small,
    Big
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    // The layers that block sight: Default, Room and Colliders.
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 9);

    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    /// <summary>Every shake asked for, in order.</summary>
    public readonly List<ScreenShakeType> Shakes = new List<ScreenShakeType>();

    private void Awake()
    {
        Instance = this;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        Shakes.Add(shakeType);
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

public static class Round
{
    /// <summary>Starts a round with a player at each position; the first is this machine's own.</summary>
    public static PlayerControllerB[] Begin(params Vector3[] positions)
    {
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new PlayerControllerB[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            PlayerControllerB player = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.transform.position = positions[i];
            round.allPlayerScripts[i] = player;
        }
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];
        new GameObject("HUDManager").AddComponent<HUDManager>();
        return round.allPlayerScripts;
    }
}
