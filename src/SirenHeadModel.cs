/*
 * Builds a tall, thin monster out of procedural meshes and poses it with each frame's delta time.
 * Build creates a transform hierarchy under the enemy root: hips, legs, spine, arms, and a neck
 * carrying a head with two horns. The whole hierarchy is scaled uniformly so every dimension can
 * be written in design units, and each joint is filled with meshes that Tube extrudes and
 * Meshes.Get caches by key for all instances. Animate measures the parent's ground speed, advances
 * a gait phase and writes leg, spine, neck and arm rotations, then lets AnimateHead aim or twitch
 * the head. It blends the right arm into an inverse-kinematics reach during a grab and hangs Grip
 * below the right palm. BeginGrab should be called when a grab starts, because the reach heads for
 * the position it records, and the returned Events report footfalls and the one-off landing after
 * death.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SirenHead
{
    /// <summary>
    /// The Siren Head monster model. Every piece of it is procedural geometry run through
    /// one extrusion function; walking is driven by sine waves and the grab by two-bone
    /// inverse kinematics.
    /// </summary>
    internal class SirenHeadModel
    {
        // ---------------------------------------------------------------- proportions --

        private const int EnemyLayer = 19;

        /// <summary>
        /// Height of the unscaled model; Build divides the requested height by it to get Scale, so
        /// a height of 36 gives Scale 2.
        /// </summary>
        internal const float DesignHeight = 18f;

        /// <summary>
        /// Leg segment lengths in design units. The Knee and Ankle pivots are offset by these, and
        /// the planted-foot height in Animate uses the same values, so meshes, joints and hip
        /// height stay in step.
        /// </summary>
        private const float Thigh         = 4.9f;
        private const float Shin          = 5.1f;
        private const float FootDrop      = 0.42f;
        /// <summary>
        /// Hip height with both legs straight: 4.9 + 5.1 + 0.42 = 10.42, which places the Hips
        /// pivot in the bind pose.
        /// </summary>
        private const float StandHip      = Thigh + Shin + FootDrop;

        private const float HipHalfWidth      = 0.50f;
        private const float TorsoLength       = 3.70f;
        private const float ShoulderHalfWidth = 1.05f;
        private const float ShoulderHeight    = 3.45f;
        private const float UpperArm          = 3.90f;
        private const float Forearm           = 4.00f;
        /// <summary>
        /// Distance from the wrist down to the palm centre. SolveArm adds it to the forearm length,
        /// and Animate uses it to hang Grip from the palm.
        /// </summary>
        private const float PalmCenter        = 0.55f;
        private const float NeckLength        = 3.00f;
        /// <summary>
        /// Design-unit distance covered per footfall; Animate turns measured speed into gait phase
        /// with it.
        /// </summary>
        private const float StepLength        = 5.60f;

        // --------------------------------------------------------- parts ---
        public Transform Root;
        /// <summary>
        /// Set by BuildBody. AnimateHead rotates it, and ReachForGrab and the grip facing read its
        /// world position.
        /// </summary>
        public Transform Head;
        /// <summary>
        /// Moved every frame by Animate to sit one world unit below the right palm centre, yawed to
        /// face the head horizontally.
        /// </summary>
        public Transform Grip;

        /// <summary>
        /// Uniform scale of Root. World-space distances computed in animation (reach, walk
        /// threshold, stride) are multiplied by it, while local joint offsets stay in design units.
        /// </summary>
        public float Scale;

        private Transform hips, spine, neck;

        /// <summary>
        /// Per-side joint pivots. Index 0 is the left side (Sides[0] = -1) and index 1 the right;
        /// only the right arm is driven by the grab IK.
        /// </summary>
        private readonly Transform[] hip = new Transform[2],
                                     knee = new Transform[2],
                                     ankle = new Transform[2],
                                     shoulder = new Transform[2],
                                     elbow = new Transform[2],
                                     wrist = new Transform[2];

        /// <summary>
        /// Sign used to mirror X offsets and rolls for the left (-1) and right (+1) sides.
        /// </summary>
        private static readonly float[] Sides = { -1f, 1f };

        // ---------------------------------------------------------------- state --

        private float phase;
        /// <summary>
        /// Each leg's swing cosine from the previous frame, kept so a footfall can be detected as a
        /// downward zero crossing.
        /// </summary>
        private readonly float[] lastSwingCos = new float[2];
        /// <summary>
        /// Smoothed horizontal speed of the parent in world units per second.
        /// </summary>
        private float speed;
        private Vector3 lastPosition;
        private bool hasLastPosition;

        /// <summary>
        /// Blend weights in 0..1 eased with MoveTowards. moveBlend is walking, chaseBlend chasing,
        /// eatBlend the right-arm IK weight, and crouch the bow at the start of a grab.
        /// </summary>
        private float moveBlend, chaseBlend, eatBlend, crouch;
        private float time;

        /// <summary>
        /// twitchTimer counts down the idle time before the next head twitch, and twitchHold counts
        /// down how long the current twitch pose is held.
        /// </summary>
        private float twitchTimer = 4f, twitchHold;
        private Quaternion twitchTarget = Quaternion.identity;
        private Quaternion twitchCurrent = Quaternion.identity;

        /// <summary>
        /// grabStart is the catch position given to BeginGrab. holdOffsetSeed holds three random
        /// Perlin-noise X coordinates, so each model's held victim sways differently.
        /// </summary>
        private Vector3 grabStart, holdOffsetSeed;
        /// <summary>
        /// The last eatTime of the grab, which the arm keeps easing out from once the grab has ended.
        /// </summary>
        private float lastEatTime;
        /// <summary>
        /// Set once the death fall completes, so Events.Landed is reported on one frame only.
        /// </summary>
        private bool landed;

        // ------------------------------------------------------------- mesh cache --

        private static class Meshes
        {
            /// <summary>
            /// Static, so meshes are shared by every model built in the process; parts with the
            /// same key get the same Mesh object.
            /// </summary>
            private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

            public static Mesh Get(string key, Func<Mesh> build)
            {
                Mesh mesh;
                // The null check also covers a cached Mesh that Unity has destroyed, which
                // compares equal to null; that entry is rebuilt and replaced.
                if (!cache.TryGetValue(key, out mesh) || mesh == null)
                {
                    mesh = build();
                    mesh.name = "SirenHead_" + key;
                    cache[key] = mesh;
                }
                return mesh;
            }
        }

        // -------------------------------------------------------------- building --

        public static SirenHeadModel Build(Transform enemyRoot, float height)
        {
            var model = new SirenHeadModel();
            // Clamped so a tiny or non-positive height still yields a usable model: height 2 gives
            // 0.111, which becomes 0.2.
            model.Scale = Mathf.Max(0.2f, height / DesignHeight);

            model.Root = Pivot(enemyRoot, "SirenHeadModel", Vector3.zero);
            // Uniform scale on the root lets all child offsets and mesh vertices be authored at
            // the 18-unit design size.
            model.Root.localScale = Vector3.one * model.Scale;
            model.BuildBody();

            // Created after the body so it is a sibling of the hips, not tied to any bone. Its
            // starting spot in design units is replaced by the palm-following position on the
            // first Animate call.
            model.Grip = Pivot(model.Root, "SirenHeadGrip",
                new Vector3(0f, 8f, 3f));

            model.holdOffsetSeed = new Vector3(UnityEngine.Random.value * 100f,
                                               UnityEngine.Random.value * 100f,
                                               UnityEngine.Random.value * 100f);
            // A random start phase keeps several models from stepping in unison.
            model.phase = UnityEngine.Random.value * Mathf.PI * 2f;
            return model;
        }

        private void BuildBody()
        {
            var skin = Materials.Skin();
            var metal = Materials.Metal();
            var throat = Materials.Dark();

            // ================================================================ torso
            hips = Pivot(Root, "Hips", new Vector3(0f, StandHip, 0f));

            // Each Meshes.Get builder runs only when its key is missing from the cache. Keys must
            // therefore be unique per distinct geometry, which is why side- or index-dependent
            // parts below append i, t, f or L/R to their keys.
            Part(hips, "Pelvis", Meshes.Get("Pelvis", () => Tube(new[]
            {
                V(-.62f,-.05f, 0), V(-.30f, .05f, .02f), V(0f, .02f, .04f),
                V( .30f, .05f, .02f), V( .62f,-.05f, 0)
            }, new[] { .26f, .34f, .36f, .34f, .26f }, 10)), skin);

            Part(hips, "Groin", Meshes.Get("Groin", () => Tube(new[]
            {
                V(0f, .05f, .05f), V(0f,-.35f, .08f), V(0f,-.60f, .02f)
            }, new[] { .30f, .20f, .08f }, 8)), skin);

            // ====================================================================== legs
            for (int i = 0; i < 2; i++)
            {
                float side = Sides[i];

                hip[i] = Pivot(hips, "Hip" + i, new Vector3(side * HipHalfWidth, -.08f, 0f));
                // Thigh, shin and foot geometry lies on x = 0, so both legs can share one cached
                // mesh under a side-free key.
                Part(hip[i], "Thigh", Meshes.Get("Thigh", () => Tube(new[]
                {
                    V(0,  .15f,  0f), V(0, -1.20f, .06f), V(0, -2.50f, .08f),
                    V(0, -3.80f, .04f), V(0, -4.65f, .02f), V(0, -4.90f, 0f)
                }, new[] { .36f, .31f, .26f, .21f, .25f, .27f }, 10)), skin);

                // The knee sits exactly Thigh below the hip and the ankle Shin below the knee,
                // matching the ends of the thigh and shin tubes (-4.90 and -5.10).
                knee[i] = Pivot(hip[i], "Knee", new Vector3(0f, -Thigh, 0f));
                Part(knee[i], "Shin", Meshes.Get("Shin", () => Tube(new[]
                {
                    V(0,  .10f, .02f), V(0, -1.30f, .10f), V(0, -2.60f, .10f),
                    V(0, -3.90f, .05f), V(0, -5.10f, 0f)
                }, new[] { .25f, .20f, .17f, .14f, .15f }, 9)), skin);

                ankle[i] = Pivot(knee[i], "Ankle", new Vector3(0f, -Shin, 0f));
                Part(ankle[i], "Foot", Meshes.Get("Foot", () => Tube(new[]
                {
                    V(0,  .05f, -.25f), V(0, -.22f, .15f), V(0, -.33f, .60f), V(0, -.36f, .95f)
                }, new[] { .15f, .16f, .11f, .07f }, 8)), skin);

                for (int t = 0; t < 3; t++)
                {
                    // Toes fan out by -0.12, 0 and +0.12, spreading further toward the tip (x0.5,
                    // x1, x1.4).
                    float spread = (t - 1) * .120f;
                    Part(ankle[i], "Toe" + t, Meshes.Get("Toe" + t, () => Tube(new[]
                    {
                        V(spread * .5f, -.33f, .85f), V(spread, -.37f, 1.20f), V(spread * 1.4f, -.41f, 1.45f)
                    }, new[] { .06f, .045f, .02f }, 6)), skin);
                }
            }

            // ======================================================================== spine
            spine = Pivot(hips, "Spine", new Vector3(0f, .10f, 0f));
            // The torso is a round profile squashed to 0.6 depth by the part's scale; ChestRadius
            // uses the same heights and radii, and the ribs apply the same 0.6 depth factor.
            Part(spine, "Torso", Meshes.Get("Torso", () => Profile(
                new[] { 0f, .5f, 1f, 1.6f, 2.2f, 2.8f, 3.3f, TorsoLength },
                new[] { .42f, .36f, .40f, .62f, .80f, .80f, .66f, .38f }, 14)), skin)
                .localScale = new Vector3(1f, 1f, .6f);

            for (int i = 0; i < 6; i++)
            {
                int ribIndex = i;
                Part(spine, "Rib" + i, Meshes.Get("Rib" + i, () => Rib(ribIndex)), skin);
            }
            for (int i = 0; i < 7; i++)
            {
                // Seven bumps from y 0.5 to 3.2 in steps of 0.45, pushed back by 0.6 of the chest
                // radius. At y 0.5 the radius is 0.36, so the bump sits at z -0.216, the back of
                // the squashed torso.
                float y = .5f + i * .45f, back = -ChestRadius(y) * .6f;
                Part(spine, "Vertebra" + i, Meshes.Get("Vertebra" + i, () => Tube(new[]
                {
                    V(0, y - .1f, back + .04f), V(0, y, back - .03f), V(0, y + .1f, back + .04f)
                }, new[] { .06f, .11f, .06f }, 6)), skin);
            }

            // Spans about +-1.15 across at y 3.40 to 3.63, just above the shoulder pivots at
            // ±1.05, 3.45.
            Part(spine, "Collarbones", Meshes.Get("Collarbones", () => Tube(new[]
            {
                V(-1.15f, 3.40f, 0), V(-.50f, 3.57f, .05f), V(0, 3.63f, .06f),
                V( .50f, 3.57f, .05f), V( 1.15f, 3.40f, 0)
            }, new[] { .24f, .20f, .26f, .20f, .24f }, 8)), skin);

            for (int i = 0; i < 2; i++)
            {
                float side = Sides[i];
                Part(spine, "Tendon" + i, Meshes.Get("Tendon" + i, () => Tube(new[]
                {
                    V(side * .85f, 3.55f, -.05f), V(side * .45f, 4.05f, -.06f), V(side * .16f, 4.85f, -.03f)
                }, new[] { .11f, .07f, .04f }, 6)), skin);
            }

            // ============================================================ arms
            for (int i = 0; i < 2; i++)
            {
                float side = Sides[i];
                // The shoulder, elbow and wrist chain mirrors the leg chain: each pivot sits one
                // segment length below its parent, along local -Y.
                shoulder[i] = Pivot(spine, "Shoulder" + i, new Vector3(side * ShoulderHalfWidth, ShoulderHeight, 0));
                Part(shoulder[i], "UpperArm", Meshes.Get("UpperArm", () => Tube(new[]
                {
                    V(0,  .20f, 0), V(0, -1.0f, .03f), V(0, -2.2f, .04f), V(0, -3.4f, .02f), V(0, -3.9f, 0)
                }, new[] { .25f, .20f, .16f, .13f, .16f }, 9)), skin);

                elbow[i] = Pivot(shoulder[i], "Elbow", new Vector3(0f, -UpperArm, 0f));
                Part(elbow[i], "Forearm", Meshes.Get("Forearm", () => Tube(new[]
                {
                    V(0,  .08f, 0), V(0, -1.2f, .04f), V(0, -2.5f, .05f), V(0, -3.6f, .02f), V(0, -4f, 0)
                }, new[] { .16f, .14f, .12f, .09f, .1f }, 8)), skin);

                wrist[i] = Pivot(elbow[i], "Wrist", new Vector3(0f, -Forearm, 0f));
                var palm = Part(wrist[i], "Palm", Meshes.Get("Palm", () => Tube(new[]
                {
                    V(0, .02f, 0), V(0, -.4f, 0), V(0, -.8f, 0)
                }, new[] { .10f, .16f, .13f }, 8)), skin);
                // Flattens the palm sideways so it reads as a hand rather than a round stub.
                palm.localScale = new Vector3(.6f, 1f, 1f);

                // Build one finger and flip it across X for the other hand. This keeps the
                // chirality convention local to the part instead of scattered across the
                // animation code.
                for (int f = 0; f < 4; f++)
                {
                    // The four fingers sit at z -0.1275, -0.0425, 0.0425 and 0.1275, and the outer
                    // two are 85% as long.
                    float z = (f - 1.5f) * .085f;
                    float lengthScale = f == 0 || f == 3 ? .85f : 1f;
                    // The curl direction depends on side, so each hand needs its own cached mesh;
                    // without the L/R suffix both hands would share whichever was built first.
                    string key = "Finger" + f + (side < 0f ? "L" : "R");
                    // Fingers curl in X toward the body's centre line: positive on the left hand,
                    // negative on the right.
                    float inward = -side;
                    Part(wrist[i], "Finger" + f, Meshes.Get(key, () => Tube(new[]
                    {
                        V(0f, -.72f, z),
                        V(inward * .030f, -.72f - .40f * lengthScale, z * 1.15f),
                        V(inward * .100f, -.72f - .75f * lengthScale, z * 1.25f),
                        V(inward * .240f, -.72f - 1.00f * lengthScale, z * 1.30f),
                        V(inward * .380f, -.72f - 1.10f * lengthScale, z * 1.30f)
                    }, new[] { .050f, .042f, .036f, .026f, .012f }, 6)), skin);
                }

                // The thumb points across the palm plane.
                string thumbKey = "Thumb" + (side < 0f ? "L" : "R");
                // Like the fingers, the thumb's X offset is mirrored by side, so its cache key
                // carries L or R.
                Part(wrist[i], "Thumb", Meshes.Get(thumbKey, () => Tube(new[]
                {
                    V(-side * .040f, -.30f,  .120f), V(-side * .120f, -.60f,  .220f), V(-side * .220f, -.85f,  .220f)
                }, new[] { .05f, .04f, .015f }, 6)), skin);
            }

            // ================================================================ neck
            neck = Pivot(spine, "Neck", new Vector3(0f, 3.65f, 0f));
            Part(neck, "NeckPole", Meshes.Get("NeckPole", () => Tube(new[]
            {
                V(0f, -.10f, 0f), V(.04f, .80f, .03f), V(-.03f, 1.60f, .05f), V(.02f, 2.40f, .01f), V(0f, 3.0f, 0f)
            }, new[] { .21f, .15f, .13f, .12f, .11f }, 8)), skin);

            // Six knobs from y 0.30 to 2.40 bulge slightly backward along the neck pole.
            for (int i = 0; i < 6; i++)
            {
                float y = .30f + i * .42f;
                Part(neck, "NeckKnob" + i, Meshes.Get("NeckKnob" + i, () => Tube(new[]
                {
                    V(0, y - .07f, 0f), V(0, y, -.02f), V(0, y + .07f, 0f)
                }, new[] { .12f, .17f, .12f }, 7)), skin);
            }

            // ================================================================ head
            Head = Pivot(neck, "Head", new Vector3(0f, NeckLength, 0f));
            Part(Head, "Post", Meshes.Get("Post", () => Tube(new[]
            {
                V(0f, -.10f, 0f), V(0f, .5f, 0f), V(.02f, 1.0f, 0f)
            }, new[] { .11f, .08f, .05f }, 7)), skin);

            Part(Head, "Bracket", Meshes.Get("Bracket", () => Tube(new[]
            {
                V(-.42f, .28f, 0), V(0f, .30f, 0), V( .42f, .28f, 0)
            }, new[] { .07f, .09f, .07f }, 6)), metal);

            for (int i = 0; i < 2; i++)
            {
                float side = Sides[i];
                // Each horn points mostly outward to its side, tipped slightly up and forward;
                // FromToRotation turns the horn's local up onto this axis so the bell meshes,
                // built along +Y, follow it.
                var axis = new Vector3(side, .18f, .22f).normalized;
                var horn = Pivot(Head, "Horn" + i, new Vector3(side * .32f, .28f, 0));
                horn.localRotation = Quaternion.FromToRotation(Vector3.up, axis);

                Part(horn, "Driver", Meshes.Get("Driver", () => Tube(new[]
                {
                    V(0, -.30f, 0), V(0, -.25f, 0), V(0, .10f, 0), V(0, .18f, 0)
                }, new[] { .16f, .22f, .22f, .13f }, 12)), metal);
                Part(horn, "Bell", Meshes.Get("Bell", () => Bell(false)), metal);
                Part(horn, "BellInside", Meshes.Get("BellInside", () => Bell(true)), throat);
                // The throat disc sits at y 0.6, where the bell's radius is about 0.167, so the
                // 0.16 disc fits just inside it.
                Part(horn, "Throat", Meshes.Get("Throat", () => Disc(.6f, .16f, 12)), throat);
                // The rim ring sits at the bell mouth (y 1.55), with radius 0.66 just outside the
                // bell's 0.64 exit.
                Part(horn, "Rim", Meshes.Get("Rim", () => Ring(1.55f, .66f, .045f, 24)), metal);

                // Cable shapes depend on side, so each is keyed by index.
                Part(Head, "Cable" + i, Meshes.Get("Cable" + i, () => Tube(new[]
                {
                    V(side * .42f, .18f, -.12f), V(side * .52f, -.45f, -.24f),
                    V(side * .36f, -1.10f, -.22f), V(side * .16f, -1.60f, -.12f), V(side * .10f, -1.90f, -.08f)
                }, new[] { .035f, .035f, .035f, .035f, .030f }, 5)), throat);
            }
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        // -------------------------------------------------------------- animation --

        internal struct Events
        {
            public int Footfalls;
            public bool Landed;
        }

        /// <summary>
        /// Arming the grab. Records where the player was caught; the arm reaches there
        /// for the first 0.45 s.
        /// </summary>
        public void BeginGrab(Vector3 playerPosition)
        {
            grabStart = playerPosition;
            Grip.position = playerPosition;
        }

        public Events Animate(float dt, bool chasing, bool eating, float eatTime, float deathTime,
                              bool stunned, Transform lookTarget)
        {
            var events = new Events();
            // Accumulated time drives the idle sways, breathing and jitter sines below.
            time += dt;

            // Measured speed, so the legs match the ground no matter how irregular the
            // dashes actually are. The first frame has no previous position to difference
            // against, which would read as an impossible velocity.
            Vector3 position = Root.parent.position;
            // The guard on dt also avoids dividing by zero on a paused frame.
            if (hasLastPosition && dt > 0f)
            {
                var delta = position - lastPosition;
                delta.y = 0f;
                // Horizontal speed only, capped at 15 units per second so a teleport does not
                // spike the gait.
                float raw = Mathf.Min(delta.magnitude / dt, 15f);
                // Frame-rate independent smoothing: at dt 0.016 the speed moves about 6% of the
                // way to the raw value each frame.
                speed = Mathf.Lerp(speed, raw, 1f - Mathf.Exp(-dt * 4f));
            }
            lastPosition = position;
            hasLastPosition = true;

            // A negative deathTime or eatTime means that state is not active.
            bool dead = deathTime >= 0f;
            bool reaching = eatTime >= 0f;

            // ----------------------------------------------------- how fast he's going --

            float walk = (dead || eating) ? 0f : Mathf.Clamp01(speed / (1.2f * Scale));
            // Full walk blend at 1.2 world units per second per unit of Scale; at Scale 1 a speed
            // of 0.6 gives 0.5. Eating or dying forces the target to zero.
            moveBlend = Mathf.MoveTowards(moveBlend, walk, dt * 1.5f);
            chaseBlend = Mathf.MoveTowards(chaseBlend, (chasing && !dead) ? 1f : 0f, dt * 1.2f);
            // The arm weight eases in quickly while holding and out slowly afterwards.
            bool holding = reaching && eatTime < 4.8f;
            // Eases in at 6 per second (about 0.17 s) while eatTime is below 4.8, then out at 1
            // per second. ReachForGrab keeps running until the weight reaches zero.
            eatBlend = Mathf.MoveTowards(eatBlend, (holding && !dead) ? 1f : 0f,
                                         dt * (holding ? 6f : 1f));

            // He bows for the kill and straightens back up once the snap is over.
            float crouchTarget = reaching && eatTime < .45f ? 1f : 0f;
            // Rises at 4 per second, so a full bow takes 0.25 s and completes inside the 0.45 s
            // target window, and releases at 0.9 per second, about 1.1 s.
            crouch = Mathf.MoveTowards(crouch, crouchTarget,
                                       dt * (crouchTarget > crouch ? 4f : .9f));
            // Smoothstep on the crouch gives an ease-in/ease-out bow; at crouch 0.25 the amount is
            // 0.156.
            float crouchAmount = Smooth(crouch);

            // The phase advances one full cycle per 2 x StepLength x Scale of travel. At Scale 1
            // and speed 5.6 that is half a cycle per second; each leg lands once per cycle, so
            // there is one footfall every 5.6 units.
            phase += speed / (2f * StepLength * Scale) * 2f * Mathf.PI * dt;
            if (phase > 2f * Mathf.PI) phase -= 2f * Mathf.PI;

            // Thigh swing amplitude and knee lift in degrees, widening when chasing and scaled to
            // zero when standing.
            float reach = Mathf.Lerp(20f, 30f, chaseBlend) * moveBlend;
            float lift = Mathf.Lerp(38f, 62f, chaseBlend) * moveBlend;

            float highestFoot = 0f;
            // Each leg's final thigh angle, kept for the arm swing further down.
            float[] theta = new float[2];

            for (int i = 0; i < 2; i++)
            {
                // The second leg runs half a cycle behind the first.
                float p = phase + i * Mathf.PI;
                float c = Mathf.Cos(p);

                // The thigh swings on a sine; the knee lifts only while the cosine is positive.
                float t = reach * Mathf.Sin(p);

                // The knee bends only while the cosine is positive (the swing half), plus a
                // constant 4 degrees so the leg is never locked straight.
                float h = lift * Mathf.Pow(Mathf.Max(0f, c), 1.3f) + 4f;

                // Crouching overrides the gait toward a 45 degree thigh and 92 degree knee.
                t = Mathf.Lerp(t, 45f, crouchAmount);
                h = Mathf.Lerp(h, 92f, crouchAmount);
                theta[i] = t;

                if (!dead)
                {
                    // A negative pitch swings the hanging leg forward for positive t; the small
                    // roll splays the legs outward.
                    hip[i].localRotation = Quaternion.Euler(-t, 0f, Sides[i] * 2f);
                    knee[i].localRotation = Quaternion.Euler(h, 0f, 0f);
                    // The ankle cancels the hip and knee pitches (-t + h + t - h = 0), so the foot
                    // stays level with the hips.
                    ankle[i].localRotation = Quaternion.Euler(t - h, 0f, 0f);
                }

                // ----------------------------------------------------------- the planted foot --
                // The hips rise and fall with the longest leg drop, so the planted foot
                // stays on the ground.
                float drop = Thigh * Mathf.Cos(t * Mathf.Deg2Rad)
                           + Shin  * Mathf.Cos((t - h) * Mathf.Deg2Rad);
                // The vertical reach of the longest leg sets the hip height. Standing (t 0, h 4)
                // gives 4.9 + 5.1·cos 4° + 0.42 ≈ 10.41, and a full crouch (45, 92) gives about
                // 3.46 + 3.48 + 0.42 = 7.36.
                highestFoot = Mathf.Max(highestFoot, drop + FootDrop);

                // A footfall is counted when the swing cosine drops through zero. A dead body's
                // legs keep their last pose, so its winding-down gait lands no foot.
                if (!dead && lastSwingCos[i] > 0f && c <= 0f && moveBlend > .3f) events.Footfalls++;
                // Stored every frame, dead or alive, so a crossing is measured against the last
                // frame only.
                lastSwingCos[i] = c;
            }

            // Idle motions below are scaled by this, so they fade out as the walk fades in.
            float weight = 1f - moveBlend;   // walking vs standing still

            if (!dead)
            {
                // The hips shift sideways toward the supporting leg by up to 0.22 design units and
                // yaw and roll with the stride.
                float settle = Mathf.Cos(phase) * .22f * moveBlend;
                float breath = Mathf.Sin(time * .8f) * .05f * weight;
                // Hips are positioned in Root's scaled space, so highestFoot, computed in design
                // units, is used directly.
                hips.localPosition = new Vector3(settle, highestFoot + breath, 0f);
                hips.localRotation = Quaternion.Euler(0f,
                    Mathf.Sin(phase) * 4f * moveBlend, Mathf.Cos(phase) * 2.5f * moveBlend);
            }

            // The neck counters part of the bow so the head stays up.
            float bow = Mathf.Lerp(7f, 20f, chaseBlend) + 48f * crouchAmount;
            if (!dead)
            {
                // Spine yaw and roll run opposite to the hips' so the torso counter-rotates
                // against the pelvis.
                spine.localRotation = Quaternion.Euler(bow + Mathf.Sin(time * .7f) * 1.5f * weight,
                                                       -Mathf.Sin(phase) * 5f * moveBlend,
                                                       -Mathf.Cos(phase) * 2f * moveBlend
                                                           + Mathf.Sin(time * .45f) * 2f * weight);
                // The neck cancels 65% of the bow plus 5 degrees. A 7 degree walking bow gives a
                // neck pitch of about 0.45, and a 68 degree crouched chase bow gives -39.2.
                neck.localRotation = Quaternion.Euler(-bow * .65f + 5f, 0f,
                                                      Mathf.Sin(time * .31f) * 3f);
            }
            // Called after the spine and neck are posed, because look aiming reads neck.rotation
            // for this frame.
            AnimateHead(dt, chasing, reaching, stunned, dead, lookTarget);

            // ------------------------------------------------------------------- the arms --
            for (int i = 0; i < 2; i++)
            {
                float side = Sides[i];
                // The same-side arm swings against its leg at 80% of the thigh angle, and chasing
                // raises it by up to 14 degrees.
                float swing = -theta[i] * .8f + chaseBlend * 14f;
                float spread = side * (5f + chaseBlend * 7f + Mathf.Sin(time * .9f + i * 1.7f) * 1.5f * weight);

                if (!dead)
                {
                    // This pose is written first every frame; the grab IK and the stun jitter are
                    // applied on top of it.
                    shoulder[i].localRotation = Quaternion.Euler(-swing + bow * .85f, 0f, spread);
                    // The elbow always keeps at least a 10 degree bend, more when chasing or when
                    // the arm swings forward.
                    elbow[i].localRotation = Quaternion.Euler(-(10f + 22f * chaseBlend + Mathf.Max(0f, swing) * .6f), 0f, 0f);
                    wrist[i].localRotation = Quaternion.Euler(-8f, 0f, 0f);
                }

                // Stunned: the arms jitter.
                if (stunned && !dead)
                    shoulder[i].localRotation = shoulder[i].localRotation *
                        Quaternion.Euler(Mathf.Sin(time * 37f + i) * 6f, 0f, Mathf.Sin(time * 29f + i) * 5f);
            }

            // ------------------------------------------------------------------- the grab --
            // Once the grab has ended (eatTime back at -1) the arm eases out of its last hold
            // instead of reaching back down to the catch point.
            if (reaching) lastEatTime = eatTime;
            // Runs after the arm poses are written, since SolveArm slerps from that pose toward
            // the IK solution by eatBlend.
            if (eatBlend > 0f && !dead)
                ReachForGrab(lastEatTime);

            // ------------------------------------------------------------------- the grip --
            // The grip rides the palm rather than the wrist joint, so whatever the right
            // arm is doing — IK, eat-lunge, knocked sideways — drags the victim with it.
            var palmCenter = wrist[1].position - wrist[1].up * (PalmCenter * Scale);
            // Computed after the IK so the grip follows the solved palm in the same frame.
            Grip.position = palmCenter - Vector3.up * 1f;

            var toHead = Head.position - Grip.position;
            toHead.y = 0f;
            // Skipped when the grip is within 0.1 units horizontally of the head, where the facing
            // direction would be unstable.
            if (toHead.sqrMagnitude > .01f)
                Grip.rotation = Quaternion.LookRotation(toHead.normalized, Vector3.up);

            // ------------------------------------------------------------------- the fall --
            // He pitches forward and reports the landing once.
            if (dead)
            {
                // The pitch grows with the square of the elapsed fraction, so the fall
                // accelerates: at 1.3 s it is 21.5 degrees, at 2.6 s the full 86.
                float fall = Mathf.Clamp01(deathTime / 2.6f);
                Root.localRotation = Quaternion.Euler(86f * fall * fall, 0f, 0f);
                // Fires on the first frame the fall completes; landed then stays set, so later
                // frames return Landed false.
                if (fall >= 1f && !landed)
                {
                    landed = true;
                    events.Landed = true;
                }
            }

            return events;
        }

        /// <summary>The head turns to watch the player.</summary>
        private void AnimateHead(float dt, bool chasing, bool holdingTarget, bool stunned, bool dead, Transform lookTarget)
        {
            // A dead head keeps whatever rotation it last had.
            if (dead) return;

            if (stunned)
            {
                // Shaken while stunned.
                Head.localRotation = Quaternion.Euler(Mathf.Sin(time * 41f) * 7f,
                                                      Mathf.Sin(time * 33f) * 10f,
                                                      Mathf.Sin(time * 27f) * 6f);
                return;
            }

            // Looking at the target takes priority over twitches, but only when there is a
            // horizontal offset to aim along.
            if ((chasing || holdingTarget) && lookTarget != null)
            {
                var toTarget = lookTarget.position - Head.position;
                var flat = new Vector3(toTarget.x, 0f, toTarget.z);
                if (flat.sqrMagnitude > .01f)
                {
                    // Positive Euler X pitches down, so a target above gives a negative pitch. A
                    // target 10 up and 10 away gives -45, which the clamp limits to -30; the head
                    // can look down at most 50 degrees.
                    float pitch = -Mathf.Atan2(toTarget.y, flat.magnitude) * Mathf.Rad2Deg;
                    var wanted = Quaternion.LookRotation(flat.normalized, Vector3.up)
                               * Quaternion.Euler(Mathf.Clamp(pitch, -30f, 50f), 0f, 0f);

                    // Aim the head in its parent's frame.
                    Quaternion desiredLocal = Quaternion.Inverse(neck.rotation) * wanted;

                    // Exponential easing at rate 5 keeps the turn smooth regardless of frame rate.
                    Head.localRotation = Quaternion.Slerp(Head.localRotation,
                                                          desiredLocal,
                                                          1f - Mathf.Exp(-dt * 5f));
                    return;
                }
            }

            // ------------------------------------------------------------- twitches --
            twitchTimer -= dt;
            // twitchTimer keeps decreasing during the hold; it only matters that it is at or below
            // zero until the hold ends and resets it.
            if (twitchTimer <= 0f)
            {
                // A new twitch starts only when no hold is in progress, so each twitch picks one
                // random pose.
                if (twitchHold <= 0f)
                {
                    // A snap to somewhere, held, then snapped back.
                    twitchTarget = Quaternion.Euler(UnityEngine.Random.Range(-12f, 18f),
                                                    UnityEngine.Random.Range(-40f, 40f),
                                                    UnityEngine.Random.Range(-22f, 22f));
                    twitchHold = UnityEngine.Random.Range(1f, 3.5f);
                }
                twitchHold -= dt;
                // When the hold runs out the target returns to neutral and the next twitch waits 3
                // to 9 seconds.
                if (twitchHold <= 0f)
                {
                    twitchTarget = Quaternion.identity;
                    twitchTimer = UnityEngine.Random.Range(3f, 9f);
                }
            }
            // The high rate of 14 makes the head snap to each twitch pose and back rather than
            // drift.
            twitchCurrent = Quaternion.Slerp(twitchCurrent, twitchTarget, 1f - Mathf.Exp(-dt * 14f));
            Head.localRotation = twitchCurrent;
        }

        /// <summary>
        /// Reaches for the grip point, lifts the victim up in front of the head and holds
        /// it there with a slight sway.
        /// </summary>
        private void ReachForGrab(float eatTime)
        {
            // The hold point is 2.1 Scale in front of the head, along the enemy's facing, and 0.4
            // Scale below it.
            var reachPosition = Head.position + Root.parent.forward * (2.1f * Scale)
                              - Vector3.up * (.4f * Scale);
            // One unit above the catch point recorded by BeginGrab.
            var gripPosition = grabStart + Vector3.up * 1f;

            Vector3 target;
            // Timeline: reach the catch point until 0.45 s, lift to the hold point over the next
            // 1.65 s with smoothstep easing, then hold. At eatTime 1.275 the progress is 0.5, so
            // the hand is halfway.
            if (eatTime < .45f)
                target = gripPosition;
            else if (eatTime < 2.1f)
                target = Vector3.Lerp(gripPosition, reachPosition, Smooth((eatTime - .45f) / 1.65f));
            else
            {
                // Held out with a sway that fades in.
                float release = Mathf.Clamp01((eatTime - 2.1f) / .4f);
                // Perlin noise minus 0.5 gives roughly ±0.5 per axis; sampling along eatTime × 6
                // makes it wander quickly, and each seed gives its own path.
                var sway = new Vector3(Mathf.PerlinNoise(holdOffsetSeed.x, eatTime * 6f) - .5f,
                                       Mathf.PerlinNoise(holdOffsetSeed.y, eatTime * 6f) - .5f,
                                       Mathf.PerlinNoise(holdOffsetSeed.z, eatTime * 6f) - .5f);
                // Full sway reaches about ±0.25 × Scale per axis, faded in over 0.4 s after the
                // hold begins.
                target = reachPosition + sway * (.5f * Scale * release);
            }

            // The elbow is pulled back, outward to the right and down, which suits the right arm.
            var pole = -Root.parent.forward * .4f + Root.parent.right * .8f - Vector3.up * .4f;

            // Only the right arm (index 1) is solved.
            SolveArm(1, target, pole, eatBlend);
        }

        /// <summary>
        /// Two-bone IK for an arm, blended in by weight. The lower segment includes the
        /// palm, so the palm reaches the target.
        /// </summary>
        private void SolveArm(int i, Vector3 target, Vector3 pole, float weight)
        {
            // The lower length includes the palm, so the solved tip lands on the palm centre the
            // grip hangs from.
            float l1 = UpperArm * Scale, l2 = (Forearm + PalmCenter) * Scale;
            // All IK is done in world space from the shoulder pivot.
            var a = shoulder[i].position;

            var toTarget = target - a;
            // The distance is clamped just short of full extension so the triangle never
            // degenerates, and away from zero so the axis stays defined. With Scale 1 the reach is
            // at most 3.9 + 4.55 - 0.001.
            float d = Mathf.Clamp(toTarget.magnitude, .01f, l1 + l2 - .001f);
            var axis = toTarget.normalized;

            // Law of cosines for the shoulder angle. With Scale 1 (l1 3.9, l2 4.55) and d 6, cos ≈
            // 0.652 and sin ≈ 0.758, so the elbow sits 2.54 along the axis and 2.96 toward the
            // pole, exactly 3.9 from the shoulder.
            float cos = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            // The pole is projected onto the plane perpendicular to the reach axis to give the
            // bend direction.
            var bend = pole - Vector3.Dot(pole, axis) * axis;
            // If the pole is nearly parallel to the axis, the bend falls back to a direction
            // perpendicular to both the axis and the enemy's right.
            if (bend.sqrMagnitude < 1e-4f)
                bend = Vector3.Cross(axis, Root.parent.right);
            bend.Normalize();

            var elbowPos = a + axis * (l1 * cos) + bend * (l1 * sin);
            // The tip is the clamped target, so an out-of-reach target is approached along the
            // same line.
            var tip = a + axis * d;

            // World rotations are slerped by weight, so at partial eatBlend the arm sits between
            // the posed arm and the IK solution.
            shoulder[i].rotation = Quaternion.Slerp(shoulder[i].rotation, AimDown(elbowPos - a), weight);
            elbow[i].rotation = Quaternion.Slerp(elbow[i].rotation, AimDown(tip - elbowPos), weight);
            // The wrist straightens so the palm continues the forearm line that the IK length
            // assumed.
            wrist[i].localRotation = Quaternion.Slerp(wrist[i].localRotation, Quaternion.identity, weight);
        }

        /// <summary>
        /// Bones are laid out along local -Y. LookRotation aims +Z along dir, and the -90 degree X
        /// rotation then maps local -Y onto that +Z, so the bone points along dir.
        /// </summary>
        private Quaternion AimDown(Vector3 dir)
        {
            var up = Root.parent.forward;
            // Falls back to world up when dir is within about 18 degrees of the enemy's forward,
            // where using forward as the up hint would be unstable.
            if (Mathf.Abs(Vector3.Dot(dir.normalized, up)) > .95f)
                up = Vector3.up;
            return Quaternion.LookRotation(dir, up) * Quaternion.Euler(-90f, 0f, 0f);
        }

        /// <summary>
        /// Clamped smoothstep: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Half-width of the ribcage at a height — the same profile the torso is extruded
        /// from, so the ribs and vertebrae land on the surface instead of floating.
        /// </summary>
        private static float ChestRadius(float y)
        {
            float[] heights = { 0f, .5f, 1f, 1.6f, 2.2f, 2.8f, 3.3f, TorsoLength };
            float[] radii = { .42f, .36f, .40f, .62f, .80f, .80f, .66f, .38f };
            // Piecewise-linear lookup: y 1.3 lies between 1.0 and 1.6, so the result is halfway
            // between 0.40 and 0.62, giving 0.51. Mathf.Lerp clamps, so heights below 0 return the
            // first radius.
            for (int i = 0; i < heights.Length - 1; i++)
                if (y <= heights[i + 1])
                    return Mathf.Lerp(radii[i], radii[i + 1], (y - heights[i]) / (heights[i + 1] - heights[i]));
            // Heights above the top of the profile return the last radius.
            return radii[radii.Length - 1];
        }

        /// <summary>
        /// A rib, curving round the front of the chest just outside the torso and dipping
        /// lowest in the middle. Its radius is looked up from the torso profile.
        /// </summary>
        private static Mesh Rib(int index)
        {
            // Six ribs from y 1.55 to 2.85, across the widest part of the chest.
            float y = 1.55f + index * .26f;
            // The rib sits 0.02 outside the torso surface at its height.
            float r = ChestRadius(y) + .02f;
            var pts = new Vector3[9];
            var radii = new float[9];
            for (int i = 0; i < 9; i++)
            {
                float u = i / 8f;
                // The arc runs from 15 to 165 degrees, around the front (+Z) half of the chest,
                // stopping short of the sides.
                float angle = Mathf.Lerp(15f, 165f, u) * Mathf.Deg2Rad;
                // Dips lowest (0.22) at the middle of the arc, where sin is 1.
                float dip = Mathf.Sin(angle) * .22f;
                // The Z is scaled by 0.6 to follow the torso's 0.6 depth scale.
                pts[i] = new Vector3(Mathf.Cos(angle) * r, y - dip, Mathf.Sin(angle) * r * .6f);
                // Thickness tapers from 0.055 in the middle to 0.0385 at the ends.
                radii[i] = .055f * (1f - Mathf.Abs(u - .5f) * .6f);
            }
            return Tube(pts, radii, 5);
        }

        /// <summary>A vertical tube whose radius follows a profile.</summary>
        private static Mesh Profile(float[] heights, float[] radii, int sides)
        {
            // Points run straight up the Y axis, so Tube's frame starts from its near-vertical
            // fallback.
            var pts = new Vector3[heights.Length];
            for (int i = 0; i < heights.Length; i++) pts[i] = new Vector3(0f, heights[i], 0f);
            return Tube(pts, radii, sides);
        }

        /// <summary>
        /// A siren horn's flare, widening along a power curve. The inside is slightly
        /// smaller and faces inward.
        /// </summary>
        private static Mesh Bell(bool inside)
        {
            var pts = new Vector3[9];
            var radii = new float[9];
            for (int i = 0; i < 9; i++)
            {
                float u = i / 8f;
                pts[i] = new Vector3(0f, Mathf.Lerp(.12f, 1.55f, u), 0f);
                // The radius widens from 0.12 to 0.64; the 2.2 power keeps it narrow for most of
                // the length and flares it near the mouth.
                float exit = .12f + .52f * Mathf.Pow(u, 2.2f);
                // The inner surface is 0.02 smaller so it does not overlap the outer one.
                radii[i] = inside ? exit - .02f : exit;
            }
            // Left open at both ends so the throat disc and rim close it visually.
            return Tube(pts, radii, 16, capStart: false, capEnd: false, inside: inside);
        }

        /// <summary>
        /// A flat fan of triangles around a centre vertex in the plane at height y.
        /// </summary>
        private static Mesh Disc(float y, float radius, int sides)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            verts.Add(new Vector3(0f, y, 0f)); normals.Add(Vector3.up); uvs.Add(new Vector2(.5f, .5f));
            // The rim gets sides + 1 vertices; the last repeats the first position so the seam can
            // carry its own UV.
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                verts.Add(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius));
                normals.Add(Vector3.up);
                uvs.Add(new Vector2(.5f + Mathf.Cos(a) * .5f, .5f + Mathf.Sin(a) * .5f));
            }
            for (int i = 0; i < sides; i++)
            {
                // Each triangle joins the centre with two neighbouring rim vertices.
                tris.Add(0); tris.Add(i + 2); tris.Add(i + 1);
            }
            return BuildMesh(verts, normals, uvs, tris);
        }

        /// <summary>
        /// A closed torus-like loop: a circle of points swept by a thin tube, left open at both
        /// ends since the last point repeats the first.
        /// </summary>
        private static Mesh Ring(float y, float radius, float thickness, int segments)
        {
            var pts = new Vector3[segments + 1];
            var radii = new float[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                pts[i] = new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
                radii[i] = thickness;
            }
            return Tube(pts, radii, 6, capStart: false, capEnd: false, inside: false);
        }

        /// <summary>
        /// Extrudes a closed ring of <paramref name="sides"/> vertices along a path of
        /// points, each with its own radius. UVs run around and along the path.
        /// </summary>
        private static Mesh Tube(Vector3[] points, float[] radii, int sides,
                                 bool capStart = true, bool capEnd = true, bool inside = false)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            int n = points.Length;
            var right = Vector3.zero;
            var forward = Vector3.up;
            var tangent = Vector3.up;
            float v = 0f;

            for (int i = 0; i < n; i++)
            {
                // The tangent is a central difference of neighbouring points, one-sided at the two
                // ends.
                var t = (points[Mathf.Min(i + 1, n - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;

                if (i == 0)
                {
                    // The first frame needs a reference not parallel to the tangent: world up,
                    // unless the path starts within about 25 degrees of vertical, in which case
                    // world right.
                    var axisUp = Mathf.Abs(t.y) < .9f ? Vector3.up : Vector3.right;
                    right = Vector3.Cross(t, axisUp).normalized;
                    forward = t;
                }
                else
                {
                    // Parallel transport, so the ring doesn't twist along the path.
                    right = (right - Vector3.Dot(right, t) * t).normalized;
                    // The V coordinate accumulates arc length, so the texture does not stretch on
                    // long segments.
                    v += Vector3.Distance(points[i - 1], points[i]);
                }

                tangent = t;
                var binormal = Vector3.Cross(t, right);

                // Each ring has sides + 1 vertices, the last duplicating the first, so U runs 0..1
                // without wrapping.
                for (int s = 0; s <= sides; s++)
                {
                    float a = s * Mathf.PI * 2f / sides;
                    var dir = right * Mathf.Cos(a) + binormal * Mathf.Sin(a);
                    verts.Add(points[i] + dir * radii[i]);
                    normals.Add(inside ? -dir : dir);
                    // The texture repeats about every 2.9 units of path length (0.35 per unit).
                    uvs.Add(new Vector2(s / (float)sides, v * .35f));
                }
            }

            // Quad indices for sides 10: ring 11, and at i 0, s 0 the corners are a 0, b 1, c 11,
            // d 12.
            int ring = sides + 1;
            for (int i = 0; i < n - 1; i++)
            {
                for (int s = 0; s < sides; s++)
                {
                    int a = i * ring + s, b = a + 1, c = a + ring, d = c + 1;
                    // Inside tubes reverse the winding to match their inverted normals, so the
                    // inner face renders from inside.
                    if (inside) { tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d); }
                    else { tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c); }
                }
            }

            // The start cap faces back along the first tangent and the end cap along the last one.
            if (capStart) AddCap(verts, normals, uvs, tris, 0, sides, points[0], -forward, true);
            if (capEnd) AddCap(verts, normals, uvs, tris, (n - 1) * ring, sides, points[n - 1], tangent, false);

            return BuildMesh(verts, normals, uvs, tris);
        }

        private static void AddCap(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs,
                                   List<int> tris, int ringStart, int sides, Vector3 center,
                                   Vector3 normal, bool isStart)
        {
            // Cap vertices are copies of the ring, so the cap gets a flat normal and a hard edge
            // instead of sharing the side normals.
            int centerIndex = verts.Count;
            verts.Add(center);
            normals.Add(normal);
            uvs.Add(uvs[ringStart]);
            for (int s = 0; s <= sides; s++)
            {
                verts.Add(verts[ringStart + s]);
                normals.Add(normal);
                uvs.Add(uvs[ringStart + s]);
            }
            for (int s = 0; s < sides; s++)
            {
                tris.Add(centerIndex);
                // The order of the two rim indices flips between start and end caps so both face
                // outward.
                tris.Add(isStart ? centerIndex + 2 + s : centerIndex + 1 + s);
                tris.Add(isStart ? centerIndex + 1 + s : centerIndex + 2 + s);
            }
        }

        private static Mesh BuildMesh(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
        {
            var mesh = new Mesh();
            mesh.name = "SirenHeadMesh";
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs set just above, so all three must be
            // set first.
            mesh.RecalculateTangents();
            return mesh;
        }

        private static Transform Pivot(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // Every generated object goes on layer 19, including pure pivots.
            go.layer = EnemyLayer;
            // False keeps the given local position in the parent's space instead of preserving a
            // world pose.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private static Transform Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            var t = Pivot(parent, name, Vector3.zero);
            // sharedMesh and sharedMaterial reference the cached objects directly, so every part
            // using a key draws the same Mesh.
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = t.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            return t;
        }
    }
}
