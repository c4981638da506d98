// Stand-in for the game's enemy classes (EnemyAI, ForestGiantAI) and its Forest Keeper prefab: the
// members SirenHead reads and patches, and the vanilla Forest Keeper's behaviour in its plainest form.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public class EnemyAI : MonoBehaviour
{
    /// <summary>There is no network: the example plays the host, which owns every enemy.</summary>
    public bool IsOwner => true;
    public bool IsServer => true;

    public bool isEnemyDead;
    public NavMeshAgent agent;
    public int currentBehaviourStateIndex;
    public bool inSpecialAnimation;
    public float stunNormalizedTimer;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public virtual void FindAndTargetNewPlayerOnLocalClient(PlayerControllerB player)
    {
    }
}

/// <summary>
/// Searching (state 0): roams near home, stopping to look at each point it reaches, while each
/// player in sight fills a stealth meter; a full meter starts a chase. Chasing (state 1): heads for
/// the player, loses them after a few seconds, and eats them once within reach.
/// </summary>
public class ForestGiantAI : EnemyAI
{
    private const float AIInterval = 0.2f;
    private const float SightRange = 80f;
    private const float RoamRadius = 25f;
    private const float WalkSpeed = 5f;
    private const float RunSpeed = 8f;
    private const float LosePlayerAfter = 5f;
    private const float GrabReach = 5f;
    private const float EatSeconds = 5f;

    public float[] playerStealthMeters;
    public Transform holdPlayerPoint;
    public GameObject burningParticlesContainer;
    public PlayerControllerB chasingPlayer;

    private float noticePlayerTimer;
    // Only written here: the game's own code reads it, and SirenHead clears it during a chase.
#pragma warning disable CS0414
    private bool lostPlayerInChase;
#pragma warning restore CS0414
    private bool inEatingPlayerAnimation;
    private float stopAndLookTimer;

    private float aiTimer;
    private float eatTimer;
    private PlayerControllerB eatenPlayer;
    private Vector3 home;
    private bool roaming;

    private void Start()
    {
        playerStealthMeters = new float[StartOfRound.Instance.allPlayerScripts.Length];
        home = transform.position;
    }

    private void Update()
    {
        if (isEnemyDead)
        {
            agent.speed = 0f;
            return;
        }
        float dt = Time.deltaTime;
        aiTimer -= dt;
        if (aiTimer <= 0f)
        {
            aiTimer = AIInterval;
            DoAIInterval();
        }
        if (inEatingPlayerAnimation)
        {
            Eat(dt);
        }
        else if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - dt);
            agent.speed = 0f;
        }
        else if (currentBehaviourStateIndex == 0)
        {
            Search(dt);
        }
        else
        {
            Chase(dt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAIInterval()
    {
        if (currentBehaviourStateIndex == 1 && chasingPlayer != null)
        {
            agent.destination = chasingPlayer.transform.position;
        }
        else if (currentBehaviourStateIndex == 0 && (!roaming || FlatDistance(agent.destination) < 1f))
        {
            // At each point it reaches it stops to look around before heading for the next.
            if (roaming) stopAndLookTimer = Random.Range(1f, 3f);
            roaming = true;
            agent.destination = home + new Vector3(Random.Range(-RoamRadius, RoamRadius), 0f, Random.Range(-RoamRadius, RoamRadius));
        }
    }

    private void Search(float dt)
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player.isPlayerDead || player.isInsideFactory || FlatDistance(player.transform.position) > SightRange) continue;
            playerStealthMeters[i] += dt;
            if (playerStealthMeters[i] >= 1f)
            {
                BeginChasingNewPlayerServerRpc(i);
                return;
            }
        }
        if (stopAndLookTimer > 0f)
        {
            stopAndLookTimer -= dt;
            agent.speed = 0f;
        }
        else
        {
            agent.speed = WalkSpeed;
        }
    }

    private void Chase(float dt)
    {
        agent.speed = RunSpeed;
        noticePlayerTimer += dt;
        if (noticePlayerTimer > LosePlayerAfter)
        {
            lostPlayerInChase = true;
            SwitchToBehaviourState(0);
        }
        else if (chasingPlayer != null && !chasingPlayer.isPlayerDead && chasingPlayer.inAnimationWithEnemy == null &&
                 FlatDistance(chasingPlayer.transform.position) < GrabReach)
        {
            BeginEatPlayer(chasingPlayer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEatPlayer(PlayerControllerB playerBeingEaten)
    {
        inEatingPlayerAnimation = true;
        eatTimer = 0f;
        eatenPlayer = playerBeingEaten;
        playerBeingEaten.inAnimationWithEnemy = this;
        agent.speed = 0f;
    }

    // The victim is held at holdPlayerPoint and dies when the meal ends; the state stays as it is.
    private void Eat(float dt)
    {
        agent.speed = 0f;
        eatenPlayer.transform.position = holdPlayerPoint.position;
        eatTimer += dt;
        if (eatTimer > EatSeconds)
        {
            eatenPlayer.isPlayerDead = true;
            eatenPlayer.inAnimationWithEnemy = null;
            inEatingPlayerAnimation = false;
        }
    }

    public override void FindAndTargetNewPlayerOnLocalClient(PlayerControllerB player)
    {
        chasingPlayer = player;
    }

    /// <summary>There is no network, so the server RPC runs the client RPC at once.</summary>
    public void BeginChasingNewPlayerServerRpc(int playerId)
    {
        BeginChasingNewPlayerClientRpc(playerId);
    }

    public void BeginChasingNewPlayerClientRpc(int playerId)
    {
        chasingPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
        playerStealthMeters[playerId] = 0f;
        noticePlayerTimer = 0f;
        lostPlayerInChase = false;
        SwitchToBehaviourState(1);
    }

    private float FlatDistance(Vector3 point)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        return to.magnitude;
    }
}

/// <summary>The Forest Keeper as its prefab holds it, built in the one place the example and tests share.</summary>
public static class ForestKeeper
{
    public static ForestGiantAI Spawn(Vector3 position)
    {
        var root = new GameObject("ForestGiant");
        root.transform.position = position;
        GameObject body = Child(root, "Body");
        body.AddComponent<SkinnedMeshRenderer>();
        Child(root, "Dust").AddComponent<ParticleSystemRenderer>();
        GameObject radarDot = Child(root, "RadarDot");
        radarDot.layer = LayerMask.NameToLayer("MapRadar");
        radarDot.AddComponent<MeshRenderer>();
        GameObject burning = Child(root, "BurningParticles");
        Child(burning, "Flames").AddComponent<MeshRenderer>();
        Child(root, "ScanNode").AddComponent<ScanNodeProperties>().headerText = "Forest Keeper";
        AudioSource sfx = Child(root, "CreatureSFX").AddComponent<AudioSource>();
        sfx.outputAudioMixerGroup = new AudioMixerGroup { name = "Creatures" };

        var giant = root.AddComponent<ForestGiantAI>();
        giant.agent = root.AddComponent<NavMeshAgent>();
        giant.creatureAnimator = body.AddComponent<Animator>();
        giant.creatureSFX = sfx;
        giant.burningParticlesContainer = burning;
        giant.holdPlayerPoint = Child(root, "HoldPlayerPoint").transform;
        giant.holdPlayerPoint.localPosition = new Vector3(0f, 8f, 2f);
        return giant;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
