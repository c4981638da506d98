/*
 * Turns a Forest Giant into the Siren Head by hiding the giant's meshes, building a separate
 * model, and driving that model's chase, sounds and grab sequence from the giant's own state. Init
 * must run first, because every other method except LateUpdate uses the giant and model without a
 * null check. On the owner, AfterAIInterval locks onto the nearest eligible player and starts a
 * chase through the giant's chase RPC. AfterGiantUpdate then keeps the chase alive, ends it on a
 * lost target or timeout, and sets the agent speed. LateUpdate has no owner check: it reads the
 * giant's state and turns it into siren, voice, footstep, shake and animation output.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SirenHead;

/// <summary>
/// Runs inside the Forest Giant: the Siren Head takes over the giant's behaviour states,
/// launches a chase on the player it noticed, hunts that player by running the giant's own agent,
/// and eats them with the giant's own grab code.
/// </summary>
internal class SirenHeadController : MonoBehaviour
{
    /// <summary>
    /// Seconds after OnGrab at which UpdateGrab plays the scream and then the crunch; each fires at
    /// most once per grab, and neither plays if the grab ends first.
    /// </summary>
    private const float ScreamAt = 1.9f;
    private const float CrunchAt = 4.7f;

    /// <summary>
    /// Values of the giant's currentBehaviourStateIndex that this controller reads and switches to;
    /// in any other state AfterGiantUpdate leaves the agent speed alone.
    /// </summary>
    private const int SearchingState = 0;
    private const int ChasingState = 1;

    // Reflection helpers, gracefully degrading if the game renames something.
    private static readonly FieldInfo NoticePlayerTimerField =
        AccessTools.Field(typeof(ForestGiantAI), "noticePlayerTimer");
    private static readonly FieldInfo LostPlayerInChaseField =
        AccessTools.Field(typeof(ForestGiantAI), "lostPlayerInChase");
    private static readonly FieldInfo InEatingAnimationField =
        AccessTools.Field(typeof(ForestGiantAI), "inEatingPlayerAnimation");
    private static readonly FieldInfo StopAndLookTimerField =
        AccessTools.Field(typeof(ForestGiantAI), "stopAndLookTimer");
    /// <summary>
    /// BeginChase uses the client RPC only on the server and falls back to the server RPC
    /// everywhere else, including on the server when the client RPC was not found.
    /// </summary>
    private static readonly MethodInfo ChaseClientRpc =
        AccessTools.Method(typeof(ForestGiantAI), "BeginChasingNewPlayerClientRpc");
    private static readonly MethodInfo ChaseServerRpc =
        AccessTools.Method(typeof(ForestGiantAI), "BeginChasingNewPlayerServerRpc");

    private ForestGiantAI ai;
    private SirenHeadModel model;

    private AudioSource sirenSource;
    private AudioSource voiceSource;
    private AudioSource stepSource;

    /// <summary>
    /// -1 means no state has been seen yet, so the first LateUpdate only records the state and
    /// never plays the chase scream.
    /// </summary>
    private int lastState = -1;
    /// <summary>
    /// Seconds spent chasing, paused while eating; both this and chaseSpeed reset to their start
    /// values on each new chase and every searching frame.
    /// </summary>
    private float chaseTime;
    private float chaseSpeed;
    /// <summary>
    /// Time.time before which AfterAIInterval will not lock on again; it starts at 0, so the first
    /// lock-on is never delayed.
    /// </summary>
    private float relockAt;
    /// <summary>
    /// -1 means inactive; otherwise the seconds since OnGrab or since death.
    /// </summary>
    private float eatTime = -1f;
    private float deathTime = -1f;
    private float ambientTimer;
    private bool screamed;
    private bool crunched;

    /// <summary>
    /// HideGiant runs before the model is built, so it disables only the renderers already under
    /// this object.
    /// </summary>
    public void Init(ForestGiantAI giant)
    {
        ai = giant;
        HideGiant();

        model = SirenHeadModel.Build(transform, Plugin.Height.Value);
        ai.holdPlayerPoint = model.Grip;

        if (ai.creatureAnimator != null)
        {
            ai.creatureAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
        }

        // Starts looped and silent; UpdateSiren fades the volume and starts or stops playback.
        sirenSource = CreateAudioSource("SirenHeadSiren", model.Head, 20f, 320f);
        sirenSource.loop = true;
        sirenSource.clip = Sounds.SirenLoop;
        sirenSource.volume = 0f;

        voiceSource = CreateAudioSource("SirenHeadVoice", model.Head, 14f, 200f);
        stepSource = CreateAudioSource("SirenHeadSteps", transform, 10f, 110f);

        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>();
        if (scanNode != null)
        {
            scanNode.headerText = "Siren Head";
            scanNode.subText = "Don't let it get close.";
        }

        // The first ambient sound comes between 4 seconds and AmbientMaxSeconds after Init.
        chaseSpeed = Plugin.RoamSpeed.Value;
        ambientTimer = UnityEngine.Random.Range(4f, Plugin.AmbientMaxSeconds.Value);
    }

    /// <summary>Hides the giant mesh but keeps the particle containers and map radar markers.</summary>
    private void HideGiant()
    {
        // NameToLayer returns -1 for an unknown layer, which no object uses, so this check then
        // keeps nothing.
        int radarLayer = LayerMask.NameToLayer("MapRadar");
        Transform burning = ai.burningParticlesContainer != null
            ? ai.burningParticlesContainer.transform
            : null;

        // Passing true includes inactive children, so renderers that are switched on later are
        // disabled too.
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }
            if (renderer.gameObject.layer == radarLayer)
            {
                continue;
            }
            if (burning != null && renderer.transform.IsChildOf(burning))
            {
                continue;
            }
            renderer.enabled = false;
        }
    }

    /// <summary>Called after the giant's AI interval on the owner.</summary>
    public void AfterAIInterval()
    {
        // Locking on happens only on the owner, while the giant is alive and searching.
        if (!ai.IsOwner || ai.isEnemyDead || ai.currentBehaviourStateIndex != SearchingState)
        {
            return;
        }
        // No new target is picked during a grab, during a special animation or before the relock
        // cooldown ends.
        if (InEatingAnimation(ai) || ai.inSpecialAnimation || Time.time < relockAt)
        {
            return;
        }

        PlayerControllerB target = FindLockTarget();
        if (target != null)
        {
            BeginChase(target);
        }
    }

    /// <summary>Called after the giant's Update on the owner. Keeps the chase going and owns the speed.</summary>
    public void AfterGiantUpdate()
    {
        if (!ai.IsOwner || ai.isEnemyDead || ai.agent == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        bool eating = InEatingAnimation(ai);
        bool stunned = ai.stunNormalizedTimer > 0f;

        if (ai.currentBehaviourStateIndex == ChasingState)
        {
            // While eating, the chase clock stops and the give-up checks are skipped, so a grab is
            // never cut short by a timeout.
            if (!eating)
            {
                chaseTime += dt;
                float maxChase = Plugin.MaxChaseSeconds.Value;
                // A MaxChaseSeconds of zero or less turns the timeout off. The return skips
                // setting the speed on the frame the chase ends.
                if (!IsValidLock(ai.chasingPlayer) || (maxChase > 0f && chaseTime > maxChase))
                {
                    EndChase();
                    return;
                }

                // Never let the giant fall back to its own roam logic mid-chase.
                NoticePlayerTimerField?.SetValue(ai, 0f);
                LostPlayerInChaseField?.SetValue(ai, false);
            }

            // The speed is forced to 0 on every such frame, and chaseSpeed keeps its value, so the
            // ramp picks up where it stopped.
            if (eating || stunned)
            {
                ai.agent.speed = 0f;
                return;
            }

            // Ramps from roam speed toward ChaseSpeed. Example: roam 5, acceleration 2, chase 12,
            // dt 0.5 gives min(5 + 1, 12) = 6, reaching 12 after 3.5 s. The Max lifts chaseSpeed
            // at once if the roam speed is raised.
            chaseSpeed = Mathf.Min(Mathf.Max(chaseSpeed, Plugin.RoamSpeed.Value) + Plugin.ChaseAcceleration.Value * dt,
                Plugin.ChaseSpeed.Value);
            ai.agent.speed = chaseSpeed;
        }
        else if (ai.currentBehaviourStateIndex == SearchingState)
        {
            chaseTime = 0f;
            chaseSpeed = Plugin.RoamSpeed.Value;
            bool stopping = StopAndLookTimerField != null && (float)StopAndLookTimerField.GetValue(ai) > 0f;
            // While the giant stops to look, eats or is stunned, its own code keeps control of the
            // speed.
            if (!eating && !stunned && !stopping)
            {
                ai.agent.speed = Plugin.RoamSpeed.Value;
            }
        }
    }

    /// <summary>The closest living player within lock-on radius that nothing blocks, not factories.</summary>
    private PlayerControllerB FindLockTarget()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return null;
        }

        PlayerControllerB closest = null;
        float closestDistance = float.MaxValue;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
            {
                continue;
            }
            if (Plugin.ShipIsSafe.Value && player.isInHangarShipRoom)
            {
                continue;
            }

            // Crouching scales the radius; for example, 40 with a 0.5 multiplier becomes 20.
            float lockRadius = Plugin.LockOnRadius.Value *
                               (player.isCrouching ? Plugin.CrouchRadiusMultiplier.Value : 1f);
            float distance = Vector3.Distance(transform.position, player.transform.position);
            // The >= keeps the earlier player in allPlayerScripts order on a tie. Checking
            // distance first means the linecast runs only for players who would be closer.
            if (distance > lockRadius || distance >= closestDistance)
            {
                continue;
            }

            // The line runs from the model's head to the player's camera. A player without a
            // camera skips this test and stays eligible.
            if (Plugin.RequireLineOfSight.Value && player.gameplayCamera != null &&
                Physics.Linecast(model.Head.position, player.gameplayCamera.transform.position,
                    round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            closest = player;
            closestDistance = distance;
        }

        return closest;
    }

    private bool IsValidLock(PlayerControllerB player)
    {
        // Same filters as FindLockTarget, but with GiveUpDistance and no line-of-sight test, so
        // breaking sight alone never ends a chase.
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
        {
            return false;
        }
        if (Plugin.ShipIsSafe.Value && player.isInHangarShipRoom)
        {
            return false;
        }
        return Vector3.Distance(transform.position, player.transform.position) <= Plugin.GiveUpDistance.Value;
    }

    /// <summary>Chases the player through the game's own chase RPC so navigation behaves like the giant's.</summary>
    private void BeginChase(PlayerControllerB player)
    {
        chaseTime = 0f;
        chaseSpeed = Plugin.RoamSpeed.Value;
        // The target is set locally first, then the chase is sent over the network with the player
        // id as an int.
        ai.FindAndTargetNewPlayerOnLocalClient(player);

        object[] args = { (int)player.playerClientId };
        if (ai.IsServer && ChaseClientRpc != null)
        {
            ChaseClientRpc.Invoke(ai, args);
        }
        else
        {
            ChaseServerRpc?.Invoke(ai, args);
        }
    }

    private void EndChase()
    {
        // Starts the relock cooldown before switching back to searching, so AfterAIInterval cannot
        // relock this player at once.
        relockAt = Time.time + Plugin.RelockCooldown.Value;
        ai.SwitchToBehaviourState(SearchingState);
    }

    /// <summary>Starts the grab animation and its sounds.</summary>
    public void OnGrab(PlayerControllerB player)
    {
        // An eatTime of 0 starts the grab timeline in UpdateGrab and makes LateUpdate aim the head
        // at the grip.
        eatTime = 0f;
        screamed = false;
        crunched = false;
        model.BeginGrab(player.transform.position);
    }

    private void LateUpdate()
    {
        // Runs on every client, and does nothing until Init has set both fields.
        if (ai == null || model == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        int state = ai.currentBehaviourStateIndex;
        bool dead = ai.isEnemyDead;
        bool eating = InEatingAnimation(ai);
        bool chasing = state == ChasingState && !dead;

        if (state != lastState)
        {
            // No scream on the first observed state, even if the giant is already chasing.
            if (state == ChasingState && lastState != -1)
            {
                OnChaseStarted();
            }
            lastState = state;
        }

        // Runs once: deathTime stays at or above 0 from then on and keeps counting for the model's
        // death animation.
        if (dead && deathTime < 0f)
        {
            deathTime = 0f;
            // Death ends a grab in progress, so its scream and crunch never follow the death sound.
            eatTime = -1f;
            sirenSource.Stop();
            voiceSource.Stop();
            voiceSource.PlayOneShot(Sounds.Death, Plugin.SirenVolume.Value);
        }
        if (deathTime >= 0f)
        {
            deathTime += dt;
        }

        UpdateSiren(dt, chasing);
        UpdateAmbient(dt, state, dead);
        UpdateGrab(dt, eating);

        Transform lookTarget = null;
        // The grab takes priority over the chase target for where the model looks.
        if (eatTime >= 0f)
        {
            lookTarget = model.Grip;
        }
        else if (chasing && ai.chasingPlayer != null)
        {
            lookTarget = ai.chasingPlayer.gameplayCamera != null
                ? ai.chasingPlayer.gameplayCamera.transform
                : ai.chasingPlayer.transform;
        }

        SirenHeadModel.Events events =
            model.Animate(dt, chasing, eating, eatTime, deathTime, ai.stunNormalizedTimer > 0f, lookTarget);
        if (events.Footfalls > 0)
        {
            // One footstep sound is played even when Footfalls is greater than 1.
            Footstep(chasing ? 1f : 0.75f);
        }
        // A landing plays two step sounds together and shakes the camera within 60 units.
        if (events.Landed)
        {
            stepSource.PlayOneShot(Sounds.Pick(Sounds.Steps), Plugin.FootstepVolume.Value);
            stepSource.PlayOneShot(Sounds.Pick(Sounds.Steps), Plugin.FootstepVolume.Value);
            ShakeIfClose(60f, ScreenShakeType.Big);
        }
    }

    /// <summary>The first chase frame after being alerted: scream, fill the chased player's fear meter.</summary>
    private void OnChaseStarted()
    {
        voiceSource.PlayOneShot(Sounds.Scream, Plugin.SirenVolume.Value * 0.9f);
        PlayerControllerB local = LocalPlayer();
        if (local != null && ai.chasingPlayer == local)
        {
            local.JumpToFearLevel(1f);
        }
    }

    private void UpdateSiren(float dt, bool chasing)
    {
        float goal = chasing ? Plugin.SirenVolume.Value : 0f;
        // Fades in at 1.2 per second and out at 0.3; going from 0 to 1 takes about 0.83 s, and
        // back down takes about 3.3 s.
        float rate = goal > sirenSource.volume ? 1.2f : 0.3f;
        sirenSource.volume = Mathf.MoveTowards(sirenSource.volume, goal, rate * dt);

        if (goal > 0f && !sirenSource.isPlaying && sirenSource.clip != null)
        {
            // Starting at a random point in the first half of the clip keeps the siren from always
            // beginning at the same moment.
            sirenSource.time = UnityEngine.Random.Range(0f, sirenSource.clip.length * 0.5f);
            sirenSource.Play();
        }
        else if (goal <= 0f && sirenSource.volume <= 0.001f && sirenSource.isPlaying)
        {
            // Playback stops only once the fade has reached silence, so the tail is never cut off.
            sirenSource.Stop();
        }
    }

    /// <summary>Occasional eerie wails or radio static while it is just prowling the map.</summary>
    private void UpdateAmbient(float dt, int state, bool dead)
    {
        // Ambient sounds play only while searching, alive and not grabbing, and the timer is
        // frozen otherwise.
        if (state != SearchingState || dead || eatTime >= 0f)
        {
            return;
        }

        ambientTimer -= dt;
        if (ambientTimer > 0f)
        {
            return;
        }

        // The minimum is at least 1 second, and the maximum is clamped to it, so the range never
        // inverts.
        float min = Mathf.Max(1f, Plugin.AmbientMinSeconds.Value);
        ambientTimer = UnityEngine.Random.Range(min, Mathf.Max(min, Plugin.AmbientMaxSeconds.Value));
        // About 40% of ambient sounds are wails and the rest are radio clips.
        AudioClip clip = UnityEngine.Random.value < 0.4f ? Sounds.Pick(Sounds.Wails) : Sounds.Pick(Sounds.Radio);
        voiceSource.PlayOneShot(clip, Plugin.AmbientVolume.Value);
    }

    private void UpdateGrab(float dt, bool eating)
    {
        if (eatTime < 0f)
        {
            return;
        }

        eatTime += dt;
        if (!screamed && eatTime >= ScreamAt)
        {
            screamed = true;
            voiceSource.PlayOneShot(Sounds.Scream, Plugin.SirenVolume.Value);
            PlayerControllerB local = LocalPlayer();
            if (local != null && local.inAnimationWithEnemy == ai)
            {
                local.JumpToFearLevel(1f);
            }
        }
        if (!crunched && eatTime >= CrunchAt)
        {
            crunched = true;
            voiceSource.PlayOneShot(Sounds.Crunch, 1f);
        }
        // The grab ends when the giant stops eating. The first 0.5 s are exempt, so the grab is
        // not cancelled before the eating flag has been set.
        if (!eating && eatTime > 0.5f)
        {
            eatTime = -1f;
        }
    }

    private void Footstep(float loudness)
    {
        // Random pitch varies repeated steps. The shake radius scales with the model, so a scale
        // of 2 gives 44 units.
        stepSource.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
        stepSource.PlayOneShot(Sounds.Pick(Sounds.Steps), Plugin.FootstepVolume.Value * loudness);
        ShakeIfClose(22f * model.Scale, ScreenShakeType.Small);
    }

    private void ShakeIfClose(float distance, ScreenShakeType type)
    {
        PlayerControllerB local = LocalPlayer();
        // Shakes only the local player, and only when the option is on and that player is alive
        // and outside the factory.
        if (!Plugin.CameraShake.Value || local == null || local.isPlayerDead || local.isInsideFactory ||
            HUDManager.Instance == null)
        {
            return;
        }
        if (Vector3.Distance(local.transform.position, transform.position) < distance)
        {
            HUDManager.Instance.ShakeCamera(type);
        }
    }

    private AudioSource CreateAudioSource(string name, Transform parent, float minDistance, float maxDistance)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        AudioSource source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // Fully 3D with logarithmic rolloff and no doppler. The mixer group comes from the giant's
        // creatureSFX, then the local player's movement audio, and otherwise stays at the default.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        source.spread = 40f;

        if (ai.creatureSFX != null && ai.creatureSFX.outputAudioMixerGroup != null)
        {
            source.outputAudioMixerGroup = ai.creatureSFX.outputAudioMixerGroup;
        }
        else
        {
            PlayerControllerB local = LocalPlayer();
            if (local != null && local.movementAudio != null)
            {
                source.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            }
        }

        return source;
    }

    private static bool InEatingAnimation(ForestGiantAI giant)
    {
        // Returns false when the field was not found, so every eating check then treats the giant
        // as not eating.
        return InEatingAnimationField != null && (bool)InEatingAnimationField.GetValue(giant);
    }

    private static PlayerControllerB LocalPlayer()
    {
        // Null until the network manager exists; every caller checks for null.
        return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    }
}
