/*
 * Tests that spawn a giant and players through Host, advance simulated time with Host.Run or
 * Host.RunUntil, and then check the behaviour state, the chased player, the agent speed, the voice
 * one-shots or the model scale. Each Host.Set override lives inside a using scope, so it applies
 * only to the code inside that scope. Every test calls Spawn first, because the static fields
 * below hold whatever the previous test spawned.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SirenHead.Tests
{
    /// <summary>The rules and branches that the jobs rest on, related cases together.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Static and reassigned by every Spawn, so it is valid only after the current test has
        /// spawned.
        /// </summary>
        private static ForestGiantAI giant;
        private static PlayerControllerB[] players;

        /// <summary>
        /// Player i stands at positions[i], so tests can place each player and then refer to it by
        /// index.
        /// </summary>
        private static ForestGiantAI Spawn(params Vector3[] positions) => giant = Host.Spawn(out players, positions);

        /// <summary>
        /// State index 1 is the chase, and state 0 is the search that SwitchToBehaviourState(0)
        /// returns to.
        /// </summary>
        private static bool Chasing => giant.currentBehaviourStateIndex == 1;

        [Fact]
        public void LockOn_CrouchingShrinksTheRadius()
        {
            Spawn(new Vector3(0f, 0f, 20f));
            players[0].isCrouching = true;
            // At 20 units a crouching player stays unnoticed for half a second, yet at 15 units it
            // is caught within a quarter second, so the crouch radius lies between the two.
            Host.Run(0.5f);
            Assert.False(Chasing);
            players[0].transform.position = new Vector3(0f, 0f, 15f);
            Host.Run(0.25f);
            Assert.True(Chasing);
        }

        [Fact]
        public void LockOn_NoneOutsideTheRadiusOrInTheFactoryOrDead()
        {
            // Player 0 at 33 units is beyond the standing radius, while the two players at 10
            // units are excluded only by their flags.
            Spawn(new Vector3(0f, 0f, 33f), new Vector3(10f, 0f, 0f), new Vector3(-10f, 0f, 0f));
            players[1].isInsideFactory = true;
            players[2].isPlayerDead = true;
            Host.Run(0.25f);
            Assert.False(Chasing);
        }

        [Fact]
        public void ShipIsSafe_NoLockOnInTheShipAndTheChaseEndsThere()
        {
            Spawn(new Vector3(0f, 0f, 10f));
            players[0].isInHangarShipRoom = true;
            Host.Run(0.5f);
            Assert.False(Chasing);

            using (Host.Set(Plugin.ShipIsSafe, false))
            {
                // With ShipIsSafe off, the chase starts and lasts while KeepAhead holds the player
                // 20 units away. Once the scope ends, two frames are enough to drop it, because
                // the player is still in the ship.
                Host.Run(0.25f, () => Host.KeepAhead(giant, players[0], 20f));
                Assert.True(Chasing);
                Host.Run(1f, () => Host.KeepAhead(giant, players[0], 20f));
                Assert.True(Chasing);
            }
            Host.Run(2 * Host.Frame);
            Assert.False(Chasing);
        }

        [Fact]
        public void LineOfSight_AWallBlocksTheLockOnButATriggerDoesNot()
        {
            using var sight = Host.Set(Plugin.RequireLineOfSight, true);
            Spawn(new Vector3(0f, 0f, 20f));
            var wall = new GameObject("Rock").AddComponent<BoxCollider>();
            // The box spans x from -10 to 10 and y from -15 to 25 at z 12, across the line to the
            // player at z 20.
            wall.transform.position = new Vector3(0f, 5f, 12f);
            wall.size = new Vector3(20f, 40f, 1f);
            Host.Run(0.5f);
            Assert.False(Chasing);

            // A trigger collider does not block the sight check, so the same box no longer stops
            // the lock-on.
            wall.isTrigger = true;
            Host.Run(0.25f);
            Assert.True(Chasing);
        }

        [Fact]
        public void LockOn_TheNearestPlayerWins()
        {
            // Player 0 at 12 units beats player 1 at 20 units.
            Spawn(new Vector3(12f, 0f, 0f), new Vector3(0f, 0f, 20f));
            Host.Run(0.25f);
            Assert.Same(players[0], giant.chasingPlayer);
        }

        [Fact]
        public void LockOn_NoneDuringTheCooldownWhileEatingOrInASpecialAnimation()
        {
            Spawn(new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, -200f));
            // RunUntil is true once the giant has grabbed player 0 standing at 6 units.
            Assert.True(Host.RunUntil(() => players[0].inAnimationWithEnemy != null));
            // Back to searching in the middle of the meal, with someone else close by.
            giant.SwitchToBehaviourState(0);
            players[1].transform.position = new Vector3(0f, 0f, -15f);
            Host.Run(1f);
            Assert.False(Chasing);
            Assert.True(Host.RunUntil(() => players[0].isPlayerDead));

            // The kill ends the chase: no lock-on for RelockCooldown seconds, then one.
            giant.SwitchToBehaviourState(1);
            Host.Run(2 * Host.Frame);
            Assert.False(Chasing);
            // No lock-on for 5.7 seconds after the kill. A special animation then blocks it for
            // one more second, and only after that does the lock-on come within 0.25 seconds.
            Host.Run(5.7f, () => Host.KeepAhead(giant, players[1], 15f));
            Assert.False(Chasing);
            giant.inSpecialAnimation = true;
            Host.Run(1f, () => Host.KeepAhead(giant, players[1], 15f));
            Assert.False(Chasing);
            giant.inSpecialAnimation = false;
            Host.Run(0.25f, () => Host.KeepAhead(giant, players[1], 15f));
            Assert.True(Chasing);
        }

        [Fact]
        public void Chase_EndsPastGiveUpDistance()
        {
            using var distance = Host.Set(Plugin.GiveUpDistance, 100f);
            Spawn(new Vector3(0f, 0f, 25f));
            Host.Run(0.25f, () => Host.KeepAhead(giant, players[0], 25f));
            // At 99 units the chase holds, and at 101 it ends within two frames, so the limit sits
            // at GiveUpDistance.
            Host.Run(1f, () => Host.KeepAhead(giant, players[0], 99f));
            Assert.True(Chasing);
            Host.Run(2 * Host.Frame, () => Host.KeepAhead(giant, players[0], 101f));
            Assert.False(Chasing);
        }

        [Fact]
        public void MaxChaseSeconds_EndsTheChaseAndZeroMeansNever()
        {
            Spawn(new Vector3(0f, 0f, 25f));
            // Longer than the vanilla give-up too, which the chase holds off.
            Host.Run(12f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.True(Chasing);

            using var max = Host.Set(Plugin.MaxChaseSeconds, 14f);
            // Time counts from the spawn. At 12 + 1.5 = 13.5 seconds the chase still runs, and at
            // 14.5 seconds it has passed the 14-second limit and ended.
            Host.Run(1.5f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.True(Chasing);
            Host.Run(1f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.False(Chasing);
        }

        [Fact]
        public void Stun_StopsTheChaseButKeepsTheWindUp()
        {
            Spawn(new Vector3(0f, 0f, 25f));
            Host.Run(1f, () => Host.KeepAhead(giant, players[0], 25f));
            // Speed after one second of chasing, taken as the wound-up value that must survive the
            // stun.
            float woundUp = giant.agent.speed;
            giant.stunNormalizedTimer = 1f;
            Host.Run(0.5f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.Equal(0f, giant.agent.speed);
            Host.Run(0.6f, () => Host.KeepAhead(giant, players[0], 25f));
            // After the stun, speed comes back within half a unit of its earlier value instead of
            // starting low again.
            Assert.InRange(giant.agent.speed, woundUp, woundUp + 0.5f);
        }

        [Fact]
        public void Searching_RoamSpeedExceptWhileTheGiantStopsToLook()
        {
            Spawn(new Vector3(0f, 0f, -200f));
            Host.Run(0.5f);
            Assert.Equal(3.2f, giant.agent.speed);
            // With a 60-second timeout, this waits for a stop to look around and then checks that
            // the stop lasts another half second.
            Assert.True(Host.RunUntil(() => giant.agent.speed == 0f, 60f));
            Host.Run(0.5f);
            Assert.Equal(0f, giant.agent.speed);
        }

        [Fact]
        public void VanillaSight_OnLetsTheGiantSpotPlayersFromAfar()
        {
            using var sight = Host.Set(Plugin.VanillaSight, true);
            // Player 0 at 50 units is farther away than the 33 units that already fail the
            // lock-on, so only vanilla sight can start this chase, and its last voice one-shot is
            // the scream.
            Spawn(new Vector3(0f, 0f, 50f));
            Host.Run(1.5f);
            Assert.True(Chasing);
            Assert.Equal(Sounds.Scream, Host.Source(giant, "SirenHeadVoice").OneShots.Last().clip);
        }

        [Fact]
        public void Enabled_OffLeavesTheGiantVanilla()
        {
            using var enabled = Host.Set(Plugin.Enabled, false);
            Spawn(new Vector3(0f, 0f, 50f));
            // Switched off, the giant has no controller, shows every renderer, keeps its vanilla
            // scan name and still chases at 50 units.
            Host.Run(1.5f);
            Assert.Null(giant.GetComponent<SirenHeadController>());
            Assert.All(giant.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.Equal("Forest Keeper", giant.GetComponentInChildren<ScanNodeProperties>().headerText);
            Assert.True(Chasing);
        }

        [Fact]
        public void Ambient_TheIntervalIsAtLeastOneSecond()
        {
            using var min = Host.Set(Plugin.AmbientMinSeconds, 0f);
            using var max = Host.Set(Plugin.AmbientMaxSeconds, 0f);
            Spawn(new Vector3(0f, 0f, -200f));
            var times = new System.Collections.Generic.List<float>();
            AudioSource voice = Host.Source(giant, "SirenHeadVoice");
            // Records the time once per frame whenever the one-shot count has grown. With both
            // bounds set to zero, the gaps must still be about one second, which gives 5 to 11
            // sounds in 10 seconds.
            Host.Run(10f, () => { if (times.Count < voice.OneShots.Count) times.Add(Time.time); });
            Assert.InRange(times.Count, 5, 11);
            Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.99f, 1.05f));
        }

        [Fact]
        public void Height_TheScaleHasAFloor()
        {
            using var height = Host.Set(Plugin.Height, 2f);
            Spawn(new Vector3(0f, 0f, -200f));
            // A height of 2 gives a scale of 0.2, which this test treats as the floor.
            Assert.Equal(0.2f, Host.Find(giant, "SirenHeadModel").localScale.x);
        }
    }
}
